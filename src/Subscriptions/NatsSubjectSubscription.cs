/*
 * Dispatches messages arriving on one NATS subject, optionally in a queue group, to handlers keyed
 * by an integer message type. The constructor starts a background loop through Start in the base
 * class. The loop reads each message's type from its raw bytes, looks up the handler in _handlers
 * and awaits it with the root service provider and the loop's cancellation token. AddResponder and
 * AddListener wrap typed handlers in lambdas that deserialize the payload and optionally open a DI
 * scope; responders also always send a reply, even on failure. RegisterHandler allows only one
 * handler per message type, and handlers may be added while the loop is already running.
 */
using System.Collections.Concurrent;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using NATS.Client.Core;
using Elladex.Messaging;
using Elladex.Nats.Exceptions;
using Elladex.Nats.Models;
using Elladex.Nats.Serialization;
using Elladex.Nats.Utils;
using Elladex.Nats.Validations;

namespace Elladex.Nats.Subscriptions;

internal sealed class NatsSubjectSubscription : SubscriptionBase, INatsSubscription
{
    private readonly IServiceProvider _sp;
    private readonly IClock _clock;
    private readonly BaseMessageSerializerFactory _serializerFactory;
    private readonly string _topic;
    private readonly string? _queueGroup;
    /// <summary>
    /// One entry per message type. Each value takes the raw NatsMsg and decodes it itself, so the
    /// loop never needs the typed request or reply.
    /// </summary>
    private readonly ConcurrentDictionary<
        int,
        Func<
            NatsMsg<byte[]>,
            NatsMessageContext,
            IServiceProvider,
            CancellationToken,
            Task
        >
    > _handlers = new();

    public NatsSubjectSubscription(string topic, string? queueGroup, IServiceProvider sp)
        : base(sp.GetRequiredService<ILogger<NatsSubjectSubscription>>())
    {
        _topic = topic;
        _queueGroup = queueGroup;
        _sp = sp;
        _clock = sp.GetRequiredService<IClock>();
        _serializerFactory = _sp.GetRequiredService<BaseMessageSerializerFactory>();
        // Runs last because the background loop reads _topic, _queueGroup, _clock and
        // _serializerFactory. The loop is live before any handler is added, so a request that
        // arrives before registration gets the "no handler" reply.
        Start();
    }

    /// <summary>
    /// Добавляет обработчик для подписки на NATS, обрабатывая входящее сообщение и отправляя ответное сообщение.
    /// </summary>
    /// <typeparam name="TRequest">Тип входящего сообщения.</typeparam>
    /// <typeparam name="TReply">Тип ответного сообщения.</typeparam>
    /// <param name="handler">Функция-обработчик для обработки входящего сообщения. Должна возвращать ответное сообщение.</param>
    /// <param name="scoped">Флаг, определяющий, нужно ли создавать новый сервисный провайдер для обработки сообщения.</param>
    /// <returns>Текущий экземпляр объекта для цепочки вызовов.</returns>
    /// <exception cref="ArgumentNullException">Выбрасывается, если <paramref name="handler"/> равен null.</exception>
    public INatsSubscription AddResponder<TRequest, TReply>(
        Func<
            BaseMessage<TRequest>,
            NatsMessageContext,
            IServiceProvider,
            CancellationToken,
            Task<TReply>
        > handler,
        bool? scoped = null
)
        where TRequest : class
        where TReply : class
    {
        ArgumentNullHelper.ThrowIfNull(handler);
        var messageType = MessageTypeHelper.GetMessageType<TRequest>();
        // Passes the handler in the plain slot and leaves the complete slot null. AddResponderImpl
        // then builds the reply's type, saga and gzip flag from the request.
        var newSubscription = AddResponderImpl<TRequest, TReply>(messageType, handler, default, scoped: scoped);
        _logger.LogInformation(
            "[{Topic}] Добавлен обработчик запроса типа {TRequest} {MessageType}",
            _topic,
            typeof(TRequest).Name,
            messageType
        );
        return newSubscription;
    }

    public INatsSubscription AddResponder<TRequest, TReply>(
        Func<
            BaseMessage<TRequest>,
            NatsMessageContext,
            IServiceProvider,
            CancellationToken,
            Task<BaseResponseSlim<TReply>>
        > handler,
        bool? scoped = null
)
        where TRequest : class
        where TReply : class
    {
        ArgumentNullHelper.ThrowIfNull(handler);
        var messageType = MessageTypeHelper.GetMessageType<TRequest>();
        // Passes the handler in the complete slot, so the returned BaseResponseSlim supplies the
        // reply's message type, content, gzip flag, saga and error.
        var newSubscription = AddResponderImpl<TRequest, TReply>(messageType, null, handler, scoped: scoped);
        _logger.LogInformation(
            "[{Topic}] Добавлен обработчик запроса типа {TRequest} {MessageType}",
            _topic,
            typeof(TRequest).Name,
            messageType
        );
        return newSubscription;
    }

    /// <summary>
    /// Добавляет слушателя для определённого типа сообщения в подписку на NATS.
    /// </summary>
    /// <typeparam name="TRequest">Тип сообщения, которое будет слушать данный обработчик.</typeparam>
    /// <param name="handler">Функция-обработчик, которая будет вызываться при получении сообщения типа <typeparamref name="TRequest"/>.</param>
    /// <returns>Текущий экземпляр объекта для цепочки вызовов.</returns>
    public INatsSubscription AddListener<TRequest>(
        Func<
            BaseMessage<TRequest>,
            NatsMessageContext,
            IServiceProvider,
            CancellationToken,
            Task
        > handler,
        bool? scoped = null
)
        where TRequest : class
    {
        // There is no null check here; AddListenerImpl makes it after validating the message type.
        var messageType = MessageTypeHelper.GetMessageType<TRequest>();
        var newSubscription = AddListenerImpl(messageType, handler, scoped: scoped);
        _logger.LogInformation(
            "[{Topic}] Добавлен обработчик сообщения типа {TRequest} {MessageType}",
            _topic,
            typeof(TRequest).Name,
            messageType
        );
        return newSubscription;
    }

    /// <summary>
    /// Expects exactly one of handler and completeHandler to be non-null. completeHandler is
    /// checked first, and handler is dereferenced only when completeHandler is null.
    /// </summary>
    private NatsSubjectSubscription AddResponderImpl<TRequest, TReply>(
        int messageType,
        Func<
            BaseMessage<TRequest>,
            NatsMessageContext,
            IServiceProvider,
            CancellationToken,
            Task<TReply>
        >? handler,
        Func<
            BaseMessage<TRequest>,
            NatsMessageContext,
            IServiceProvider,
            CancellationToken,
            Task<BaseResponseSlim<TReply>>
        >? completeHandler,
        JsonTypeInfo<TRequest>? requestJsonTypeInfo = null,
        JsonTypeInfo<TReply>? replyJsonTypeInfo = null,
        bool? scoped = null
)
        where TRequest : class
        where TReply : class
    {
        // Validates before registering, so an invalid type never reaches _handlers.
        BaseMessageValidations.ValidateMessageType(messageType);
        RegisterHandler(
            messageType,
            async (message, context, sp, ct) =>
            {
                TReply? replyContent = null;
                var replyGzip = false;
                BaseError? replyError = null;
                IServiceScope? scope = null;
                // These two are left unassigned. Every path through the try/catch sets them before
                // ReplyAsync, which the compiler's definite-assignment check enforces.
                int replyMessageType;
                SagaModel replySaga;

                try
                {
                    // A null scoped counts as true, so by default each message gets its own DI
                    // scope.
                    if (scoped ?? true)
                    {
                        scope = sp.CreateScope();
                        // Reassigns the lambda parameter so the handler receives scoped services.
                        // The scope is disposed in finally, before the reply is serialized and
                        // sent.
                        sp = scope.ServiceProvider;
                    }

                    // If this throws, control jumps to the outer catch, which replies with the
                    // error message type and saga constants.
                    var baseMessage = message.Data.Deserialize(_serializerFactory, requestJsonTypeInfo);
                    // The reply defaults to the request's type; a complete handler may override
                    // it.
                    replyMessageType = baseMessage.MessageType;

                    if (completeHandler is not null)
                    {
                        try
                        {
                            var response = await completeHandler(baseMessage, context, sp, ct).ConfigureAwait(false);
                            replyMessageType = response.MessageType;
                            replyContent = response.Content;
                            replyGzip = response.Gzip;
                            replySaga = response.Saga;
                            replyError = response.Error;
                        }
                        catch (ObjectDisposedException ex)
                        {
                            _logger.LogWarning(ex,
                                "Сообщение {type} пришло при остановке сервиса и не обработано",
                                baseMessage.MessageType);
                            // On failure the saga is advanced from the request and the gzip flag
                            // is copied, so the error reply still fits the caller's chain.
                            replySaga = baseMessage.Saga.Next();
                            replyGzip = baseMessage.Info.Gzip;
                            replyError = new BaseError("Сервис останавливается, повторите запрос", "Technical");
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(
                                ExceptionEventIds.NatsHandlerError,
                                ex,
                                "Ошибка при обработке сообщения {type}",
                                baseMessage.MessageType);
                            replySaga = baseMessage.Saga.Next();
                            replyGzip = baseMessage.Info.Gzip;
                            replyError = new BaseError(ex.Message, "Technical");
                        }
                    }
                    else
                    {
                        try
                        {
                            // Only the plain handler's content comes from the call; the other
                            // reply fields are filled in after the catch blocks.
                            replyContent = await handler!(baseMessage, context, sp, ct).ConfigureAwait(false);
                        }
                        catch (ObjectDisposedException ex)
                        {
                            _logger.LogWarning(ex,
                                "Сообщение {type} пришло при остановке сервиса и не обработано",
                                baseMessage.MessageType);
                            replyError = new BaseError("Сервис останавливается, повторите запрос", "Technical");
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(
                                ExceptionEventIds.NatsHandlerError,
                                ex,
                                "Ошибка при обработке сообщения {type}",
                                baseMessage.MessageType);
                            replyError = new BaseError(ex.Message, "Technical");
                        }
                        // Set after the try/catch, so success and both failure paths share the
                        // same saga and gzip handling.
                        replySaga = baseMessage.Saga.Next();
                        replyGzip = baseMessage.Info.Gzip;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(
                        ExceptionEventIds.NatsHandlerDeserializationError,
                        ex,
                        "Ошибка при обработке сообщения"
                    );
                    // The request could not be decoded, so its type and saga are unknown and fixed
                    // constants are used instead.
                    replyMessageType = Consts.ErrorMessageType;
                    replySaga = Consts.ErrorSaga;
                    replyError = new BaseError(ex.Message, "Technical");
                }
                finally
                {
                    scope?.Dispose();
                }

                // Отправляем ответное сообщение
                await message.ReplyAsync(
                    _clock,
                    _serializerFactory,
                    replyMessageType,
                    replyContent,
                    replySaga,
                    replyJsonTypeInfo,
                    replyGzip,
                    replyError
                ).ConfigureAwait(false);
            }
        );
        return this;
    }

    private NatsSubjectSubscription AddListenerImpl<TRequest>(
        int messageType,
        Func<
            BaseMessage<TRequest>,
            NatsMessageContext,
            IServiceProvider,
            CancellationToken,
            Task
        > handler,
        JsonTypeInfo<TRequest>? requestJsonTypeInfo = null,
        bool? scoped = null
)
        where TRequest : class
    {
        BaseMessageValidations.ValidateMessageType(messageType);
        ArgumentNullHelper.ThrowIfNull(handler);
        // Регистрируем обработчик
        RegisterHandler(
            messageType,
            async (message, context, sp, ct) =>
            {
                // A deserialization failure here is not caught. It reaches the loop's per-message
                // catch, is logged, and no reply is sent.
                var baseMessage = message.Data.Deserialize(_serializerFactory, requestJsonTypeInfo);

                if (scoped ?? true)
                {
                    // Создаем новый scope для обработки сообщения
                    using var scope = sp.CreateScope();
                    // The using scope is disposed only after the handler's task completes.
                    await handler(baseMessage, context, scope.ServiceProvider, ct).ConfigureAwait(false);
                }
                else
                {
                    await handler(baseMessage, context, sp, ct).ConfigureAwait(false);
                }
            }
        );
        return this;
    }

    /// <summary>
    /// The outer while restarts the subscription after it fails. The inner try/catch keeps one bad
    /// message from ending the subscription. Messages are handled one at a time: the next is not
    /// read until the current handler finishes.
    /// </summary>
    protected override async Task DefaultMessageProcessorAsync()
    {
        var nc = _sp.GetRequiredService<INatsConnection>();
        // _cts is set by Start before this task is launched.
        while (!_cts!.IsCancellationRequested)
        {
            try
            {
                await foreach (var natsMsg in nc.SubscribeAsync<byte[]>(_topic, _queueGroup, opts: null,
                                   cancellationToken: _cts.Token).ConfigureAwait(false))
                {
                    if (_cts.IsCancellationRequested)
                        break;
                    try
                    {
                        // Raises if the message carries an error status; the per-message catch
                        // logs it.
                        natsMsg.EnsureSuccess();
                        ArgumentNullHelper.ThrowIfNull(natsMsg.Data, nameof(natsMsg.Data));
                        // Reads only the type from the raw bytes, so a handler can be chosen
                        // before the payload is decoded into its specific type.
                        var messageType = BaseMessageSerializer.GetMessageType(natsMsg.Data);
                        // The threshold is in bytes and the log shows KB by integer division: a
                        // 614400-byte message logs as 600.
                        if (natsMsg.Size > 500_000)
                        {
                            _logger.LogWarning("Получено большое сообщение [{MessageType}] Размер: {Size} кб.",
                                messageType, natsMsg.Size / 1024);
                        }

                        if (!_handlers.TryGetValue(messageType, out var messageHandler))
                        {
                            // Only requests, which have a reply subject, get an error reply.
                            // Messages without a handler and without ReplyTo are dropped silently.
                            if (!string.IsNullOrEmpty(natsMsg.ReplyTo))
                            {
                                // Deserializes as object only to recover the saga, so the error
                                // reply continues the caller's chain.
                                var errorSerializer =
                                    _serializerFactory.GetOrCreate(BaseMessageJsonContext.Default.Object);
                                var baseMessage = errorSerializer.Deserialize(natsMsg.Data);
                                await natsMsg.ReplyAsync<object>(
                                    _clock,
                                    _serializerFactory,
                                    messageType,
                                    null,
                                    baseMessage.Saga.Next(),
                                    BaseMessageJsonContext.Default.Object,
                                    error: new BaseError($"Нет обработчика для сообщения {messageType}", "")
                                ).ConfigureAwait(false);
                            }

                            continue;
                        }

                        // Passes the root provider; the registered wrapper creates a scope when
                        // needed. The context holds the subject the message actually arrived on.
                        await messageHandler(natsMsg, new NatsMessageContext(natsMsg.Subject), _sp, _cts.Token)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ExceptionEventIds.NatsCommonError, ex,
                            "Ошибка при обработке сообщения (NATS Subscribe)");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ExceptionEventIds.NatsCommonError, ex,
                    "Ошибка при обработке сообщения (NATS Subscribe)");
                // After cancellation, this Delay throws TaskCanceledException at once. That ends
                // the loop and is the exception Stop treats as an ordinary stop.
                await Task.Delay(TimeSpan.FromSeconds(30), _cts.Token).ConfigureAwait(false);
            }
        }
    }

    private void RegisterHandler(
        int messageType,
        Func<
            NatsMsg<byte[]>,
            NatsMessageContext,
            IServiceProvider,
            CancellationToken,
            Task
        > handler
)
    {
        // The ContainsKey check gives a specific duplicate error. TryAdd can still fail if another
        // thread adds the same type between the check and the add.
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
