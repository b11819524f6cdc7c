/*
 * Writes an XmlDocument as one JSON string holding its markup; reading is not supported.
 */
using System;
using System.Xml;
using Newtonsoft.Json;

namespace Melnoren.Serializations.Json.Converters;

internal class JsonXmlDocumentConverter : JsonConverter<XmlDocument>
{
    public override bool CanRead => false;
    public override bool CanWrite => true;

    public override XmlDocument ReadJson(JsonReader reader, Type objectType, XmlDocument existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }

    public override void WriteJson(JsonWriter writer, XmlDocument? value, JsonSerializer serializer)
    {
        if (value == null)
        {
            return;
        }
        
        // Serializing the string quotes and escapes it, so InnerXml <a/> becomes "<a/>" in the
        // output; a null document writes nothing.
        var json = JsonConvert.SerializeObject(value.InnerXml);

        writer.WriteRawValue(json);
    }
}
