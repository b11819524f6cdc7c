/*
 * Reads and writes MongoDB ObjectId as its string form.
 */
using MongoDB.Bson;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Melnoren.Serializations.Converters
{
    internal class JsonObjectIdConverter : JsonConverter<ObjectId>
    {
        public override bool CanRead => true;
        public override bool CanWrite => true;

        public override void WriteJson(JsonWriter writer, ObjectId value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value.ToString());
        }

        public override ObjectId ReadJson(JsonReader reader, Type objectType, ObjectId existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // Text that does not parse, null included, gives ObjectId.Empty instead of an error,
            // so a bad id is not reported.
            return ObjectId.TryParse(JToken.Load(reader).ToObject<string>(), out var value) ? value : ObjectId.Empty;
        }
    }
}
