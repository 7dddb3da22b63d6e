/*
 * Error payload serialized under the JSON keys message, type and data, where Create first turns
 * any data object into a JsonElement.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elladex.Nats.Models;

public sealed record BaseError(
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("data")] object? Data = null)
{
    private static readonly JsonSerializerOptions DataSerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    public static BaseError Create(string message, string type, object? data = null)
    {
        // Data goes through snake_case naming, so a property ErrorCode becomes error_code; null
        // data stays null instead of becoming a JSON null element.
        var obj = data is not null ? JsonSerializer.SerializeToElement(data, DataSerializerOptions) : (JsonElement?)null;

        return new BaseError(message, type, obj);
    }
}
