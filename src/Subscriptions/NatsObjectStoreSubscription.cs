/*
 * Watches one NATS JetStream Object Store bucket and dispatches each object change to callbacks
 * registered by object name. Callers add data, metadata or link watchers, and each one wraps the
 * user callback in an optional per-call DI scope. Data watchers also decode the object's content.
 * Each wrapped callback is stored in one of three case-insensitive concurrent dictionaries. The
 * constructor calls Start before any watcher exists, and DefaultMessageProcessorAsync looks these
 * dictionaries up on every change, so watchers added later apply to later changes. Content is
 * downloaded only when a data handler exists, and a failed bucket watch is retried after a
 * one-minute pause.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using NATS.Client.Core;
using NATS.Client.JetStream;
using NATS.Client.ObjectStore;
using NATS.Client.ObjectStore.Models;

using Elladex.Nats.Exceptions;
using Elladex.Nats.Serialization;
using Elladex.Nats.Utils;

namespace Elladex.Nats.Subscriptions;

/// <summary>
/// Object Store: подписка с возможностью добавлять/удалять watchers по (Object-Name).
/// </summary>
internal sealed class NatsObjectStoreSubscription : SubscriptionBase, IJetStreamObjectStoreSubscription
{
    #region Private fields

    /// <summary>
    /// Bucket name looked up on every run of the watch loop, including retries, and included in
    /// every log message.
    /// </summary>
    private readonly string _bucket;
    /// <summary>
    /// Watch options passed unchanged to each WatchAsync call, including retries.
    /// </summary>
    private readonly NatsObjWatchOpts _options;
    /// <summary>
    /// Root provider: the loop resolves INatsConnection from it and passes it to each handler,
    /// which may create a scope from it.
    /// </summary>
    private readonly IServiceProvider _sp;
    /// <summary>
    /// Keyed by object name ignoring case, so "Report.json" and "report.json" share one entry and a
    /// second registration throws DuplicateWatcherException. The byte array is null when the object
    /// is deleted, empty, a link, or failed to load.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<ObjectMetadata, byte[], IServiceProvider, CancellationToken, Task>> _dataHandlers
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Metadata handlers run before the data handler for the same object name, for every non-link
    /// change including deletions.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<ObjectMetadata, IServiceProvider, CancellationToken, Task>> _metaHandlers
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Checked first for link objects; a match consumes the change, so metadata and data handlers
    /// for that name are skipped.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<ObjectMetadata, NatsObjLink, IServiceProvider, CancellationToken, Task>> _linkHandlers
            = new(StringComparer.OrdinalIgnoreCase);

    #endregion

    #region Constructor

    public NatsObjectStoreSubscription(string bucket, NatsObjWatchOpts options, IServiceProvider sp)
        : base(sp.GetRequiredService<ILogger<NatsObjectStoreSubscription>>())
    {
        _bucket = bucket;
        _options = options;
        _sp = sp;

        // Start runs at construction, before any watcher is registered; later registrations still
        // apply because the loop looks up the dictionaries per change.
        Start();
    }

    #endregion

    #region Public methods

    /// <inheritdoc />
    public IJetStreamObjectStoreSubscription AddWatcher<TContent>(
        string objectName,
        Func<ObjectMetadata, TContent, IServiceProvider, CancellationToken, Task> handler,
        JsonSerializerOptions? options = null,
        bool? scoped = null)
        where TContent : class
    {
        // ToTypeInfo turns the optional serializer options into type metadata for TContent, which
        // AddWatcherImpl uses only for content that is neither byte[] nor string.
        var result = AddWatcherImpl(objectName, handler, options.ToTypeInfo<TContent>(), scoped);
        _logger.LogInformation("[{Bucket}] Cконфигурирован наблюдатель за данными для Object-Store", _bucket);

        return result;
    }

    /// <inheritdoc />
    public IJetStreamObjectStoreSubscription AddMetadataWatcher(
       string objectName,
       Func<ObjectMetadata, IServiceProvider, CancellationToken, Task> handler,
       bool? scoped = null)
    {
        var result = AddMetadataWatcherImpl(objectName, handler, scoped);
        _logger.LogInformation("[{Bucket}] Cконфигурирован наблюдатель за мета-данными для Object-Store", _bucket);

        return result;
    }

    private IJetStreamObjectStoreSubscription AddMetadataWatcherImpl(
        string objectName,
       Func<ObjectMetadata, IServiceProvider, CancellationToken, Task> handler,
       bool? scoped = null)
    {
        ArgumentNullHelper.ThrowIfNullOrWhiteSpace(objectName, nameof(objectName));
        ArgumentNullHelper.ThrowIfNull(handler, nameof(handler));

        RegisterMetaHandler(objectName, async (meta, sp, ct) =>
        {
            IServiceScope? scope = null;
            try
            {
                // scoped defaults to true, so each call gets its own DI scope and scoped services
                // are not shared between changes.
                if (scoped ?? true)
                {
                    scope = sp.CreateScope();
                    sp = scope.ServiceProvider;
                }
                
                await handler(meta, sp, ct).ConfigureAwait(false);
                
            }
            finally
            {
                // Disposed in finally so the scope is released even when the handler throws; that
                // exception then reaches the loop, which logs it.
                scope?.Dispose();
            }
        });
        
        return this;
    }

    /// <inheritdoc />
    public IJetStreamObjectStoreSubscription AddLinkWatcher(
        string objectName,
        Func<ObjectMetadata, NatsObjLink, IServiceProvider, CancellationToken, Task> handler,
        bool? scoped = null)
    {
        var result = AddLinkWatcherImpl(objectName, handler, scoped);
        _logger.LogInformation("[{Bucket}] Cконфигурирован наблюдатель за link-данными для Object-Store", _bucket);

        return result;
    }

    private IJetStreamObjectStoreSubscription AddLinkWatcherImpl(
        string objectName,
       Func<ObjectMetadata, NatsObjLink, IServiceProvider, CancellationToken, Task> handler,
       bool? scoped = null)
    {
        ArgumentNullHelper.ThrowIfNullOrWhiteSpace(objectName, nameof(objectName));
        ArgumentNullHelper.ThrowIfNull(handler, nameof(handler));

        RegisterLinkHandler(objectName, async (meta, link, sp, ct) =>
        {
            IServiceScope? scope = null;
            try
            {
                if (scoped ?? true)
                {
                    scope = sp.CreateScope();
                    sp = scope.ServiceProvider;
                }

                // The link argument is meta.Options.Link, which the loop supplies only when the
                // object is a link.
                await handler(meta, link, sp, ct).ConfigureAwait(false);

            }
            finally
            {
                scope?.Dispose();
            }
        });

        return this;
    }

    private IJetStreamObjectStoreSubscription AddWatcherImpl<TContent>(
        string objectName,
        Func<ObjectMetadata, TContent, IServiceProvider, CancellationToken, Task> handler,
        JsonTypeInfo<TContent>? requestJsonTypeInfo = null,
        bool? scoped = null)
        where TContent : class
    {
        ArgumentNullHelper.ThrowIfNullOrWhiteSpace(objectName, nameof(objectName));
        ArgumentNullHelper.ThrowIfNull(handler, nameof(handler));

        RegisterDataHandler(objectName, async (meta, data, sp, ct) =>
        {
            IServiceScope? scope = null;
            try
            {
                // Создаём scope только при необходимости
                if (scoped ?? true)
                {
                    scope = sp.CreateScope();
                    sp = scope.ServiceProvider;
                }

                TContent? payload = null;

                // Deleted, empty or unloaded objects arrive with null data, and links carry no
                // content, so payload stays null in those cases.
                if (data != null && !meta.IsLink())
                {
                    // Conversion is chosen by TContent: byte[] passes through, string is UTF-8
                    // decoded, and any other type is JSON deserialized; with TContent = object and
                    // no type info, no branch matches and payload remains null.
                    if (typeof(TContent) == typeof(byte[]))
                        payload = data as TContent;
                    else if (typeof(TContent) == typeof(string))
                        payload = System.Text.Encoding.UTF8.GetString(data) as TContent;
                    else if (requestJsonTypeInfo != null || typeof(TContent) != typeof(object))
                        payload = DefaultSerializer<TContent>
                            .GetOrCreate(requestJsonTypeInfo)
                            .Deserialize(data);
                }

                // The handler receives a null payload whenever none of the branches above assigned
                // one.
                await handler(meta, payload!, sp, ct).ConfigureAwait(false);
            }
            finally
            {
                scope?.Dispose();
            }
        });

        return this;
    }

    #endregion

    #region Watchers

    /// <inheritdoc />
    protected override async Task DefaultMessageProcessorAsync()
    {
        // Connection and contexts are built once per method run; only GetObjectStoreAsync and the
        // watch are repeated on retry.
        var nats = _sp.GetRequiredService<INatsConnection>();
        var js = new NatsJSContext(nats);
        var os = new NatsObjContext(js);

        // Restarts the watch after each failure until cancellation is requested.
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                var store = await os.GetObjectStoreAsync(_bucket, _cts.Token).ConfigureAwait(false);

                await foreach (var meta in store.WatchAsync(_options, _cts.Token).ConfigureAwait(false))
                {
                    // Checked per change so dispatch stops even if the enumerator yields another
                    // item after cancellation.
                    if (_cts.IsCancellationRequested)
                        return;

                    try
                    {
                        // A link with no registered link handler falls through to the metadata and
                        // data handlers below.
                        if (meta.IsLink() && _linkHandlers.TryGetValue(meta.Name, out var linkHandler))
                        {
                            await linkHandler(meta, meta.Options!.Link!, _sp, _cts.Token).ConfigureAwait(false);
                            continue;
                        }

                        if (_metaHandlers.TryGetValue(meta.Name, out var metaHandler))
                        {
                            await metaHandler(meta, _sp, _cts.Token).ConfigureAwait(false);
                        }

                        if (_dataHandlers.TryGetValue(meta.Name, out var handler))
                        {
                            byte[]? data = null;
                            try
                            {
                                // Downloads only live, non-empty, non-link objects; for example,
                                // Size 0 skips the download and the handler gets null.
                                if (meta is not null && !meta.Deleted && meta.Size > 0 && !meta.IsLink())
                                {
                                    data = await store.GetBytesAsync(meta.Name, _cts.Token).ConfigureAwait(false);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed download is only logged; the data handler still runs,
                                // with null data.
                                _logger.LogError(ExceptionEventIds.ObjectStoreCommonError, ex, "Ошибка загрузки данных объекта {Name}", meta.Name);
                            }

                            await handler(meta, data!, _sp, _cts.Token).ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error from any handler for this change is logged, and the watch
                        // continues with the next change.
                        _logger.LogError(ExceptionEventIds.ObjectStoreCommonError, ex, "Ошибка обработки объекта {Name}", meta.Name);
                    }
                }
            }
            catch (Exception ex) when (!_cts.IsCancellationRequested)
            {
                // Reached when GetObjectStoreAsync or the watch stream fails; once cancellation is
                // requested, the filter lets the exception propagate and ends the method.
                _logger.LogError(ExceptionEventIds.ObjectStoreCommonError, ex, "Ошибка в WatchObjectsAsync");
                // The delay observes the token, so cancelling during the pause throws out of the
                // loop instead of retrying.
                await Task.Delay(TimeSpan.FromMinutes(1), _cts.Token).ConfigureAwait(false);
            }
        }
    }

    private void RegisterDataHandler(string objectName, Func<ObjectMetadata, byte[], IServiceProvider, CancellationToken, Task> handler)
    {
        // ContainsKey gives a specific duplicate error; if TryAdd still fails, another thread
        // added the same name in between, which is reported as WatcherRegisterException.
        if (_dataHandlers.ContainsKey(objectName))
        {
            throw new DuplicateWatcherException(objectName);
        }

        if (!_dataHandlers.TryAdd(objectName, handler))
            throw new WatcherRegisterException(objectName);
    }

    private void RegisterMetaHandler(string objectName, Func<ObjectMetadata, IServiceProvider, CancellationToken, Task> handler)
    {
        // Same duplicate rule as for data handlers, applied to metadata registrations.
        if (_metaHandlers.ContainsKey(objectName))
        {
            throw new DuplicateWatcherException(objectName);
        }

        if (!_metaHandlers.TryAdd(objectName, handler))
            throw new WatcherRegisterException(objectName);
    }

    private void RegisterLinkHandler(string objectName, Func<ObjectMetadata, NatsObjLink, IServiceProvider, CancellationToken, Task> handler)
    {
        // Same duplicate rule, applied to link registrations.
        if (_linkHandlers.ContainsKey(objectName))
        {
            throw new DuplicateWatcherException(objectName);
        }

        if (!_linkHandlers.TryAdd(objectName, handler))
            throw new WatcherRegisterException(objectName);
    }
    #endregion
}
