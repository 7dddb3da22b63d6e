/*
 * Signals that no subscription exists for the given subject; the message names the subject.
 */
namespace Elladex.Nats.Exceptions;

public class SubscriptionNotFoundException(string subject) : Exception($"Подписка на {subject} не существует");
