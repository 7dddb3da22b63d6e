/*
 * Parameterless exception with a fixed message, raised when no reply could be obtained.
 */
namespace Elladex.Nats.Exceptions;

internal class NullReplyException() : Exception("Не удалось получить ответ");
