/*
 * Provides the JSON settings used when no caller contract is given, a helper that turns caller
 * options into a per-type contract, and DefaultSerializer, which reads and writes plain payloads
 * without an envelope, using either that contract or the default settings.
 */
using System.Buffers;
using System.Text.Encodings.Web;
using System.Text.Json;
using CommunityToolkit.HighPerformance;
using NATS.Client.Core;
using Elladex.Nats.Models;

namespace Elladex.Nats.Serialization;

internal static class JsonExtensions
{
    /// <summary>
    /// Null properties are omitted, names are lowercase snake_case, relaxed escaping leaves
    /// non-ASCII and HTML-sensitive characters unescaped, and output is compact.
    /// </summary>
    public static readonly JsonSerializerOptions DefaultOptions = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = false
    };

    /// <summary>
    /// The contract that the caller's options give T, or null when no options are given. The
    /// options are locked as the serializer would lock them, so their contract can be read.
    /// </summary>
    public static System.Text.Json.Serialization.Metadata.JsonTypeInfo<T>? ToTypeInfo<T>(this JsonSerializerOptions? options)
    {
        // populateMissingResolver fills in the reflection-based resolver when the options have
        // none, so the lookup below has something to answer from.
        options?.MakeReadOnly(populateMissingResolver: true);
        return (System.Text.Json.Serialization.Metadata.JsonTypeInfo<T>?)options?.GetTypeInfo(typeof(T));
    }
}

internal sealed class DefaultSerializer<T>(System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> jsonTypeInfo) : INatsSerialize<T>, INatsDeserialize<T>
{
    private readonly System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> _jsonTypeInfo = jsonTypeInfo;

    T INatsDeserialize<T>.Deserialize(in ReadOnlySequence<byte> buffer) => Deserialize(in buffer);

    /// <summary>
    /// Static per closed T for the default options. A given jsonTypeInfo gets its own serializer.
    /// </summary>
    public static DefaultSerializer<T> _instance = null;
    public static DefaultSerializer<T> GetOrCreate(System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> jsonTypeInfo)
    {
        if (jsonTypeInfo is not null) return new(jsonTypeInfo);
        _instance ??= new(jsonTypeInfo);
        return _instance;
    }

    public T Deserialize(byte[] bytes)
    {
        return _jsonTypeInfo is null
        ? JsonSerializer.Deserialize<T>(bytes.AsSpan(), JsonExtensions.DefaultOptions)
        : JsonSerializer.Deserialize<T>(bytes.AsSpan(), _jsonTypeInfo);
    }

    /// <summary>
    /// Without a contract, the shared DefaultOptions decide naming and null handling; the same
    /// split applies to both Deserialize overloads.
    /// </summary>
    public void Serialize(IBufferWriter<byte> bufferWriter, T value)
    {
        if (_jsonTypeInfo is not null)
        {
            JsonSerializer.Serialize(bufferWriter.AsStream(), value, _jsonTypeInfo);
            return;
        }

        JsonSerializer.Serialize(bufferWriter.AsStream(), value, JsonExtensions.DefaultOptions);
    }

    public T Deserialize(in ReadOnlySequence<byte> buffer)
    {
        // Reads directly from a sequence that may have several segments, without copying it into
        // one array.
        var reader = new Utf8JsonReader(buffer);
        return _jsonTypeInfo is null
            ? JsonSerializer.Deserialize<T>(ref reader, JsonExtensions.DefaultOptions)
            : JsonSerializer.Deserialize<T>(ref reader, _jsonTypeInfo);
    }
}
