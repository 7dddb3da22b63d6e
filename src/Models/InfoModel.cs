/*
 * Creator and creation-time metadata, both required on deserialization; gzip is omitted from
 * output JSON while false.
 */
using System.Text.Json.Serialization;

namespace Elladex.Nats.Models;

public sealed record InfoModel(
    [property: JsonPropertyName("creator"), JsonRequired] string ClientId,
    [property: JsonPropertyName("created_at"), JsonRequired] DateTimeOffset CreationDateTime,
    [property: JsonPropertyName("gzip"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Gzip = false);
