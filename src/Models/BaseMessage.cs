/*
 * Defines the message envelope exchanged over NATS: an integer type, saga and info metadata, and a
 * class-typed content payload, each bound to a fixed JSON name; BaseResponse extends it with an
 * optional error.
 */
using System.Text.Json.Serialization;

namespace Elladex.Nats.Models;

public record BaseMessage<T> where T : class
{
    [JsonPropertyName("type")][JsonRequired] public int MessageType { get; init; }
    [JsonPropertyName("saga")][JsonRequired] public SagaModel Saga { get; init; }
    [JsonPropertyName("info")][JsonRequired] public InfoModel Info { get; init; }
    [JsonPropertyName("content")] public T Content { get; init; }

    public BaseMessage(int MessageType, SagaModel Saga, InfoModel Info, T Content)
    {
        this.MessageType = MessageType;
        this.Saga = Saga;
        this.Info = Info;
        this.Content = Content;
    }

    /// <summary>
    /// Lets callers unpack an envelope positionally, e.g. var (type, saga, info, content) =
    /// message;.
    /// </summary>
    public void Deconstruct(out int MessageType, out SagaModel Saga, out InfoModel Info, out T Content)
    {
        MessageType = this.MessageType;
        Saga = this.Saga;
        Info = this.Info;
        Content = this.Content;
    }
}

/// <summary>
/// Error defaults to null, so a response without an error can be built from the four envelope
/// values alone.
/// </summary>
public record BaseResponse<T>(int MessageType, SagaModel Saga, InfoModel Info, T Content, [property: JsonPropertyName("error")] BaseError Error = null) : BaseMessage<T>(MessageType, Saga, Info, Content) where T : class;
