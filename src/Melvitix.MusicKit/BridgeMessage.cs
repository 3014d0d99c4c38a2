using System.Text.Json;
using System.Text.Json.Serialization;

namespace Melvitix.MusicKit;

/// <summary>
/// One message on the bridge wire, in either direction.
///
/// A single record with optional fields rather than a type hierarchy: the
/// message kinds differ only in which fields are present and what <see cref="Type"/>
/// says, and <see cref="Parse"/> must never throw.
/// </summary>
internal sealed record BridgeMessage
{
    /// <summary>The message kind; the only required field.</summary>
    [JsonPropertyName("type")]
    public string Type { get; init; } = null!;

    /// <summary>Correlation id of a request/response pair.</summary>
    [JsonPropertyName("id")]
    public string? Id { get; init; }

    /// <summary>Response outcome.</summary>
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    /// <summary>Successful response payload, or event arguments.</summary>
    [JsonPropertyName("value")]
    public JsonElement? Value { get; init; }

    /// <summary>Failed response reason.</summary>
    [JsonPropertyName("error")]
    public string? Error { get; init; }

    /// <summary>Method name or event name.</summary>
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    /// <summary>Notification arguments.</summary>
    [JsonPropertyName("data")]
    public JsonElement? Data { get; init; }

    /// <summary>Human-readable one-liner.</summary>
    [JsonPropertyName("message")]
    public string? Message { get; init; }

    /// <summary>
    /// Case-insensitive, so "Type" and "type" bind alike.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Parses one bridge message; never throws. Returns null for anything that is
    /// not a recognisable message — empty input, invalid JSON, or JSON without a
    /// <c>type</c>.
    /// </summary>
    public static BridgeMessage? Parse(string json)
    {
        // Deserialize throws on empty input, so blank input is turned away here.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // Malformed JSON, a top-level array or a mistyped field all throw JsonException and
            // are caught below. A JSON null literal yields null.
            BridgeMessage? result = JsonSerializer.Deserialize<BridgeMessage>(json, Options);
            // Type is declared non-nullable but stays null when `type` is absent, which this check
            // relies on.
            return result?.Type is null ? null : result;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
