/*
 * Request parameters as text and the body as a JSON token.
 */
using Newtonsoft.Json.Linq;

namespace Melnoren.Logs.Models
{
    internal class AspNetCoreRequest
    {
        public string Param { get; set; }
        public JToken Payload { get; set; }
    }

}
