using Elladex.Nats.Models;

namespace Elladex.Nats.Subscriptions;

/// <summary>
/// Provides an abstraction for managing subscription to NATS JetStream messages.
/// </summary>
public interface IJetStreamSubscription : IDisposable
{
    /// <summary>
    /// Adds a new listener to the subscription. If scoped is true, a new IServiceProvider is created for each message.
    /// </summary>
    /// <typeparam name="TRequest">The type of the request.</typeparam>
    /// <param name="handler">The handler for the message. The handler is responsible for processing the message.</param>
    /// <param name="scoped">Indicates whether the handler should be executed within a scoped IServiceProvider.</param>
    /// <returns>IJetStreamSubscription with the handler registered.</returns>
    IJetStreamSubscription AddListener<TRequest>(Func<BaseMessage<TRequest>, IServiceProvider, CancellationToken, Task<HandleResult>> handler,
        bool? scoped = null) where TRequest : class;
}
