/*
 * Signals that a handler for the given message type number could not be added.
 */
namespace Elladex.Nats.Exceptions;

public class HandlerRegisterException(int messageType) : Exception($"Не удалось добавить обработчик сообщений {messageType}");
