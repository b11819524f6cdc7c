/*
 * Writes and reads TimeOnly as a string in the shared TIMEONLY_DEFAULT_FORMAT, so both directions
 * depend on that one pattern.
 */
using System;
using Newtonsoft.Json;

namespace Melnoren.Serializations.Json.Converters;

internal class JsonTimeOnlyConverter : JsonConverter<TimeOnly>
{
    public override TimeOnly ReadJson(JsonReader reader, Type objectType, TimeOnly existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        var stringValue = serializer.Deserialize<string>(reader);
        // No format provider is passed, so parsing follows the current culture; a null or
        // mismatched string throws FormatException.
        return TimeOnly.ParseExact(stringValue ?? string.Empty, MelnorenConstants.TIMEONLY_DEFAULT_FORMAT);
    }

    public override void WriteJson(JsonWriter writer, TimeOnly value, JsonSerializer serializer)
    {
        writer.WriteValue(value.ToString(MelnorenConstants.TIMEONLY_DEFAULT_FORMAT));
    }

    public override bool CanRead => true;
    public override bool CanWrite => true;
}
