/*
 * Watches one NATS key-value bucket and calls the handler registered for the key of each entry.
 * The constructor calls Start at once, so the watch loop runs before any watcher is added, and
 * entries whose key has no handler are skipped. AddWatcher wraps a typed handler so the value is
 * passed as decoded text or JSON, optionally inside a DI scope. Keys are compared
 * case-insensitively. If the store lookup or the watch fails, the loop logs the error and tries
 * again after one minute.
 */
using Microsoft.Extensions.Logging;
using NATS.Client.Core;
using NATS.Client.JetStream;
using NATS.Client.KeyValueStore;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Elladex.Nats.Exceptions;
using Elladex.Nats.Serialization;
using Elladex.Nats.Utils;

namespace Elladex.Nats.Subscriptions;

/// <summary>
/// Подписка для NATS JetStream на наблюдения за Key-Value
/// </summary>
internal sealed class NatsKeyValueSubscription : SubscriptionBase, IJetStreamKeyValueSubscription
{
    private readonly string _bucket;
    private readonly NatsKVWatchOpts _options;
    private readonly IServiceProvider _sp;
    /// <summary>
    /// OrdinalIgnoreCase means "Config" and "config" count as one key: registering both throws a
    /// duplicate, and an entry keyed "CONFIG" reaches either.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<NatsKVEntry<byte[]>, IServiceProvider, CancellationToken, Task>> _handlers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Создать подписку для JS
    /// </summary>
    public NatsKeyValueSubscription(string bucket, NatsKVWatchOpts options, IServiceProvider sp)
    : base(sp.GetRequiredService<ILogger<NatsKeyValueSubscription>>())
    {
        _bucket = bucket;
        _options = options;
        _sp = sp;

        // Starting here means the loop runs with an empty dictionary until watchers are added.
        Start();
    }

    /// <summary>
    /// Добавить наблюдатель
    /// </summary>
    /// <typeparam name="TContent"></typeparam>
    /// <param name="key"></param>
    /// <param name="handler"></param>
    /// <param name="scoped">Создавать ли scope для сервисов при выполнении обработчика сообщения в Handler? Значение по умолчанию: true</param>
    public IJetStreamKeyValueSubscription AddWatcher<TContent>(
        string key,
        Func<TContent, IServiceProvider, CancellationToken, Task> handler,
        JsonSerializerOptions? options = null,
        bool? scoped = null)
        where TContent : class
    {
        // The JSON options are turned into type info for TContent once, at registration, and
        // captured by the wrapper.
        var result = AddWatcherImpl(key, handler, options.ToTypeInfo<TContent>(), scoped);

        _logger.LogInformation(
            "[{Bucket}] Cконфигурирован наблюдатель для Key-Value",
            _bucket);

        return result;
    }

    private NatsKeyValueSubscription AddWatcherImpl<TContent>(
        string key,
        Func<TContent, IServiceProvider, CancellationToken, Task> handler,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<TContent>? requestJsonTypeInfo = null,
        bool? scoped = null)
        where TContent : class
    {
        // Null, empty and whitespace-only keys are rejected before registration.
        ArgumentNullHelper.ThrowIfNullOrWhiteSpace(key, nameof(key));
        ArgumentNullHelper.ThrowIfNull(handler, nameof(handler));

        RegisterHandler(key, async (message, sp, ct) =>
        {
            // Declared outside the try so the finally can dispose it even when the handler throws.
            IServiceScope? scope = null;

            try
            {
                if (scoped ?? true)
                {
                    scope = sp.CreateScope();
                    // Reassigning sp makes both the string branch and the JSON branch below pass
                    // the scoped provider.
                    sp = scope.ServiceProvider;
                }

                // String content skips JSON and passes the raw value decoded as text. A deleted or
                // purged key has no value and reaches the handler as null.
                if (typeof(TContent) == typeof(string))
                {
                    // Encoding.Default decodes the bytes, and the as cast only yields the string
                    // already built, because TContent is string here.
                    await handler(message.Value is null ? null : Encoding.Default.GetString(message.Value) as TContent, sp, ct).ConfigureAwait(false);
                    return;
                }

                // A null value skips deserialization and the handler receives null.
                var result = message.Value is null ? null : DefaultSerializer<TContent>.GetOrCreate(requestJsonTypeInfo).Deserialize(message.Value);
                await handler(result, sp, ct).ConfigureAwait(false);
            }
            finally
            {
                scope?.Dispose();
            }
        });

        return this;
    }

    /// <inheritdoc/>
    protected override async Task DefaultMessageProcessorAsync()
    {
        var connection = _sp.GetRequiredService<INatsConnection>();
        var js = new NatsJSContext(connection);
        var kv = new NatsKVContext(js);

        var ct = _cts.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The store is looked up again on every outer pass, so after a failure or after
                // the watch ends, watching resumes on a fresh lookup.
                var store = await kv.GetStoreAsync(_bucket, ct).ConfigureAwait(false);

                await foreach (var entry in store.WatchAsync<byte[]>(opts: _options, cancellationToken: ct).ConfigureAwait(false))
                {
                    if (ct.IsCancellationRequested)
                    {
                        return;
                    }

                    try
                    {
                        // An error entry throws here and is logged below; the watch goes on with
                        // the next entry.
                        entry.EnsureSuccess();
                        var key = entry.Key;

                        // Entries for keys with no handler are dropped without a log.
                        if (_handlers.TryGetValue(key, out var handler))
                        {
                            await handler(entry, _sp, ct).ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(
                            ExceptionEventIds.KeyValueCommonError,
                            ex,
                            "Ошибка при обработке сообщения (NATS KeyValue)");
                    }
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogError(
                    ExceptionEventIds.KeyValueCommonError,
                    ex,
                    "Ошибка при обработке сообщения (NATS KeyValue)");

                // Cancellation during this pause throws and ends the method.
                await Task.Delay(TimeSpan.FromMinutes(1), ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// ContainsKey reports a duplicate key; TryAdd can still fail if another thread adds the same
    /// key between the two calls, which raises the register exception instead.
    /// </summary>
    private void RegisterHandler(string key, Func<NatsKVEntry<byte[]>, IServiceProvider, CancellationToken, Task> handler)
    {
        if (_handlers.ContainsKey(key))
        {
            throw new DuplicateWatcherException(key);
        }

        if (!_handlers.TryAdd(key, handler))
        {
            throw new WatcherRegisterException(key);
        }
    }
}
