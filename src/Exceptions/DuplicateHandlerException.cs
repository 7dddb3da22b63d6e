/*
 * Thrown when a handler for this message type number already exists; the message includes the
 * number.
 */
namespace Elladex.Nats.Exceptions;

public class DuplicateHandlerException(int messageType) : Exception($"Обработчик сообщения {messageType} уже существует");
