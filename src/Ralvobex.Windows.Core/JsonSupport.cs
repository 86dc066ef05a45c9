/*
 * Defines the API error body and four converters that keep optional nested objects from breaking
 * deserialization of their parent. Each converter returns null for a JSON null token. Otherwise it
 * buffers the whole value into a JsonDocument and deserializes that value's raw text with the same
 * options. A JsonException during that step becomes null. Writing hands the value straight to the
 * serializer.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralvobex.Windows.Core;

/// <summary>
/// The JSON property "error" maps to Code, while Message and Field follow the options' naming
/// policy.
/// </summary>
public sealed record ApiErrorBody(
    [property: JsonPropertyName("error")] string Code,
    string Message,
    string? Field);

public sealed class LenientTransportProfilesConverter : JsonConverter<DeviceTransportProfiles?>
{
    public override DeviceTransportProfiles? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        // ParseValue consumes the entire value, leaving the reader where a converter must. Invalid
        // JSON throws here, outside the try, so it is not swallowed.
        using var document = JsonDocument.ParseValue(ref reader);
        try
        {
            // Deserializing from raw text with the same options keeps naming and converter
            // settings.
            return JsonSerializer.Deserialize<DeviceTransportProfiles>(document.RootElement.GetRawText(), options);
        }
        catch (JsonException)
        {
            // Valid JSON of the wrong shape, such as a string where an object is expected, yields
            // null.
            return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, DeviceTransportProfiles? value, JsonSerializerOptions options)
    {
        // No fallback on write: the value is serialized normally.
        JsonSerializer.Serialize(writer, value, options);
    }
}

public sealed class LenientMieruProfileConverter : JsonConverter<DeviceMieruProfile?>
{
    public override DeviceMieruProfile? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        using var document = JsonDocument.ParseValue(ref reader);
        try
        {
            // Same buffer-then-deserialize pattern as the transport converter.
            return JsonSerializer.Deserialize<DeviceMieruProfile>(document.RootElement.GetRawText(), options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, DeviceMieruProfile? value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, value, options);
    }
}

public sealed class LenientRealityProfileConverter : JsonConverter<DeviceRealityProfile?>
{
    public override DeviceRealityProfile? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        using var document = JsonDocument.ParseValue(ref reader);
        try
        {
            return JsonSerializer.Deserialize<DeviceRealityProfile>(document.RootElement.GetRawText(), options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, DeviceRealityProfile? value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, value, options);
    }
}

public sealed class LenientServerNodesConverter : JsonConverter<DeviceServerNodes?>
{
    public override DeviceServerNodes? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        using var document = JsonDocument.ParseValue(ref reader);
        try
        {
            // Mismatched server node data becomes null rather than failing the parent object.
            return JsonSerializer.Deserialize<DeviceServerNodes>(document.RootElement.GetRawText(), options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, DeviceServerNodes? value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, value, options);
    }
}
