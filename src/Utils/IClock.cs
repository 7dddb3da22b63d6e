namespace Elladex.Nats.Utils;

/// <summary>
/// Defines a clock abstraction for retrieving the current time, primarily for testing and time-sensitive operations.
/// </summary>
internal interface IClock {
    /// <summary>
    /// Gets the current date and time, offset includes time zone information.
    /// </summary>
    DateTimeOffset Now { get; }
}
