/*
 * Writes and reads DateTime as a plain string in DATETIME_DEFAULT_FORMAT, bypassing the
 * serializer's own date formatting settings.
 */
using System;
using Newtonsoft.Json;

namespace Melnoren.Serializations.Json.Converters;

internal class JsonDateTimeConverter : JsonConverter<DateTime>
{
    public override DateTime ReadJson(JsonReader reader, Type objectType, DateTime existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        var stringValue = serializer.Deserialize<string>(reader);
        // The null provider means the current culture; a null token becomes an empty string, which
        // ParseExact rejects with FormatException.
        return DateTime.ParseExact(stringValue ?? string.Empty, MelnorenConstants.DATETIME_DEFAULT_FORMAT, null);
    }

    public override void WriteJson(JsonWriter writer, DateTime value, JsonSerializer serializer)
    {
        writer.WriteValue(value.ToString(MelnorenConstants.DATETIME_DEFAULT_FORMAT));
    }

    public override bool CanRead => true;
    public override bool CanWrite => true;
}
