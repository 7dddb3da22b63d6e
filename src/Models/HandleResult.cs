namespace Elladex.Nats.Models;

/// <summary>
/// Represents the result of handling a message.
/// </summary>
public enum HandleResult {
    /// <summary>
    /// Acknowledges the message. The message is considered handled.
    /// </summary>
    Ack = 1,

    /// <summary>
    /// Negatively acknowledges the message. Redelivery may occur depending on JetStream retry or backoff settings.
    /// </summary>
    Nack = 2,

    /// <summary>
    /// Permanently terminates the message without redelivery.
    /// </summary>
    Terminate = 3,
}
