/*
 * Wraps a tracing object with a category, "tracing" by default, settable only at initialization.
 */
namespace Melnoren.Logs.Models
{
    internal class TracingComponent
    {
        public string Category { get; init; } = "tracing";
        public TracingComponent(object tracing)
        {
            Tracing = tracing;
        }
        public object Tracing { get; set; }
    }
}
