/*
 * Reads and writes DateOnly as a string in the library's fixed date format.
 */
using Newtonsoft.Json;

namespace Melnoren.Serializations.Converters
{
    internal class JsonDateOnlyConverter : JsonConverter<DateOnly>
    {
        public override bool CanRead => true;
        public override bool CanWrite => true;

        public override DateOnly ReadJson(JsonReader reader, Type objectType, DateOnly existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var value = serializer.Deserialize<string>(reader);

            // A JSON null becomes an empty string, so null, or any text not in exactly this
            // format, throws FormatException.
            return DateOnly.ParseExact(value ?? string.Empty, MelnorenConstants.DATEONLY_DEFAULT_FORMAT);
        }

        public override void WriteJson(JsonWriter writer, DateOnly value, JsonSerializer serializer)
        {
            // Written in the same format, so written values read back unchanged.
            writer.WriteValue(value.ToString(MelnorenConstants.DATEONLY_DEFAULT_FORMAT));
        }
    }
}
