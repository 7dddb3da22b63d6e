/*
 * Shared logging EventIds, each pairing a fixed number with a short description of the failure
 * area.
 */
using Microsoft.Extensions.Logging;

namespace Elladex.Nats.Exceptions;

internal static class ExceptionEventIds
{
    /// <summary>
    /// Core NATS IDs use 987600–987602, while JetStream, KeyValue and Object Store start at 987610,
    /// 987620 and 987630, so each area has its own block of ten.
    /// </summary>
    internal static EventId NatsCommonError = new(987600, "Common Nats subscription error");
    internal static EventId NatsHandlerError = new(987601, "Nats handler execution error");
    internal static EventId NatsHandlerDeserializationError = new(987602, "Nats message deserialization error");

    internal static EventId JetStreamCommonError = new(987610, "Common JetStream subscription error");

    internal static EventId KeyValueCommonError = new(987620, "Common KeyValue subscription error");

    internal static EventId ObjectStoreCommonError = new(987630, "Common Objet Store subscription error");
}
