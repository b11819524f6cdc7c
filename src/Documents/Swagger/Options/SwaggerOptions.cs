/*
 * Reads swagger settings from a configuration section, where a missing Authorization reads as
 * false, Enabled defaults to true, and Prefix defaults to an empty string, with null also mapped
 * to empty.
 */
using Microsoft.Extensions.Configuration;

namespace Melnoren.Documents.Swagger.Options
{
    internal class SwaggerOptions
    {
        public SwaggerOptions(IConfiguration section)
        {
            Authorization = section.GetValue<bool>(nameof(Authorization));
            Enabled = section.GetValue(nameof(Enabled), true);
            Prefix = section.GetValue(nameof(Prefix), string.Empty) ?? string.Empty;
        }
        public bool Enabled { get; set; }
        public bool Authorization { get; set; }
        public string Prefix { get; set; }
    }
}
