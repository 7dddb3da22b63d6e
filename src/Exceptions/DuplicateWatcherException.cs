/*
 * Signals that a handler for the given string key already exists; the message includes the key.
 */
namespace Elladex.Nats.Exceptions;

public class DuplicateWatcherException(string key) : Exception($"Обработчик сообщения {key} уже существует");
