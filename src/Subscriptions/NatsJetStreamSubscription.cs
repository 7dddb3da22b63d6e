/*
 * Pulls messages from one JetStream stream through a consumer built from the given config, and
 * sends each one to the handler registered for the message type number read from its payload.
 * AddListener wraps a typed handler so that the wrapper deserializes the payload, optionally opens
 * a DI scope, and turns the handler's HandleResult into an ack, a terminate or no reply.
 * DefaultMessageProcessorAsync creates the consumer lazily and fetches in a loop until the shared
 * cancellation source fires. It terminates unreadable or unhandled messages and logs handler
 * exceptions without acknowledging. The concurrent handler dictionary is shared by registration
 * and the fetch loop.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NATS.Client.Core;
using NATS.Client.JetStream;
using NATS.Client.JetStream.Models;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using Elladex.Messaging;
using Elladex.Nats;
using Elladex.Nats.Exceptions;
using Elladex.Nats.Models;
using Elladex.Nats.Serialization;
using Elladex.Nats.Utils;
using Elladex.Nats.Validations;

namespace Elladex.Nats.Subscriptions;

/// <summary>
/// Подписка для NATS JetStream
/// </summary>
internal sealed class NatsJetStreamSubscription : SubscriptionBase, IJetStreamSubscription
{
    /// <summary>
    /// Root provider: the fetch loop passes it to every handler wrapper, which creates a
    /// per-message scope from it unless scoping is turned off.
    /// </summary>
    private readonly IServiceProvider _sp;
    private readonly BaseMessageSerializerFactory _serializerFactory;
    private readonly string _stream;
    private readonly ConsumerConfig _consumerConfig;
    private readonly NatsJSFetchOpts _fetchOpts;
    /// <summary>
    /// One handler per message type number; each value is a wrapper that takes the raw message and
    /// sends its own ack or terminate.
    /// </summary>
    private readonly ConcurrentDictionary<int, Func<INatsJSMsg<byte[]>, IServiceProvider, CancellationToken, Task>> _handlers = new();

    /// <summary>
    /// Создать подписку для JS
    /// </summary>
    /// <param name="stream"></param>
    /// <param name="consumerConfig"></param>
    /// <param name="fetchOpts"></param>
    /// <param name="sp"></param>
    public NatsJetStreamSubscription(string stream, ConsumerConfig consumerConfig, NatsJSFetchOpts fetchOpts, IServiceProvider sp) : base(
        sp.GetRequiredService<ILogger<NatsJetStreamSubscription>>())
    {
        _stream = stream;
        _sp = sp;
        _consumerConfig = consumerConfig;
        _fetchOpts = fetchOpts;
        // Resolved once here and captured by every handler wrapper for deserialization.
        _serializerFactory = _sp.GetRequiredService<BaseMessageSerializerFactory>();
    }

    /// <summary>
    /// Добавить интересующее сообщение
    /// </summary>
    /// <typeparam name="TRequest"></typeparam>
    /// <param name="handler"></param>
    /// <param name="scoped">Создавать ли scope для сервисов при выполнении обработчика сообщения в Handler? Значение по умолчанию: true</param>
    public IJetStreamSubscription AddListener<TRequest>(
        Func<BaseMessage<TRequest>, IServiceProvider, CancellationToken, Task<HandleResult>> handler,
        bool? scoped = null)
        where TRequest : class
    {
        // The fetch loop looks handlers up by the number read from each payload, so this number is
        // the key both sides must agree on.
        var messageType = MessageTypeHelper.GetMessageType<TRequest>();
        // No JSON type info is passed here, so the wrapper deserializes with null type info.
        var result = AddJetStreamListenerImpl(messageType, handler, scoped: scoped);

        _logger.LogInformation(
            "[{Topic}] Cконфигурирован consumer {ConsumerName} и добавлен JS обработчик сообщения типа {TRequest} {MessageType}",
            _consumerConfig.FilterSubject,
            _consumerConfig.Name,
            typeof(TRequest).Name,
            messageType);

        return result;
    }


    private NatsJetStreamSubscription AddJetStreamListenerImpl<TRequest>(
        int messageType,
        Func<BaseMessage<TRequest>, IServiceProvider, CancellationToken, Task<HandleResult>> handler,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<TRequest>? requestJsonTypeInfo = null,
        bool? scoped = null)
        where TRequest : class
    {
        // Both checks throw before anything is registered, so a bad call leaves the dictionary
        // unchanged.
        BaseMessageValidations.ValidateMessageType(messageType);
        ArgumentNullHelper.ThrowIfNull(handler, nameof(handler));

        // The wrapper captures handler, scoped and requestJsonTypeInfo; it runs once per fetched
        // message of this type.
        RegisterHandler(messageType, async (message, sp, ct) =>
        {
            BaseMessage<TRequest> request;

            try
            {
                // If this throws, the message is terminated rather than left unacknowledged, so
                // the server stops delivering a payload that cannot be read.
                request = message.Data.Deserialize<TRequest>(_serializerFactory, requestJsonTypeInfo);
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ExceptionEventIds.JetStreamCommonError,
                    ex,
                    "[{Topic}] Ошибка десериализации сообщения типа {MessageType} (NATS JetStream), доставка прекращена",
                    _consumerConfig.FilterSubject,
                    messageType);

                // CancellationToken.None lets the terminate still be sent while the subscription
                // is stopping.
                await message.AckTerminateAsync(cancellationToken: CancellationToken.None).ConfigureAwait(false);
                return;
            }

            HandleResult result;

            // NOTE При успехе, нет необходимости отправлять ответ
            //  т.к. сообщение будет перемещено в поток, закрепленный к данной подписке
            if (scoped ?? true)
            {
                // The scope is disposed when this block ends, after the handler's task completes,
                // so scoped services live for exactly one message.
                using var scope = sp.CreateScope();
                result = await handler(request, scope.ServiceProvider, ct).ConfigureAwait(false);
            }
            else
            {
                // Without a scope the handler gets the provider passed in, which the fetch loop
                // sets to the root provider.
                result = await handler(request, sp, ct).ConfigureAwait(false);
            }

            // An exception from the handler skips this switch entirely, so no ack or terminate is
            // sent and the fetch loop logs it.
            switch (result)
            {
                case HandleResult.Ack:
                    await message.AckAsync(cancellationToken: CancellationToken.None).ConfigureAwait(false);
                    break;
                case HandleResult.Terminate:
                    await message.AckTerminateAsync(cancellationToken: CancellationToken.None).ConfigureAwait(false);
                    break;
                // Nack sends nothing; when the message comes back is left to the consumer's
                // settings.
                case HandleResult.Nack:
                    break;
                // Any other HandleResult value is treated like Ack.
                default:
                    await message.AckAsync(cancellationToken: CancellationToken.None).ConfigureAwait(false);
                    break;
            }
        });

        // Processing starts with the first listener, so messages already in the stream are not
        // terminated before it is added. A message whose type has no handler is terminated.
        Start();

        // Returning this allows registrations to be chained.
        return this;
    }

    /// <summary>
    /// Сообщения приложению доставляются в том порядке, в котором они были получены сервером
    /// </summary>
    /// <inheritdoc/>
    protected override async Task DefaultMessageProcessorAsync()
    {
        // The connection is resolved when the loop starts, not in the constructor.
        var connection = _sp.GetRequiredService<INatsConnection>();
        var js = new NatsJSContext(connection);

        INatsJSConsumer? consumer = null; // NOTE Чтобы не создавать consumer будем переиспользовать

        while (!_cts.IsCancellationRequested)
        {
            try
            {
                // The consumer is created on the first pass and then reused. If creation throws,
                // the next pass of the while loop tries again after the pause below.
                consumer ??= await js.CreateOrUpdateConsumerAsync(_stream, _consumerConfig, _cts.Token).ConfigureAwait(false);

                // Each FetchAsync ends after one batch bounded by _fetchOpts; the while loop then
                // fetches again with the same consumer.
                await foreach (var natsJsMsg in consumer.FetchAsync<byte[]>(_fetchOpts, cancellationToken: _cts.Token).ConfigureAwait(false))
                {
                    // Checked per message so that, when stopping, the rest of a batch is left
                    // unacknowledged instead of handled.
                    if (_cts.IsCancellationRequested)
                    {
                        return;
                    }

                    int messageType;

                    try
                    {
                        // A status message or null data throws here and takes the catch below,
                        // which terminates the message.
                        natsJsMsg.EnsureSuccess();
                        ArgumentNullHelper.ThrowIfNull(natsJsMsg.Data, "natsJsMsg.Data");

                        // Only the type number is read from the raw bytes at this point; full
                        // deserialization happens in the chosen handler wrapper.
                        messageType = BaseMessageSerializer.GetMessageType(natsJsMsg.Data);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(
                            ExceptionEventIds.JetStreamCommonError,
                            ex,
                            "[{Topic}] Ошибка чтения сообщения (NATS JetStream), доставка прекращена",
                            _consumerConfig.FilterSubject);

                        await natsJsMsg.AckTerminateAsync(
                            cancellationToken: CancellationToken.None).ConfigureAwait(false);

                        continue;
                    }

                    // With no handler registered for the type, the message is terminated, so it is
                    // not delivered again.
                    if (!_handlers.TryGetValue(messageType, out var handler))
                    {
                        _logger.LogWarning(
                            "[{Topic}] Нет обработчика сообщения типа {MessageType} (NATS JetStream), доставка прекращена",
                            _consumerConfig.FilterSubject,
                            messageType);

                        await natsJsMsg.AckTerminateAsync(
                            cancellationToken: CancellationToken.None).ConfigureAwait(false);

                        continue;
                    }

                    try
                    {
                        // The wrapper acknowledges on its own; reaching the catch means the
                        // handler threw, and the message gets no reply.
                        await handler(natsJsMsg, _sp, _cts.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(
                            ExceptionEventIds.JetStreamCommonError,
                            ex,
                            "Ошибка при обработке сообщения (NATS JetStream)");
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure to create the consumer or to fetch is logged, and after a pause the
                // loop creates the consumer again, in case it was deleted.
                _logger.LogError(ExceptionEventIds.JetStreamCommonError, ex,
                    "Ошибка при обработке сообщения (NATS JetStream)");
                // Clearing the consumer makes the next pass call CreateOrUpdateConsumerAsync
                // again.
                consumer = null;
                // When stopping, a canceled fetch also lands in this catch, and this delay throws
                // at once because the token is already canceled, ending the method.
                await Task.Delay(TimeSpan.FromSeconds(30), _cts.Token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// ContainsKey reports a duplicate type; TryAdd can still fail if another thread adds the same
    /// type between the two calls, which raises the register exception instead.
    /// </summary>
    private void RegisterHandler(
        int messageType,
        Func<INatsJSMsg<byte[]>, IServiceProvider, CancellationToken, Task> handler)
    {
        if (_handlers.ContainsKey(messageType))
        {
            throw new DuplicateHandlerException(messageType);
        }

        if (!_handlers.TryAdd(messageType, handler))
        {
            throw new HandlerRegisterException(messageType);
        }
    }
}
