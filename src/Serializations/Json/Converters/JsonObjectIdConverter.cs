/*
 * Writes an ObjectId as its string form and reads it back from a string token.
 */
using System;
using MongoDB.Bson;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Melnoren.Serializations.Json.Converters;

internal class JsonObjectIdConverter : JsonConverter<ObjectId>
{
    public override void WriteJson(JsonWriter writer, ObjectId value, JsonSerializer serializer)
    {
        serializer.Serialize(writer, value.ToString());
    }

    public override ObjectId ReadJson(JsonReader reader, Type objectType, ObjectId existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        var token = JToken.Load(reader);
        var result = ObjectId.TryParse(token.ToObject<string>(), out var objectId);
        // Anything that does not parse, including null or a malformed hex string, becomes
        // ObjectId.Empty instead of throwing.
        return result ? objectId : ObjectId.Empty;
    }

    public override bool CanRead => true;
    public override bool CanWrite => true;
}
