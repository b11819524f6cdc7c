/*
 * Request metadata for tracing; every property defaults to an empty string, so unset fields
 * serialize as "" instead of null.
 */
namespace Melnoren.Logs.Models
{
    internal class AspNetCoreMessage
    {
        public string Method { get; set; } = string.Empty;
        public string Ip { get; set; } = string.Empty;
        public string Correlation { get; set; } = string.Empty;
        public string Protocol { get; set; } = string.Empty;
        public string RequestTime { get; set; } = string.Empty;
        public string Uri { get; set; } = string.Empty;
    }
}
