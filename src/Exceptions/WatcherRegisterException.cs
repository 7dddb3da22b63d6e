/*
 * Signals that a handler for the given string key could not be added.
 */
namespace Elladex.Nats.Exceptions;

public class WatcherRegisterException(string key) : Exception($"Не удалось добавить обработчик сообщений {key}");
