/*
 * Extension methods that turn raw NATS payload bytes into a BaseMessage and answer a request with
 * a typed BaseMessageSlim envelope, each using a serializer that the shared factory returns for
 * the given JsonTypeInfo.
 */
using System.Buffers;
using System.Text.Json.Serialization.Metadata;
using NATS.Client.Core;
using Elladex.Nats.Models;
using Elladex.Nats.Serialization;
using Elladex.Nats.Utils;
using Elladex.Nats.Validations;

namespace Elladex.Nats;

internal static class NatsMsgExtensions
{
    public static BaseMessage<T> Deserialize<T>(
        this byte[] bytes,
        BaseMessageSerializerFactory serializerFactory,
        JsonTypeInfo<T> jsonTypeInfo) where T : class
    {
        ArgumentNullHelper.ThrowIfNull(bytes);

        var serializer = serializerFactory.GetOrCreate(jsonTypeInfo);
        // Wrapping the array in a single-segment ReadOnlySequence lets the serializer read it by
        // ref without copying the bytes.
        var buffer = new ReadOnlySequence<byte>(bytes);

        return serializer.Deserialize(ref buffer);
    }

    public static ValueTask ReplyAsync<TReply>(
        this NatsMsg<byte[]> natsMsg,
        IClock clock,
        BaseMessageSerializerFactory serializerFactory,
        int messageType,
        TReply reply,
        SagaModel saga,
        JsonTypeInfo<TReply> jsonTypeInfo,
        bool gzip = false,
        BaseError? error = null) where TReply : class
    {
        BaseMessageValidations.ValidateMessageType(messageType);
        BaseMessageValidations.Validate(saga);

        // A reply can only go to the request's ReplyTo subject, so a null or empty one throws
        // before any serialization.
        if (string.IsNullOrEmpty(natsMsg.ReplyTo))
        {
            throw new InvalidOperationException("Отсутствует subject для отправки ответного сообщения");
        }

        var serializer = serializerFactory.GetOrCreate(jsonTypeInfo);
        // The timestamp comes from the injected clock.
        var baseMessage = new BaseMessageSlim<TReply>(messageType, saga, clock.Now, reply, gzip, error);

        return natsMsg.ReplyAsync(baseMessage, default, default, serializer);
    }
}
