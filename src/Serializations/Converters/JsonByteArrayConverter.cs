/*
 * Reads byte arrays from JSON holding either a base64 string or an object with a base64 "$value"
 * property.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Melnoren.Serializations.Converters
{
    internal class JsonByteArrayConverter : JsonConverter
    {
        /// <summary>
        /// With CanWrite false, Newtonsoft never calls WriteJson and writes byte arrays as base64
        /// strings itself.
        /// </summary>
        public override bool CanWrite { get { return false; } }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(byte[]);
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;

            var token = JToken.Load(reader);
            var type = token.Type;

            switch (type)
            {
                case JTokenType.Null:
                    return null;
                case JTokenType.String:
                    string? base64String = (string?)token;

                    // A string that is not valid base64 makes FromBase64String throw
                    // FormatException.
                    return Convert.FromBase64String(base64String ?? string.Empty);
                case JTokenType.Object:
                    string? base64Object = (string?)token["$value"];
                    // An object without "$value" reads as null; {"$value":"AQI="} gives the bytes
                    // 1 and 2. Numbers, arrays and other tokens throw.
                    return base64Object is null ? null : Convert.FromBase64String(base64Object);
                default:
                    throw new JsonSerializationException("Unknown byte array format");
            }
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
        }
    }
}
