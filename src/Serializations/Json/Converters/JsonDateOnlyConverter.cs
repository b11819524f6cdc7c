/*
 * Writes and reads DateOnly as a string in the shared DATEONLY_DEFAULT_FORMAT, so both directions
 * depend on that one pattern.
 */
using System;
using Newtonsoft.Json;

namespace Melnoren.Serializations.Json.Converters;

internal class JsonDateOnlyConverter : JsonConverter<DateOnly>
{
    public override DateOnly ReadJson(JsonReader reader, Type objectType, DateOnly existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        var stringValue = serializer.Deserialize<string>(reader);
        // No format provider is passed, so parsing follows the current culture; a null or
        // mismatched string throws FormatException.
        return DateOnly.ParseExact(stringValue ?? string.Empty, MelnorenConstants.DATEONLY_DEFAULT_FORMAT);
    }

    public override void WriteJson(JsonWriter writer, DateOnly value, JsonSerializer serializer)
    {
        writer.WriteValue(value.ToString(MelnorenConstants.DATEONLY_DEFAULT_FORMAT));
    }

    public override bool CanRead => true;
    public override bool CanWrite => true;
}
