/*
 * Hands out one serializer per content type, created on first request and cached, plus a single
 * lazily built raw serializer; all of them share the clock and prepared chunks.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using NATS.Client.Core;
using Elladex.Nats.Utils;

namespace Elladex.Nats.Serialization;

internal class BaseMessageSerializerFactory(IClock clock, BaseMessagePreparedChunks preparedChunks)
{
    private readonly IClock _clock = clock;
    private readonly BaseMessagePreparedChunks _preparedChunks = preparedChunks;
    private readonly ConcurrentDictionary<Type, object> _serializers = new();
    private readonly Lazy<RawBaseMessageSerializer> _rawBaseMessageSerializer = new(() => new RawBaseMessageSerializer(clock, preparedChunks));

    public BaseMessageSerializer<T> GetOrCreate<T>(JsonTypeInfo<T> jsonTypeInfo) where T : class
    {
        // The cache is keyed by type alone, so the jsonTypeInfo from the first request for T is
        // kept and later ones are ignored.
        return this._serializers.GetOrAdd(typeof(T), type => new BaseMessageSerializer<T>(this._clock, this._preparedChunks, jsonTypeInfo)) as BaseMessageSerializer<T>;
    }

    public RawBaseMessageSerializer GetOrCreateRaw()
    {
        return this._rawBaseMessageSerializer.Value;
    }
}
