namespace Elladex.Nats.Serialization
{
    using Elladex.Nats.Models;
    using System.Text.Json;
    using System.Text.Json.Serialization;

    [JsonSerializable(typeof(int))]
    [JsonSerializable(typeof(SagaModel))]
    [JsonSerializable(typeof(InfoModel))]
    [JsonSerializable(typeof(BaseError))]
    [JsonSerializable(typeof(JsonElement))]
    public partial class BaseMessageJsonContext : JsonSerializerContext
    {
    }
}
