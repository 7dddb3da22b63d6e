/*
 * Cast failure naming the source's runtime type, or "null", and the destination type.
 */
namespace Elladex.Nats.Exceptions;

internal class InternalModelsCastException(object? source, Type destination) : InvalidCastException($"Невозможно преобразовать {source?.GetType().Name ?? "null"} к {destination.Name}");
