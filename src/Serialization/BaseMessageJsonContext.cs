namespace Elladex.Nats.Serialization
{
    using global::Elladex.Nats.Models;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;

    [JsonSerializable(typeof(int))]
    [JsonSerializable(typeof(global::Elladex.Nats.Models.SagaModel))]
    [JsonSerializable(typeof(global::Elladex.Nats.Models.InfoModel))]
    [JsonSerializable(typeof(global::Elladex.Nats.Models.BaseError))]
    [JsonSerializable(typeof(global::System.Text.Json.JsonElement))]
    public partial class BaseMessageJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
