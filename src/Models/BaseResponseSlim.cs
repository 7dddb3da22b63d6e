/*
 * Response envelope whose reference-type content may be null, alongside an optional error.
 */
namespace Elladex.Nats.Models;

public record BaseResponseSlim<T>(
    int MessageType,
    SagaModel Saga,
    T? Content,
    BaseError? Error = null,
    bool Gzip = false) where T : class;
