/*
 * Encodes a string as UTF-8 bytes, used to prebuild JSON fragments.
 */
using System.Text;

namespace Elladex.Nats.Serialization;

internal static class StringExtensions
{
    public static byte[] ToUtf8Bytes(this string value)
    {
        return Encoding.UTF8.GetBytes(value);
    }
}
