namespace Elladex.Nats.Utils;

/// <summary>
/// Количество времени в режиме реального и реализация <see cref="IClock"/>.
/// </summary>
internal class Clock : IClock
{
	/// <summary>
	/// Local time with the machine's offset, not UTC.
	/// </summary>
	public DateTimeOffset Now => DateTimeOffset.Now;
}
