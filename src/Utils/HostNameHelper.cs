/*
 * Returns the lowercased machine name and a normalized form of it. The normalized form drops
 * spaces, tabs and line breaks and turns dots and underscores into hyphens. Both values are
 * computed once and cached in static fields.
 */
using System.Text;

namespace Elladex.Nats.Utils;
public class HostNameHelper
{
	private static readonly char[] InvalidChars = ['\r', '\n', '\t', ' '];

	private static string? _cached = null;
	private static string? _cachedNormalized = null;

	public static string Get()
	{
		if (_cached == null)
		{
			_cached = Environment.MachineName.ToLower();
		}
		return _cached;
	}

	public static string GetNormalized()
	{
		if (_cachedNormalized == null)
		{
			var hostName = Get();

			var sb = new StringBuilder(hostName.Length);

			foreach (var ch in hostName)
			{
				if (InvalidChars.Contains(ch))
				{
					continue;
				}
				sb.Append(ch is '.' or '_' ? '-' : ch);
			}

			_cachedNormalized = sb.ToString();
		}
		return _cachedNormalized;
	}

	/// <summary>
	/// Applies the same mapping to a given name, without caching or lowercasing: "Web_01.lan"
	/// becomes "Web-01-lan".
	/// </summary>
	public static string GetNormalized(string hostName)
	{
		var sb = new StringBuilder(hostName.Length);

		foreach (var ch in hostName)
		{
			if (InvalidChars.Contains(ch))
			{
				continue;
			}
			sb.Append(ch is '.' or '_' ? '-' : ch);
		}

		return sb.ToString();
	}
}
