/*
 * Hosting startup that the web host finds through the assembly attribute; it registers every
 * library service while the host builds its service collection.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

[assembly: HostingStartup(typeof(Melnoren.Hostings.MelnorenHostingStartup))]

namespace Melnoren.Hostings
{
    class MelnorenHostingStartup : IHostingStartup
    {
        public void Configure(IWebHostBuilder builder)
        {
            builder.ConfigureServices((context, services) =>
            {
                MelnorenUtils.ConfigureMelnoren(services, context.Configuration);
            });
        }
    }
}
