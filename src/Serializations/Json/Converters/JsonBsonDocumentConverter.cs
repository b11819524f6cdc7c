/*
 * Bridges MongoDB BsonDocument values into Newtonsoft JSON: writing emits relaxed extended JSON
 * text, and reading buffers the whole JSON value and lets the Mongo parser rebuild a document from
 * it.
 */
using System;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Melnoren.Serializations.Json.Converters;

internal class JsonBsonDocumentConverter : JsonConverter<BsonDocument>
{
    public override void WriteJson(Newtonsoft.Json.JsonWriter writer, BsonDocument? value, JsonSerializer serializer)
    {
        var jsonWriterSettings = new JsonWriterSettings { OutputMode = JsonOutputMode.RelaxedExtendedJson };
        var rawJson = value.ToJson(jsonWriterSettings);
        // WriteRawValue inserts the text as-is, so the document appears as a nested JSON object
        // rather than as an escaped string.
        writer.WriteRawValue(rawJson);
    }

    public override BsonDocument? ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, BsonDocument? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        var token = JToken.Load(reader);
        var rawJson = token.ToString(Formatting.None);
        return BsonDocument.Parse(rawJson);
    }

    public override bool CanRead => true;
    public override bool CanWrite => true;
}
