using System.Buffers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using NATS.Client.Core;
using NATS.Client.JetStream;
using NATS.Client.KeyValueStore;
using NATS.Client.ObjectStore;
using NATS.Client.ObjectStore.Models;
using Elladex.Messaging;
using Elladex.Nats.Exceptions;
using Elladex.Nats.Models;
using Elladex.Nats.Serialization;
using Elladex.Nats.Utils;
using Elladex.Nats.Validations;

namespace Elladex.Nats;

/// <summary>
/// Клиент Nats: публикация, запрос-ответ, JetStream, Key-Value и Object Store.
/// Реализует интерфейс <see cref="INssClient"/>.
/// </summary>
internal sealed class NssClient(
    INatsConnection connection,
    IClock clock,
    BaseMessageSerializerFactory serializerFactory
) : INssClient
{
    private readonly NatsJSContext _js = new(connection);

    /// <inheritdoc />
    public Task PublishAsync<TRequest>(string subject, TRequest request, SagaModel saga, CancellationToken ct = default,
        bool gzip = false) where TRequest : class
    {
        return connection.PublishAsync(subject, CreateMessage(request, saga, gzip),
            serializer: serializerFactory.GetOrCreate<TRequest>(null!), cancellationToken: ct).AsTask();
    }

    /// <inheritdoc />
    public Task PublishAsync<TRequest>(string subject, TRequest request, CancellationToken ct = default, bool gzip = false)
        where TRequest : class
    {
        return PublishAsync(subject, request, SagaModel.New(), ct, gzip);
    }

    /// <inheritdoc />
    public async Task PublishJetStreamRawAsync(string subject, int messageType, SagaModel saga, string payload,
        bool gzip = false, CancellationToken ct = default)
    {
        BaseMessageValidations.ValidateMessageType(messageType);
        saga.Validate();

        var content = JsonSerializer.Deserialize(payload, BaseMessageJsonContext.Default.JsonElement);
        var ack = await _js.PublishAsync(subject, new BaseMessageSlim<JsonElement>(messageType, saga, clock.Now, content, gzip),
            serializer: serializerFactory.GetOrCreateRaw(), cancellationToken: ct).ConfigureAwait(false);
        ack.EnsureSuccess();
    }

    /// <inheritdoc />
    public async Task PublishJetStreamAsync<TRequest>(string subject, TRequest request, SagaModel saga,
        CancellationToken ct = default, bool gzip = false) where TRequest : class
    {
        var ack = await _js.PublishAsync(subject, CreateMessage(request, saga, gzip),
            serializer: serializerFactory.GetOrCreate<TRequest>(null!), cancellationToken: ct).ConfigureAwait(false);
        ack.EnsureSuccess();
    }

    /// <inheritdoc />
    public Task PublishJetStreamAsync<TRequest>(string subject, TRequest request, CancellationToken ct = default,
        bool gzip = false) where TRequest : class
    {
        return PublishJetStreamAsync(subject, request, SagaModel.New(), ct, gzip);
    }

    /// <inheritdoc />
    public async Task PublishKeyValueAsync<TRequest>(string bucket, string key, TRequest value, CancellationToken ct)
        where TRequest : class
    {
        var store = await GetKeyValueStoreAsync(bucket, ct).ConfigureAwait(false);
        await store.PutAsync(key, value, GetValueSerializer<TRequest>(), ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask<TEntry> GetValueAsync<TEntry>(string bucket, string key, CancellationToken ct = default)
    {
        var store = await GetKeyValueStoreAsync(bucket, ct).ConfigureAwait(false);
        return await ReadValueAsync<TEntry>(store, key, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<TEntry> GetValuesAsync<TEntry>(string bucket,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var store = await GetKeyValueStoreAsync(bucket, ct).ConfigureAwait(false);
        await foreach (var key in store.GetKeysAsync(cancellationToken: ct).ConfigureAwait(false))
        {
            yield return await ReadValueAsync<TEntry>(store, key, ct).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public async Task PublishKeyValuesAsync<TRequest>(string bucket, Dictionary<string, TRequest> values,
        CancellationToken ct) where TRequest : class
    {
        var store = await GetKeyValueStoreAsync(bucket, ct).ConfigureAwait(false);
        foreach (var (key, value) in values)
        {
            await store.PutAsync(key, value, GetValueSerializer<TRequest>(), ct).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public async Task DeleteKeyValueAsync(string bucket, string key, CancellationToken ct)
    {
        var store = await GetKeyValueStoreAsync(bucket, ct).ConfigureAwait(false);
        await store.DeleteAsync(key, cancellationToken: ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<BaseResponse<TReply>> RequestReplyAsync<TRequest, TReply>(string subject, TRequest request,
        SagaModel saga, CancellationToken ct, bool gzip = false, TimeSpan? timeout = null)
        where TReply : class where TRequest : class
    {
        var reply = await connection.RequestAsync<BaseMessageSlim<TRequest>, BaseResponse<TReply>>(subject,
            CreateMessage(request, saga, gzip),
            requestSerializer: serializerFactory.GetOrCreate<TRequest>(null!),
            replySerializer: serializerFactory.GetOrCreate<TReply>(null!),
            replyOpts: timeout is null ? null : new NatsSubOpts { Timeout = timeout },
            cancellationToken: ct).ConfigureAwait(false);

        reply.EnsureSuccess();

        return reply.Data ?? throw new NullReplyException();
    }

    /// <inheritdoc />
    public Task<BaseResponse<TReply>> RequestReplyAsync<TRequest, TReply>(string subject, TRequest request,
        CancellationToken ct, bool gzip = false, TimeSpan? timeout = null) where TReply : class where TRequest : class
    {
        return RequestReplyAsync<TRequest, TReply>(subject, request, SagaModel.New(), ct, gzip, timeout);
    }

    /// <inheritdoc />
    public async Task<ObjectMetadata> PutObjectAsync<T>(string bucket, string objectName, T data, CancellationToken ct,
        Dictionary<string, string>? metadata = null, JsonTypeInfo<T>? jsonTypeInfo = null) where T : class
    {
        // Stored the way NatsObjectStoreSubscription reads it back.
        byte[] bytes;
        if (data is byte[] raw)
        {
            bytes = raw;
        }
        else if (data is string text)
        {
            bytes = Encoding.UTF8.GetBytes(text);
        }
        else
        {
            var writer = new ArrayBufferWriter<byte>();
            DefaultSerializer<T>.GetOrCreate(jsonTypeInfo!).Serialize(writer, data);
            bytes = writer.WrittenSpan.ToArray();
        }

        return await PutObjectFromStreamAsync(bucket, objectName, new MemoryStream(bytes), ct, metadata)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<ObjectMetadata> PutObjectFromStreamAsync(string bucket, string objectName, Stream stream,
        CancellationToken ct, Dictionary<string, string>? metadata = null, bool leaveOpen = false)
    {
        var store = await GetObjectStoreAsync(bucket, ct).ConfigureAwait(false);
        var meta = new ObjectMetadata { Name = objectName, Metadata = metadata };

        return await store.PutAsync(meta, stream, leaveOpen, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask<T> GetObjectAsync<T>(string bucket, string objectName, CancellationToken ct,
        JsonTypeInfo<T>? jsonTypeInfo = null) where T : class
    {
        var store = await GetObjectStoreAsync(bucket, ct).ConfigureAwait(false);
        byte[] bytes;
        try
        {
            bytes = await store.GetBytesAsync(objectName, ct).ConfigureAwait(false);
        }
        catch (NatsObjNotFoundException)
        {
            return null!;
        }

        if (typeof(T) == typeof(byte[]))
            return (bytes as T)!;
        if (typeof(T) == typeof(string))
            return (Encoding.UTF8.GetString(bytes) as T)!;

        return DefaultSerializer<T>.GetOrCreate(jsonTypeInfo!).Deserialize(bytes)!;
    }

    /// <inheritdoc />
    public async Task<ObjectMetadata?> GetObjectToStreamAsync(string bucket, string objectName, Stream outputStream,
        CancellationToken ct, bool leaveOpen = false)
    {
        var store = await GetObjectStoreAsync(bucket, ct).ConfigureAwait(false);
        try
        {
            return await store.GetAsync(objectName, outputStream, leaveOpen, ct).ConfigureAwait(false);
        }
        catch (NatsObjNotFoundException)
        {
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<ObjectMetadata?> GetObjectInfoAsync(string bucket, string objectName, CancellationToken ct,
        bool showDeleted = false)
    {
        var store = await GetObjectStoreAsync(bucket, ct).ConfigureAwait(false);
        try
        {
            return await store.GetInfoAsync(objectName, showDeleted, ct).ConfigureAwait(false);
        }
        catch (NatsObjNotFoundException)
        {
            return null;
        }
    }

    /// <inheritdoc />
    public async Task DeleteObjectAsync(string bucket, string objectName, CancellationToken ct)
    {
        var store = await GetObjectStoreAsync(bucket, ct).ConfigureAwait(false);
        await store.DeleteAsync(objectName, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks type and saga, then builds the envelope that every publish and request sends.
    /// </summary>
    private BaseMessageSlim<TRequest> CreateMessage<TRequest>(TRequest request, SagaModel saga, bool gzip)
        where TRequest : class
    {
        var messageType = MessageTypeHelper.GetMessageType<TRequest>();
        BaseMessageValidations.ValidateMessageType(messageType);
        saga.Validate();

        return new BaseMessageSlim<TRequest>(messageType, saga, clock.Now, request, gzip);
    }

    /// <summary>
    /// A missing or deleted key reads as default.
    /// </summary>
    private static async ValueTask<TEntry> ReadValueAsync<TEntry>(INatsKVStore store, string key, CancellationToken ct)
    {
        try
        {
            var entry = await store.GetEntryAsync(key, serializer: GetValueSerializer<TEntry>(), cancellationToken: ct)
                .ConfigureAwait(false);
            entry.EnsureSuccess();
            return entry.Value!;
        }
        catch (Exception ex) when (ex is NatsKVKeyNotFoundException or NatsKVKeyDeletedException)
        {
            return default!;
        }
    }

    /// <summary>
    /// A string stays plain text (the connection's own serializer); any other value is JSON, as
    /// NatsKeyValueSubscription reads it.
    /// </summary>
    private static DefaultSerializer<T>? GetValueSerializer<T>()
    {
        return typeof(T) == typeof(string) ? null : DefaultSerializer<T>.GetOrCreate(null!);
    }

    /// <summary>
    /// Buckets are only opened here, never created.
    /// </summary>
    private ValueTask<INatsKVStore> GetKeyValueStoreAsync(string bucket, CancellationToken ct)
    {
        return new NatsKVContext(_js).GetStoreAsync(bucket, ct);
    }

    private ValueTask<INatsObjStore> GetObjectStoreAsync(string bucket, CancellationToken ct)
    {
        return new NatsObjContext(_js).GetObjectStoreAsync(bucket, ct);
    }
}
