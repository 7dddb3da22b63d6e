/*
 * Writes and reads the message envelope as JSON for the NATS client. Serialize builds the envelope
 * by interleaving the prepared chunks with separately serialized type, saga, timestamp, content
 * and error, and routes content through ContentSerializationStream so it can be gzipped and
 * base64-encoded in place. Deserialize walks the tokens with a Utf8JsonReader, reads only
 * top-level values by the last top-level property name, and builds a BaseMessage or a BaseResponse
 * from them. RawBaseMessageSerializer writes the same layout for JsonElement content.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using CommunityToolkit.HighPerformance;
using NATS.Client.Core;
using Elladex.Nats.Exceptions;
using Elladex.Nats.Models;
using Elladex.Nats.Utils;

namespace Elladex.Nats.Serialization;

/// <summary>
/// Serializer for messages in Elladex.Nats.
/// </summary>
internal class BaseMessageSerializer
{
    /// <summary>
    /// Quick parse type of message
    /// </summary>
    internal static int GetMessageType([NotNull] byte[] bytes)
    {
        ArgumentNullHelper.ThrowIfNull(bytes);

        // Only depth-1 tokens count, so numbers inside saga or content are ignored; the first
        // number directly under "type" is returned, e.g. {"type":7,"saga":{...}} gives 7, and a
        // payload without a numeric top-level type gives 0.
        var jsonReader = new Utf8JsonReader(bytes);
        string lastPropertyName = null;
        while (jsonReader.Read())
        {
            switch (jsonReader.TokenType)
            {
                case JsonTokenType.PropertyName:
                    if (jsonReader.CurrentDepth == 1)
                    {
                        lastPropertyName = jsonReader.GetString();
                    }

                    break;
                case JsonTokenType.Number:
                    if (jsonReader.CurrentDepth == 1)
                    {
                        if (lastPropertyName == "type")
                        {
                            return jsonReader.GetInt32();
                        }
                    }

                    break;
            }
        }

        return 0;
    }
}

internal sealed class BaseMessageSerializer<T> : BaseMessageSerializer, INatsSerialize<BaseMessageSlim<T>>,
    INatsDeserialize<BaseMessage<T>>, INatsDeserialize<BaseResponse<T>> where T : class
{
    private readonly IClock _clock;
    private readonly BaseMessagePreparedChunks _preparedChunks;
    /// <summary>
    /// Optional contract for T; when null, content goes through JsonSerializer's built-in defaults
    /// rather than JsonExtensions.DefaultOptions.
    /// </summary>
    private readonly JsonTypeInfo<T> _jsonTypeInfo;

    public BaseMessageSerializer(IClock clock, BaseMessagePreparedChunks chunks, JsonTypeInfo<T> jsonTypeInfo)
    {
        _clock = clock;
        _preparedChunks = chunks;
        _jsonTypeInfo = jsonTypeInfo;
    }

    /// <summary>
    /// The write order fixes the JSON shape: {"type":N,"saga":{...},"info":{...,"created_at":T}
    /// then ,"content":... and an optional ,"error":..., closed by a final brace; each chunk
    /// carries its own leading comma or brace, so the order of writes cannot change.
    /// </summary>
    public void Serialize(IBufferWriter<byte> bufferWriter, BaseMessageSlim<T> value)
    {
        using var stream = bufferWriter.AsStream();

        stream.Write(_preparedChunks.BeforeMessageType);
        JsonSerializer.Serialize(stream, value.MessageType, BaseMessageJsonContext.Default.Int32);

        stream.Write(_preparedChunks.BeforeSaga);
        JsonSerializer.Serialize(stream, value.Saga, BaseMessageJsonContext.Default.SagaModel);

        stream.Write(value.Gzip ? _preparedChunks.VersionGzipInfoString : _preparedChunks.VersionInfoString);
        // created_at comes from the injected clock at write time, not from the message; the End
        // after it closes the info object opened by the version prefix.
        JsonSerializer.Serialize(stream, _clock.Now, BaseMessageJsonContext.Default.DateTimeOffset);
        stream.Write(_preparedChunks.End);

        // With Gzip the content becomes an open string of base64 gzip text; the quote written next
        // closes it, after WriteContent's disposal has flushed the last compressed and base64
        // bytes.
        WriteContent(stream, value.Content, value.Gzip, _jsonTypeInfo);
        if (value.Gzip) stream.Write(_preparedChunks.Quote);

        // A null error is left out entirely rather than written as null.
        if (value.Error != null)
        {
            stream.Write(_preparedChunks.BeforeError);
            JsonSerializer.Serialize(stream, value.Error, BaseMessageJsonContext.Default.BaseError);
        }

        stream.Write(_preparedChunks.End);
    }

    /// <summary>
    /// Reads the envelope as BaseMessage&lt;T&gt;; an error field is dropped.
    /// </summary>
    public BaseMessage<T> Deserialize(ref ReadOnlySequence<byte> buffer)
    {
        return Deserialize<BaseMessage<T>, T>(in buffer);
    }

    /// <summary>
    /// Same as above, for a whole payload held in an array.
    /// </summary>
    public BaseMessage<T> Deserialize(byte[] bytes)
    {
        return Deserialize<BaseMessage<T>, T>(new ReadOnlySequence<byte>(bytes));
    }

    /// <summary>
    /// Explicit interface implementations let the NATS client choose BaseMessage or BaseResponse by
    /// the requested type; both share the private reader below.
    /// </summary>
    BaseMessage<T> INatsDeserialize<BaseMessage<T>>.Deserialize(in ReadOnlySequence<byte> buffer)
    {
        return Deserialize<BaseMessage<T>, T>(in buffer);
    }

    BaseResponse<T> INatsDeserialize<BaseResponse<T>>.Deserialize(in ReadOnlySequence<byte> buffer)
    {
        return Deserialize<BaseResponse<T>, T>(in buffer);
    }

    /// <summary>
    /// TContent only constrains TBase; the values read are typed by T.
    /// </summary>
    private TBase Deserialize<TBase, TContent>(in ReadOnlySequence<byte> bytes) where TBase : BaseMessage<TContent>
        where TContent : class
    {
        var jsonReader = new Utf8JsonReader(bytes);
        string lastPropertyName = null;
        var messageType = 0;
        SagaModel saga = null;
        InfoModel info = null;
        BaseError error = null;
        T content = null;
        // Fields may come in any order, except that a gzipped content needs info to have been read
        // before it, as Serialize writes it; unknown top-level properties are skipped because
        // their nested tokens sit below depth 1.
        while (jsonReader.Read())
        {
            switch (jsonReader.TokenType)
            {
                case JsonTokenType.PropertyName:
                    if (jsonReader.CurrentDepth == 1)
                    {
                        lastPropertyName = jsonReader.GetString();
                    }

                    break;
                // JSON null is not among these tokens, so "content":null or "error":null leaves
                // that local null instead of throwing.
                case JsonTokenType.StartObject:
                case JsonTokenType.StartArray:
                case JsonTokenType.String:
                case JsonTokenType.True:
                case JsonTokenType.False:
                case JsonTokenType.Number:
                    // A nested StartObject is still at depth 1; the Deserialize calls below
                    // consume the whole value, so the loop resumes after its closing token.
                    if (jsonReader.CurrentDepth == 1)
                    {
                        switch (lastPropertyName)
                        {
                            case "type":
                                messageType = jsonReader.GetInt32();
                                break;
                            case "content":
                            {
                                // A string content counts as gzip only when info carries gzip
                                // true; GetBytesFromBase64 removes the base64 layer and
                                // DeserializeGzippedContent the compression.
                                if (jsonReader.TokenType == JsonTokenType.String && info.Gzip)
                                {
                                    content = DeserializeGzippedContent(jsonReader.GetBytesFromBase64(),
                                        _jsonTypeInfo);
                                    break;
                                }

                                // Otherwise content is read in place from the reader, and a value
                                // that deserializes to null throws with the property name.
                                var contentData = _jsonTypeInfo is not null
                                    ? JsonSerializer.Deserialize<T>(ref jsonReader, _jsonTypeInfo)
                                    : JsonSerializer.Deserialize<T>(ref jsonReader);
                                if (contentData == null)
                                    throw new BaseMessageDeserializationException(lastPropertyName);

                                content = contentData;
                                break;
                            }
                            case "saga":
                                // saga, info and error must each deserialize to a value; a null
                                // result throws with the property name.
                                if (JsonSerializer.Deserialize(ref jsonReader, BaseMessageJsonContext.Default.SagaModel)
                                    is { } sagaData)
                                {
                                    saga = sagaData;
                                    break;
                                }
                                else
                                    throw new BaseMessageDeserializationException(lastPropertyName);
                            case "info":
                                if (JsonSerializer.Deserialize(ref jsonReader, BaseMessageJsonContext.Default.InfoModel)
                                    is { } infoData)
                                {
                                    info = infoData;
                                    break;
                                }
                                else
                                    throw new BaseMessageDeserializationException(lastPropertyName);
                            case "error":
                                if (JsonSerializer.Deserialize(ref jsonReader, BaseMessageJsonContext.Default.BaseError)
                                    is { } errorData)
                                {
                                    error = errorData;
                                    break;
                                }
                                else
                                    throw new BaseMessageDeserializationException(lastPropertyName);
                            default:
                                break;
                        }
                    }

                    break;
            }
        }

        // The requested type picks the record, and only BaseResponse keeps the error read above.
        BaseMessage<T> result = typeof(TBase) == typeof(BaseResponse<T>)
            ? new BaseResponse<T>(messageType, saga, info, content, error)
            : new BaseMessage<T>(messageType, saga, info, content);

        // Holds for the two types used by the callers above; any other TBase gets an
        // InternalModelsCastException instead of a wrong-typed result.
        if (result is not TBase value)
        {
            throw new InternalModelsCastException(result, typeof(TBase));
        }

        return value;
    }

    /// <summary>
    /// The content stream writes the ,"content": prefix itself on the first write and, when gzip is
    /// set, compresses and base64-encodes what follows; the using scope disposes it, and so flushes
    /// it, before Serialize continues.
    /// </summary>
    private static void WriteContent(Stream stream, T content, bool gzip, JsonTypeInfo<T> jsonTypeInfo)
    {
        using var writer = new ContentSerializationStream(stream, gzip);
        if (jsonTypeInfo is null)
        {
            JsonSerializer.Serialize(writer, content);
            return;
        }

        JsonSerializer.Serialize(writer, content, jsonTypeInfo);
    }

    /// <summary>
    /// The input is already base64-decoded; the bytes are gunzipped and read as T, and with a
    /// non-generic contract a value of another type becomes null through the as cast.
    /// </summary>
    private static T DeserializeGzippedContent(byte[] gzippedBytes, JsonTypeInfo jsonTypeInfo)
    {
        using var memoryStream = new MemoryStream(gzippedBytes);
        using var gzipStream = new System.IO.Compression.GZipStream(
            memoryStream, System.IO.Compression.CompressionMode.Decompress);
        return jsonTypeInfo is not null
            ? JsonSerializer.Deserialize(gzipStream, jsonTypeInfo) as T
            : JsonSerializer.Deserialize<T>(gzipStream);
    }
}

/// <summary>
/// Uses the same envelope layout as the generic serializer, for payloads held as JsonElement; the
/// element is written back as JSON with no contract, optionally gzipped.
/// </summary>
internal sealed class RawBaseMessageSerializer(IClock clock, BaseMessagePreparedChunks chunks) : INatsSerialize<BaseMessageSlim<JsonElement>>
{
    private readonly IClock _clock = clock;
    private readonly BaseMessagePreparedChunks _preparedChunks = chunks;

    public void Serialize(IBufferWriter<byte> bufferWriter, BaseMessageSlim<JsonElement> value)
    {
        using var stream = bufferWriter.AsStream();

        stream.Write(_preparedChunks.BeforeMessageType);
        JsonSerializer.Serialize(stream, value.MessageType, BaseMessageJsonContext.Default.Int32);

        stream.Write(_preparedChunks.BeforeSaga);
        JsonSerializer.Serialize(stream, value.Saga, BaseMessageJsonContext.Default.SagaModel);

        stream.Write(value.Gzip ? this._preparedChunks.VersionGzipInfoString : this._preparedChunks.VersionInfoString);
        JsonSerializer.Serialize(stream, this._clock.Now, BaseMessageJsonContext.Default.DateTimeOffset);
        stream.Write(_preparedChunks.End);

        WriteContent(stream, value.Content, value.Gzip);
        if (value.Gzip) stream.Write(_preparedChunks.Quote);

        if (value.Error != null)
        {
            stream.Write(_preparedChunks.BeforeError);
            JsonSerializer.Serialize(stream, value.Error, BaseMessageJsonContext.Default.BaseError);
        }

        stream.Write(_preparedChunks.End);
    }

    private static void WriteContent(Stream stream, JsonElement content, bool gzip)
    {
        using var writer = new ContentSerializationStream(stream, gzip);
        JsonSerializer.Serialize(writer, content);
    }
}
