/*
 * Reads and writes TimeOnly as a string in the library's fixed time format.
 */
using Newtonsoft.Json;

namespace Melnoren.Serializations.Converters
{
    internal class JsonTimeOnlyConverter : JsonConverter<TimeOnly>
    {
        public override bool CanRead => true;
        public override bool CanWrite => true;

        public override TimeOnly ReadJson(JsonReader reader, Type objectType, TimeOnly existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var value = serializer.Deserialize<string>(reader);

            // A JSON null becomes an empty string, so null, or any text not in exactly this
            // format, throws FormatException.
            return TimeOnly.ParseExact(value ?? string.Empty, MelnorenConstants.TIMEONLY_DEFAULT_FORMAT);
        }

        public override void WriteJson(JsonWriter writer, TimeOnly value, JsonSerializer serializer)
        {
            // Written in the same format, so written values read back unchanged.
            writer.WriteValue(value.ToString(MelnorenConstants.TIMEONLY_DEFAULT_FORMAT));
        }
    }
}
