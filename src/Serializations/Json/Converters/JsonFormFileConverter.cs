/*
 * Writes an uploaded form file as a small JSON object of its metadata, never its content; reading
 * is not supported.
 */
using System;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace Melnoren.Serializations.Json.Converters;

internal class JsonFormFileConverter : JsonConverter<IFormFile>
{
    public override bool CanRead => false;
    public override bool CanWrite => true;

    public override IFormFile ReadJson(JsonReader reader, Type objectType, IFormFile existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }

    public override void WriteJson(JsonWriter writer, IFormFile? value, JsonSerializer serializer)
    {
        if (value == null)
        {
            // A null file writes nothing at all, not even a JSON null.
            return;
        }
        
        // JsonConvert.SerializeObject uses JsonConvert.DefaultSettings, so these property names
        // follow whatever global settings are installed, such as camel case after the
        // service-collection UseMelnorenJson.
        var json = JsonConvert.SerializeObject(new AspNetCoreFile
        {
            Name = value.Name,
            ContentDisposition = value.ContentDisposition,
            ContentType = value.ContentType,
            FileName = value.FileName,
            Length = value.Length
        });

        writer.WriteRawValue(json);
    }
    
    /// <summary>
    /// A plain snapshot of the five metadata values, whose strings default to empty.
    /// </summary>
    internal class AspNetCoreFile
    {
        public long Length { get; set; }
        public string ContentType { get; set; } = string.Empty;
        public string ContentDisposition { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
    }
}
