using System.Text.Json;

namespace Elladex.Nats.Subscriptions;

/// <summary>
/// Provides methods for managing JetStream Key-Value subscriptions.
/// </summary>
public interface IJetStreamKeyValueSubscription : IDisposable
{
    /// <summary>
    /// Adds a new watcher to the subscription. If scoped is true, a new IServiceProvider is created for each message.
    /// </summary>
    /// <typeparam name="TContent">The type of the message content.</typeparam>
    /// <param name="key">The key of the message.</param>
    /// <param name="handler">The handler for the message. The handler is responsible for processing the message.</param>
    /// <param name="options">The JSON serializer options for deserializing the message.</param>
    /// <param name="scoped">Indicates whether the handler should be executed within a scoped IServiceProvider.</param>
    /// <returns>IJetStreamKeyValueSubscription with the handler registered.</returns>
    IJetStreamKeyValueSubscription AddWatcher<TContent>(string key, Func<TContent, IServiceProvider, CancellationToken, Task> handler,
        JsonSerializerOptions? options = null, bool? scoped = null) where TContent : class;
}
