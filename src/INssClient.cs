using System.Text.Json.Serialization.Metadata;
using NATS.Client.ObjectStore.Models;
using Elladex.Nats.Models;

namespace Elladex.Nats;

/// <summary>
/// Interface for interacting with the NATS messaging system, providing methods for publishing,
/// subscribing, and storing data using NATS (Core, JetStream, KeyValue, and ObjectStore), while ensuring compatibility with saga-based workflows.
/// </summary>
public interface INssClient {
    /// <summary>
    /// Publishes a message to the NATS subject asynchronously.
    /// </summary>
    /// <typeparam name="TRequest">Type of the message to be published.</typeparam>
    /// <param name="subject">NATS subject to publish the message to.</param>
    /// <param name="request">Message to be published.</param>
    /// <param name="saga">Saga model associated with the message.</param>
    /// <param name="ct">Cancellation token for the operation.</param>
    /// <param name="gzip">Flag indicating if the message should be GZipped.</param>
    /// <returns>Task completing once the message has been published.</returns>
    /// <exception cref="ObjectDisposedException">Thrown if the object has already been disposed.</exception>
    Task PublishAsync<TRequest>(string subject, TRequest request, SagaModel saga, CancellationToken ct = default,
        bool gzip = false) where TRequest : class;

    /// <summary>
    /// Publishes a message to the specified NATS subject asynchronously.
    /// </summary>
    /// <typeparam name="TRequest">Type of the message to be published.</typeparam>
    /// <param name="subject">NATS subject to publish the message to.</param>
    /// <param name="request">Message to be published.</param>
    /// <param name="ct">Cancellation token for the operation.</param>
    /// <param name="gzip">Flag indicating if the message should be GZipped.</param>
    /// <returns>Task completing once the message has been published.</returns>
    /// <exception cref="ObjectDisposedException">Thrown if the object has already been disposed.</exception>
    Task PublishAsync<TRequest>(string subject, TRequest request, CancellationToken ct = default, bool gzip = false)
        where TRequest : class;

    /// <summary>
    /// Publishes an already serialized payload to a JetStream-enabled NATS subject asynchronously.
    /// </summary>
    /// <param name="subject">NATS JetStream-enabled subject to publish the message to.</param>
    /// <param name="messageType">Numeric type of the message.</param>
    /// <param name="saga">Saga model instance.</param>
    /// <param name="payload">Serialized payload to be published.</param>
    /// <param name="gzip">Flag indicating if the message should be GZipped.</param>
    /// <param name="ct">Cancellation token for the operation.</param>
    /// <returns>Task completing once the message has been published.</returns>
    Task PublishJetStreamRawAsync(string subject, int messageType, SagaModel saga, string payload, bool gzip = false,
        CancellationToken ct = default);

    /// <summary>
    /// Publishes a message to a JetStream-enabled NATS subject asynchronously.
    /// </summary>
    /// <typeparam name="TRequest">Type of the message to be published.</typeparam>
    /// <param name="subject">NATS JetStream-enabled subject to publish the message to.</param>
    /// <param name="request">Message to be published.</param>
    /// <param name="saga">Saga model instance.</param>
    /// <param name="ct">Cancellation token for the operation.</param>
    /// <param name="gzip">Flag indicating if the message should be GZipped.</param>
    /// <returns>Task completing once the message has been published.</returns>
    /// <exception cref="ObjectDisposedException">Thrown if the object has already been disposed.</exception>
    Task PublishJetStreamAsync<TRequest>(string subject, TRequest request, SagaModel saga, CancellationToken ct = default, bool gzip = false)
        where TRequest : class;

    /// <summary>
    /// Publishes a message to a JetStream-enabled NATS subject asynchronously.
    /// </summary>
    /// <typeparam name="TRequest">Type of the message to be published.</typeparam>
    /// <param name="subject">NATS JetStream-enabled subject to publish the message to.</param>
    /// <param name="request">Message to be published.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <param name="gzip">Flag indicating if the message should be GZipped.</param>
    /// <returns>Task completing once the message has been published.</returns>
    /// <exception cref="ObjectDisposedException">Thrown if the object has already been disposed.</exception>
    Task PublishJetStreamAsync<TRequest>(string subject, TRequest request, CancellationToken ct = default, bool gzip = false)
        where TRequest : class;

    /// <summary>
    /// Publishes a key-value pair to a NATS key-value (KeyValue) bucket asynchronously.
    /// </summary>
    /// <typeparam name="TRequest">Type of the value to be published.</typeparam>
    /// <param name="bucket">NATS bucket name.</param>
    /// <param name="key">Key to associate with the value.</param>
    /// <param name="value">Value to be published.</param>
    /// <param name="ct">Cancellation token for the operation.</param>
    /// <returns>Task completing once the value has been published.</returns>
    /// <exception cref="ObjectDisposedException">Thrown if the object has already been disposed.</exception>
    Task PublishKeyValueAsync<TRequest>(string bucket, string key, TRequest value, CancellationToken ct) where TRequest : class;

    /// <summary>
    /// Retrieves a value from a NATS key-value (KeyValue) bucket asynchronously.
    /// </summary>
    /// <typeparam name="TEntry">Type of the value to retrieve.</typeparam>
    /// <param name="bucket">NATS bucket name.</param>
    /// <param name="key">Key associated with the value to retrieve.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The retrieved value if found, null otherwise.</returns>
    /// <exception cref="ObjectDisposedException">Thrown if the object has already been disposed.</exception>
    ValueTask<TEntry> GetValueAsync<TEntry>(string bucket, string key, CancellationToken ct = default);

    /// <summary>
    /// Retrieves multiple values from a NATS key-value (KeyValue) bucket asynchronously.
    /// </summary>
    /// <typeparam name="TEntry">Type of the value to retrieve.</typeparam>
    /// <param name="bucket">NATS bucket name.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The retrieved values if found, null otherwise.</returns>
    /// <exception cref="ObjectDisposedException">Thrown if the object has already been disposed.</exception>
    IAsyncEnumerable<TEntry> GetValuesAsync<TEntry>(string bucket, CancellationToken ct = default);

    /// <summary>
    /// Publishes key-value pairs to a NATS key-value (KeyValue) bucket asynchronously.
    /// </summary>
    /// <typeparam name="TRequest">Type of the values to be published.</typeparam>
    /// <param name="bucket">NATS bucket name.</param>
    /// <param name="values">Dictionary containing key-value pairs to be published.</param>
    /// <param name="ct">Cancellation token for the operation.</param>
    /// <returns>Task completing once the values have been published.</returns>
    /// <exception cref="ObjectDisposedException">Thrown if the object has already been disposed.</exception>
    Task PublishKeyValuesAsync<TRequest>(string bucket, Dictionary<string, TRequest> values, CancellationToken ct) where TRequest : class;

    /// <summary>
    /// Deletes a key-value pair from a NATS key-value (KeyValue) bucket asynchronously.
    /// </summary>
    /// <param name="bucket">NATS bucket name.</param>
    /// <param name="key">Key to delete.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Task completing once the operation is finished.</returns>
    /// <exception cref="ObjectDisposedException">Thrown if the object has already been disposed.</exception>
    Task DeleteKeyValueAsync(string bucket, string key, CancellationToken ct);

    /// <summary>
    /// Sends a request and waits for a response from the server asynchronously.
    /// </summary>
    /// <typeparam name="TRequest">Type of the request to be sent.</typeparam>
    /// <typeparam name="TReply">Type of the response to be received.</typeparam>
    /// <param name="subject">NATS subject to send the request to.</param>
    /// <param name="request">Request to be sent.</param>
    /// <param name="saga">Saga model instance.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <param name="gzip">Flag indicating if the message should be GZipped.</param>
    /// <param name="timeout">Timeout for the operation.</param>
    /// <returns>Task completing once the request has been sent and the response has been received.</returns>
    /// <exception cref="ObjectDisposedException">Thrown if the object has already been disposed.</exception>
    Task<BaseResponse<TReply>> RequestReplyAsync<TRequest, TReply>(string subject, TRequest request, SagaModel saga,
        CancellationToken ct, bool gzip = false, TimeSpan? timeout = null) where TReply : class where TRequest : class;

    /// <summary>
    /// Sends a request and waits for a response from the server asynchronously.
    /// </summary>
    /// <typeparam name="TRequest">Type of the request to be sent.</typeparam>
    /// <typeparam name="TReply">Type of the response to be received.</typeparam>
    /// <param name="subject">NATS subject to send the request to.</param>
    /// <param name="request">Request to be sent.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <param name="gzip">Flag indicating if the message should be GZipped.</param>
    /// <param name="timeout">Timeout for the operation.</param>
    /// <returns>Task completing once the request has been sent and the response has been received.</returns>
    /// <exception cref="ObjectDisposedException">Thrown if the object has already been disposed.</exception>
    Task<BaseResponse<TReply>> RequestReplyAsync<TRequest, TReply>(string subject, TRequest request, CancellationToken ct,
        bool gzip = false, TimeSpan? timeout = null) where TReply : class where TRequest : class;

    /// <summary>
    /// Uploads data into a NATS Object Store bucket asynchronously.
    /// </summary>
    /// <param name="bucket">Name of the Object Store bucket.</param>
    /// <param name="objectName">Name of the object being uploaded.</param>
    /// <param name="data">Data to upload. Must be a serializable type.</param>
    /// <param name="ct">Cancellation token for the operation.</param>
    /// <param name="metadata">Optional metadata for the object.</param>
    /// <param name="jsonTypeInfo">Optional JSON type information for serialization.</param>
    /// <returns>Task completing once the data has been uploaded.</returns>
    /// <exception cref="ObjectDisposedException">Thrown if the object has already been disposed.</exception>
    Task<ObjectMetadata> PutObjectAsync<T>(string bucket, string objectName, T data, CancellationToken ct,
        Dictionary<string, string>? metadata = null, JsonTypeInfo<T>? jsonTypeInfo = null) where T : class;

    /// <summary>
    /// Uploads data from a stream into a NATS Object Store bucket asynchronously.
    /// </summary>
    /// <param name="bucket">Name of the Object Store bucket.</param>
    /// <param name="objectName">Name of the object being uploaded.</param>
    /// <param name="stream">Stream containing the data to upload.</param>
    /// <param name="ct">Cancellation token for the operation.</param>
    /// <param name="metadata">Optional metadata for the object.</param>
    /// <returns>Task completing once the data has been uploaded.</returns>
    Task<ObjectMetadata> PutObjectFromStreamAsync(string bucket, string objectName, Stream stream,
        CancellationToken ct, Dictionary<string, string>? metadata = null, bool leaveOpen = false);

    /// <summary>
    /// Retrieves an object from a NATS Object Store bucket asynchronously.
    /// </summary>
    /// <typeparam name="T">Type of the data to retrieve. Must be a serializable type.</typeparam>
    /// <param name="bucket">NATS Object Store bucket.</param>
    /// <param name="objectName">Name of the object to retrieve.</param>
    /// <param name="jsonTypeInfo">Optional JSON type information for deserialization.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The retrieved object if found, null otherwise.</returns>
    ValueTask<T> GetObjectAsync<T>(string bucket, string objectName,
        CancellationToken ct, JsonTypeInfo<T>? jsonTypeInfo = null) where T : class;

    /// <summary>
    /// Retrieves an object from a NATS Object Store bucket into a stream asynchronously.
    /// </summary>
    /// <param name="bucket">NATS Object Store bucket.</param>
    /// <param name="objectName">Name of the object to retrieve.</param>
    /// <param name="outputStream">Stream to write the retrieved data to.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Object metadata if found, null otherwise.</returns>
    Task<ObjectMetadata?> GetObjectToStreamAsync(string bucket, string objectName, Stream outputStream,
        CancellationToken ct, bool leaveOpen = false);

    /// <summary>
    /// Retrieves metadata for a NATS Object Store object asynchronously.
    /// </summary>
    /// <param name="bucket">NATS Object Store bucket.</param>
    /// <param name="objectName">Name of the object to retrieve metadata for.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <param name="showDeleted">Flag to include deleted objects in the result.</param>
    /// <returns>Object metadata if found, null otherwise.</returns>
    Task<ObjectMetadata?> GetObjectInfoAsync(string bucket, string objectName, CancellationToken ct, bool showDeleted = false);

    /// <summary>
    /// Deletes an object from a NATS Object Store bucket asynchronously.
    /// </summary>
    /// <param name="bucket">NATS Object Store bucket.</param>
    /// <param name="objectName">Name of the object to delete.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Task completing once the operation is finished.</returns>
    /// <exception cref="ObjectDisposedException">Thrown if the object has already been disposed.</exception>
    Task DeleteObjectAsync(string bucket, string objectName, CancellationToken ct);
}
