using NATS.Client.JetStream;
using NATS.Client.JetStream.Models;
using NATS.Client.KeyValueStore;
using NATS.Client.ObjectStore;

namespace Elladex.Nats.Subscriptions;

/// <summary>
/// Creates subscriptions to core NATS subjects, JetStream consumers, KeyValue buckets and Object
/// Store buckets. Each call returns a disposable subscription, and handlers are added to it
/// afterwards through its chainable Add methods. Unsubscribe is addressed by subject alone and
/// takes no queue group, stream or bucket name.
/// </summary>
public interface INssSubscriptionManager
{
    /// <summary>
    /// Subscribes to a subject. If queueGroup is specified, the subscription will be marked as a queue subscription.
    /// </summary>
    /// <param name="subject">The subject to subscribe to.</param>
    /// <param name="queueGroup">The queue group to be used.</param>
    /// <returns>Returns INatsSubscription instance.</returns>
    INatsSubscription Subscribe(string subject, string? queueGroup = null);

    /// <summary>
    /// Subscribes to a JetStream consumer.
    /// </summary>
    /// <param name="stream">The stream name.</param>
    /// <param name="consumerConfig">The consumer configuration.</param>
    /// <param name="fetchOpts">The fetch options.</param>
    /// <returns>Returning IJetStreamSubscription.</returns>
    IJetStreamSubscription SubscribeJs(string stream, ConsumerConfig consumerConfig, NatsJSFetchOpts fetchOpts);

    /// <summary>
    /// Subscribes to a KeyValue bucket.
    /// </summary>
    /// <param name="bucket">The bucket name.</param>
    /// <param name="options">The watcher options.</param>
    /// <returns>Returning IJetStreamKeyValueSubscription.</returns>
    IJetStreamKeyValueSubscription SubscribeJsKv(string bucket, NatsKVWatchOpts options);

    /// <summary>
    /// Subscribes to a Object Store bucket.
    /// </summary>
    /// <param name="bucket">The bucket name.</param>
    /// <param name="options">The watcher options.</param>
    /// <returns>Returning IJetStreamObjectStoreSubscription.</returns>
    IJetStreamObjectStoreSubscription SubscribeObjectStore(string bucket, NatsObjWatchOpts options);

    /// <summary>
    /// Unsubscribes from a subject.
    /// </summary>
    /// <param name="subject">The subject to unsubscribe from.</param>
    void Unsubscribe(string subject);
}
