using System.Collections.Concurrent;
using NATS.Client.JetStream.Models;
using NATS.Client.JetStream;
using NATS.Client.KeyValueStore;
using NATS.Client.ObjectStore;
using Elladex.Nats.Exceptions;
using Elladex.Nats.Utils;

namespace Elladex.Nats.Subscriptions;

/// <summary>
/// Класс <c>NssSubscriptionManager</c> управляет подписками на NATS и JetStream.
/// Реализует интерфейс <see cref="INssSubscriptionManager"/> и отвечает за создание и управление подписками на различные темы и потоки.
/// </summary>
internal sealed class NssSubscriptionManager(
    IServiceProvider sp
) : INssSubscriptionManager
{
    /// <summary>
    /// Keyed by subject only. A later Subscribe with a different queue group returns the existing
    /// subscription and ignores the new group.
    /// </summary>
    private readonly ConcurrentDictionary<string, NatsSubjectSubscription> _subscriptions = new();
    /// <summary>
    /// Keyed by the consumer's FilterSubject, not the stream name, so two streams with the same
    /// filter share one entry. A null FilterSubject makes GetOrAdd throw ArgumentNullException.
    /// </summary>
    private readonly ConcurrentDictionary<string, NatsJetStreamSubscription> _jetStreamSubscriptions = new();
    /// <summary>
    /// Keyed by bucket, so options passed on later calls for the same bucket are ignored.
    /// </summary>
    private readonly ConcurrentDictionary<string, NatsKeyValueSubscription> _keyValueSubscriptions = new();
    private readonly ConcurrentDictionary<string, NatsObjectStoreSubscription> _objectStoreSubscriptions = new();

    /// <summary>
    /// Создает подписку на указанную тему и при необходимости в указанной группе.
    /// Если подписка уже существует, возвращает существующую подписку.
    /// </summary>
    /// <param name="subject">Тема, на которую нужно подписаться.</param>
    /// <param name="queueGroup">Имя группы, в которой нужно подписаться. Может быть <c>null</c>, если подписка не привязана к группе.</param>
    /// <returns>Объект, представляющий подписку на NATS.</returns>
    public INatsSubscription Subscribe(string subject, string? queueGroup = null) =>
        _subscriptions.GetOrAdd(subject, key => new NatsSubjectSubscription(key, queueGroup, sp));

    /// <summary>
    /// Создает подписку на JetStream в указанном потоке с заданной конфигурацией потребителя.
    /// Если подписка уже существует, возвращает существующую подписку.
    /// </summary>
    /// <param name="stream">Имя потока, на который нужно подписаться.</param>
    /// <param name="consumerConfig">Конфигурация для подписки (например, настройка потребителя).</param>
    /// <param name="fetchOpts">Параметры подписки (например, настройки выборки сообщений).</param>
    /// <returns>Объект, представляющий подписку на JetStream.</returns>
    public IJetStreamSubscription SubscribeJs(string stream, ConsumerConfig consumerConfig, NatsJSFetchOpts fetchOpts) =>
        _jetStreamSubscriptions.GetOrAdd(key: consumerConfig.FilterSubject!,
            key => new NatsJetStreamSubscription(stream, consumerConfig, fetchOpts, sp));

    /// <summary>
    /// Создает подписку на поток KeyValue(KV) в указанном потоке с заданной конфигурацией потребителя.
    /// Если подписка уже существует, возвращает существующую подписку.
    /// </summary>
    /// <param name="bucket">Имя бакета Key-Value, на который нужно подписаться.</param>
    /// <param name="options">Параметры подписки (например, настройки выборки сообщений).</param>
    /// <returns>Объект, представляющий подписку на JetStream.</returns>
    public IJetStreamKeyValueSubscription SubscribeJsKv(string bucket, NatsKVWatchOpts options) =>
        _keyValueSubscriptions.GetOrAdd(bucket,
            key => new NatsKeyValueSubscription(key, options, sp));

    /// <summary>
    /// Создает подписку на хранилище объектов (Object Store) в указанном бакете.
    /// Если подписка уже существует, возвращает существующую подписку.
    /// </summary>
    /// <param name="bucket">Имя бакета хранилища объектов, на который нужно подписаться.</param>
    /// <param name="options">Параметры подписки (например, настройки наблюдения).</param>
    /// <returns>Объект, представляющий подписку на хранилище объектов.</returns>
    public IJetStreamObjectStoreSubscription SubscribeObjectStore(string bucket, NatsObjWatchOpts options) =>
        _objectStoreSubscriptions.GetOrAdd(bucket,
            key => new NatsObjectStoreSubscription(key, options, sp));

    /// <summary>
    /// Удаляет подписку на указанную тему или поток.
    /// </summary>
    /// <param name="subject">Тема или поток, с которого нужно отписаться.</param>
    /// <exception cref="SubscriptionNotFoundException">Вызывается, если подписка не найдена.</exception>
    public void Unsubscribe(string subject)
    {
        // The kinds are checked in this order and only the first match is removed, so a name used
        // by two kinds needs one call per kind. Stop blocks until that subscription's loop has
        // ended.
        if (_subscriptions.TryRemove(subject, out var subscription))
        {
            subscription.Stop();
        }
        else if (_jetStreamSubscriptions.TryRemove(subject, out var jsSubscription))
        {
            jsSubscription.Stop();
        }
        else if (_keyValueSubscriptions.TryRemove(subject, out var kvSubscription))
        {
            kvSubscription.Stop();
        }
        else if (_objectStoreSubscriptions.TryRemove(subject, out var objectStoreSubscription))
        {
            objectStoreSubscription.Stop();
        }
        else
        {
            throw new SubscriptionNotFoundException(subject);
        }
    }
}
