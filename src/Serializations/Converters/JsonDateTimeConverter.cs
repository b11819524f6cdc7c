/*
 * Reads and writes DateTime as a string in the library's fixed date-time format.
 */
using Newtonsoft.Json;

namespace Melnoren.Serializations.Converters
{
    internal class JsonDateTimeConverter : JsonConverter<DateTime>
    {
        public override bool CanRead => true;
        public override bool CanWrite => true;

        public override DateTime ReadJson(JsonReader reader, Type objectType, DateTime existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var value = serializer.Deserialize<string>(reader);

            // The null provider means current-culture formatting data is used. Null, or text not
            // in this exact format, throws FormatException.
            return DateTime.ParseExact(value ?? string.Empty, MelnorenConstants.DATETIME_DEFAULT_FORMAT, null);
        }

        public override void WriteJson(JsonWriter writer, DateTime value, JsonSerializer serializer)
        {
            // Written in the same format, so written values read back unchanged.
            writer.WriteValue(value.ToString(MelnorenConstants.DATETIME_DEFAULT_FORMAT));
        }
    }
}
