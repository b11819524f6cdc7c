/*
 * Reads byte arrays from JSON in three shapes: a base64 string, an object carrying base64 text
 * under "$value", or null. Writing is left to Newtonsoft's default handling because CanWrite is
 * false.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Melnoren.Serializations.Json.Converters;

internal class JsonByteArrayConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(byte[]);
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
        {
            return null;
        }

        var jToken = JToken.Load(reader);
        if (jToken == null) return null;
        
        switch (jToken?.Type)
        {
            case JTokenType.String:
            {
                var value = jToken?.Value<string>();
                // A missing string becomes empty, and an empty string decodes to an empty array;
                // "AQID" decodes to the bytes 1, 2, 3.
                return Convert.FromBase64String(value ?? string.Empty);
            }
            case JTokenType.Object:
            {
                var value = jToken?["$value"]?.Value<string>();
                // An object without a "$value" string yields null rather than an error.
                return value != null ? Convert.FromBase64String(value) : null;
            }

            case JTokenType.Null:
                {
                    return null;
                }
            default:
                throw new JsonSerializationException("Unknown byte array format");
        }
    }

    public override bool CanWrite => false;
    
    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }
}
