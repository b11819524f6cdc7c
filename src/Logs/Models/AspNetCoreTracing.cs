/*
 * Tracing record pairing request metadata with the request's parameters and body.
 */
namespace Melnoren.Logs.Models
{
    internal class AspNetCoreTracing
    {
        public AspNetCoreMessage Message { get; set; }
        public AspNetCoreRequest Request { get; set; }
    }

}
