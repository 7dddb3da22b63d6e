using System.Text.Json;
using NATS.Client.ObjectStore.Models;

namespace Elladex.Nats.Subscriptions;

/// <summary>
/// Provides an abstraction for managing subscription to NATS JetStream ObjectStore.
/// </summary>
public interface IJetStreamObjectStoreSubscription : IDisposable
{
    /// <summary>
    /// Adds a new watcher to the subscription. If scoped is true, a new IServiceProvider is created for each message.
    /// </summary>
    /// <typeparam name="TContent">The type of the object content.</typeparam>
    /// <param name="objectName">The name of the object.</param>
    /// <param name="handler">The handler for the message. The handler is responsible for processing the message.</param>
    /// <param name="options">The JSON serializer options for deserializing the message.</param>
    /// <param name="scoped">Indicates whether the handler should be executed within a scoped IServiceProvider.</param>
    /// <returns>IJetStreamObjectSubscription with the handler registered.</returns>
    IJetStreamObjectStoreSubscription AddWatcher<TContent>(string objectName,
        Func<ObjectMetadata, TContent, IServiceProvider, CancellationToken, Task> handler,
        JsonSerializerOptions? options = null, bool? scoped = null) where TContent : class;

    /// <summary>
    /// Adds a new metadata watcher to the subscription. If scoped is true, a new IServiceProvider is created for each message.
    /// </summary>
    /// <param name="objectName">The name of the object.</param>
    /// <param name="handler">The handler for the message. The handler is responsible for processing the message.</param>
    /// <param name="scoped">Indicates whether the handler should be executed within a scoped IServiceProvider.</param>
    /// <returns>IJetStreamObjectSubscription with the handler registered.</returns>
    IJetStreamObjectStoreSubscription AddMetadataWatcher(string objectName,
        Func<ObjectMetadata, IServiceProvider, CancellationToken, Task> handler,
        bool? scoped = null);

    /// <summary>
    /// Adds a new link watcher to the subscription. If scoped is true, a new IServiceProvider is created for each message.
    /// </summary>
    /// <param name="objectName">The name of the object.</param>
    /// <param name="handler">The handler for the message. The handler is responsible for processing the message.</param>
    /// <param name="scoped">Indicates whether the handler should be executed within a scoped IServiceProvider.</param>
    /// <returns>IJetStreamObjectSubscription with the handler registered.</returns>
    IJetStreamObjectStoreSubscription AddLinkWatcher(string objectName,
        Func<ObjectMetadata, NatsObjLink?, IServiceProvider, CancellationToken, Task> handler,
        bool? scoped = null);
}
