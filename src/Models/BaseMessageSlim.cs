/*
 * Internal envelope holding message type, saga, timestamp, content, gzip flag and optional error.
 */
namespace Elladex.Nats.Models;

internal record BaseMessageSlim<T>(
    int MessageType,
    SagaModel Saga,
    DateTimeOffset Now,
    T Content,
    bool Gzip = false,
    BaseError? Error = null);
