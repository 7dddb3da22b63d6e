/*
 * Signals that the named field failed to deserialize; the message includes the field name.
 */
namespace Elladex.Nats.Exceptions;

internal class BaseMessageDeserializationException(string fieldName) : Exception($"Не удалось десериализовать поле {fieldName}");
