/*
 * Saga identity that chains events: all events share SagaId, and each event links to its
 * predecessor through PreviousEventId.
 */
using System.Text.Json.Serialization;

namespace Elladex.Nats.Models;

public sealed record SagaModel(
    [property: JsonPropertyName("id"), JsonRequired] Guid SagaId,
    [property: JsonPropertyName("event_id"), JsonRequired] Guid EventId,
    [property: JsonPropertyName("event_prev")] Guid? PreviousEventId)
{
    /// <summary>
    /// Starts a chain with a new saga, a new event and no previous event.
    /// </summary>
    public static SagaModel New()
    {
        return new SagaModel(Guid.CreateVersion7(), Guid.CreateVersion7(), null);
    }

    /// <summary>
    /// Keeps SagaId, creates a fresh version 7 EventId, and moves the current EventId into
    /// PreviousEventId.
    /// </summary>
    public SagaModel Next()
    {
        return new SagaModel(SagaId, Guid.CreateVersion7(), EventId);
    }
}
