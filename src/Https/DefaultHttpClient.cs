/*
 * Base for HTTP clients bound to the "default" name and a given URL.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Melnoren.Https;

public abstract class DefaultHttpClient : MelnorenHttpClient
{
    protected DefaultHttpClient(IServiceProvider provider, string url)
        : base("default", url, provider)
    {
    }
}
