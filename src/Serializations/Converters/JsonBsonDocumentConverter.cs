/*
 * Converts MongoDB BsonDocument values to and from Newtonsoft JSON through their JSON text.
 */
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization.Serializers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Melnoren.Serializations.Converters
{
    internal class JsonBsonDocumentConverter : JsonConverter<BsonDocument>
    {
        public override bool CanRead => true;
        public override bool CanWrite => true;

        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, BsonDocument? value, JsonSerializer serializer)
        {
            // Relaxed extended JSON writes BSON-only types as objects, for example an ObjectId as
            // {"$oid": ...}.
            var settings = new JsonWriterSettings { OutputMode = JsonOutputMode.RelaxedExtendedJson };

            string json = value!.ToJson(settings);
            writer.WriteRawValue(json);
        }

        public override BsonDocument? ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, BsonDocument? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // The token is flattened to compact JSON and parsed again, so it has to be a JSON
            // object.
            var json = JToken.Load(reader).ToString(Formatting.None);
            return BsonDocument.Parse(json);
        }
    }
}
