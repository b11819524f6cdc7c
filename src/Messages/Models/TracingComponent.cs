/*
 * Wraps a payload under the category "tracing", which LogFormatProvider looks for when it parses a
 * log message.
 */
using Newtonsoft.Json;

namespace Melnoren.Messages.Models;

internal class TracingComponent
{
    public string Category { get; init; } = "tracing";
    public TracingComponent(object tracing)
    {
        Tracing = tracing;
    }

    public object Tracing { get; set; }
}
