/*
 * Holds UTF-8 JSON fragments that the envelope serializers write between separately serialized
 * values, so the envelope text is built by concatenation.
 */
using Elladex.Nats.Utils;

namespace Elladex.Nats.Serialization;

internal class BaseMessagePreparedChunks
{
    public readonly byte[] BeforeMessageType = "{\"type\":".ToUtf8Bytes();
    public readonly byte[] BeforeSaga = ",\"saga\":".ToUtf8Bytes();
    public readonly byte[] BeforeUser = "},\"user\":".ToUtf8Bytes();
    public readonly byte[] BeforeContent = ",\"content\":".ToUtf8Bytes();
    public readonly byte[] BeforeError = ",\"error\":".ToUtf8Bytes();
    public readonly byte[] Null = "null".ToUtf8Bytes();
    public readonly byte[] Gzip = "\",\"gzip\":true".ToUtf8Bytes();
    public readonly byte[] Quote = "\"".ToUtf8Bytes();
    public readonly byte[] End = "}".ToUtf8Bytes();
    public byte[] VersionInfoString;
    public byte[] VersionGzipInfoString;

    internal BaseMessagePreparedChunks(string serviceName)
    {
        if (this.VersionInfoString != null && this.VersionGzipInfoString != null) return;

        var hostName = HostNameHelper.GetNormalized();
        if (this.VersionInfoString == null)
        {
            // The creator is serviceName_hostName; for service orders on host h1 this yields
            // ,"info":{"creator":"orders_h1","created_at": and the serializer then appends the
            // timestamp and the closing brace.
            this.VersionInfoString = $",\"info\":{{\"creator\":\"{serviceName}_{hostName}\",\"created_at\":".ToUtf8Bytes();
        }

        if (this.VersionGzipInfoString == null)
        {
            // Same prefix with gzip set to true, which the reader uses to treat a string content
            // as base64 gzip.
            this.VersionGzipInfoString = $",\"info\":{{\"creator\":\"{serviceName}_{hostName}\",\"gzip\":true,\"created_at\":".ToUtf8Bytes();
        }
    }
}
