/*
 * Context record that holds only a subject string.
 */
namespace Elladex.Nats.Models;

public record NatsMessageContext(string Subject);
