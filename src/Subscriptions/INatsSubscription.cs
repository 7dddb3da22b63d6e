using Elladex.Nats.Models;

namespace Elladex.Nats.Subscriptions;

/// <summary>
/// Provides an abstraction for managing subscription to NATS subjects.
/// </summary>
public interface INatsSubscription : IDisposable
{
    /// <summary>
    /// Adds a new responder and replies with a message without a saga model. If scoped is true, a new IServiceProvider is created for each message.
    /// </summary>
    /// <typeparam name="TRequest">The type of the request.</typeparam>
    /// <typeparam name="TReply">The type of the reply.</typeparam>
    /// <param name="handler">The handler for the message. The handler is responsible for processing the message.</param>
    /// <param name="scoped">Indicates whether the handler should be executed within a scoped IServiceProvider.</param>
    /// <returns>INatsSubscription with the handler registered.</returns>
    INatsSubscription AddResponder<TRequest, TReply>(Func<BaseMessage<TRequest>, NatsMessageContext, IServiceProvider, CancellationToken, Task<TReply>> handler,
        bool? scoped = null) where TRequest : class where TReply : class;

    /// <summary>
    /// Adds a new responder and replies with a message with a saga model. If scoped is true, a new IServiceProvider is created for each message.
    /// </summary>
    /// <typeparam name="TRequest">The type of the request.</typeparam>
    /// <typeparam name="TReply">The type of the reply.</typeparam>
    /// <param name="handler">The handler for the message. The handler is responsible for processing the message.</param>
    /// <param name="scoped">Indicates whether the handler should be executed within a scoped IServiceProvider.</param>
    /// <returns>INatsSubscription with the handler registered.</returns>
    INatsSubscription AddResponder<TRequest, TReply>(Func<BaseMessage<TRequest>, NatsMessageContext, IServiceProvider, CancellationToken, Task<BaseResponseSlim<TReply>>> handler,
        bool? scoped = null) where TRequest : class where TReply : class;

    /// <summary>
    /// Adds a new listener to the subscription. If scoped is true, a new IServiceProvider is created for each message.
    /// </summary>
    /// <typeparam name="TRequest">The type of the request.</typeparam>
    /// <param name="handler">The handler for the message. The handler is responsible for processing the message.</param>
    /// <param name="scoped">Indicates whether the handler should be executed within a scoped IServiceProvider.</param>
    /// <returns>INatsSubscription with the handler registered.</returns>
    INatsSubscription AddListener<TRequest>(Func<BaseMessage<TRequest>, NatsMessageContext, IServiceProvider, CancellationToken, Task> handler,
        bool? scoped = null) where TRequest : class;
}
