/*
 * Finds every concrete class and interface in the entry assembly based on IBaseService<> and
 * registers the classes as singletons. Each matching interface a class implements, and the
 * IBaseService-based interfaces those extend, is registered to resolve the same class instance. If
 * there is no entry assembly, nothing is registered.
 */
using System.Reflection;
using Melnoren.Services.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Melnoren.Services;

internal static class ServiceExtensions
{
    public static void AddMelnorenServices(this IServiceCollection services)
    {
        var assembly = Assembly.GetEntryAssembly();

        if (assembly is null)
            return;

        var implementations
            = assembly.DefinedTypes
                .Where(x =>
                    x.IsBasedOn(typeof(IBaseService<>)) &&
                    x.IsClass &&
                    !x.IsAbstract);

        var abstractions =
            assembly.DefinedTypes
                .Where(x => x.IsBasedOn(typeof(IBaseService<>)) && x.IsInterface);

        foreach (var implementation in implementations)
        {
            // abstractions is a deferred query, so the assembly's types are scanned again for each
            // implementation.
            var exact = abstractions.Where(x => implementation.IsBasedOn(x));
            RegisterServices(services, implementation, exact);
        }
    }

    private static void RegisterServices(IServiceCollection services, TypeInfo implementation,
        IEnumerable<TypeInfo> abstractions)
    {
        // The class itself is the one singleton, so every interface it is reached through gives
        // the same instance.
        services.AddSingleton(implementation, provider => ActivatorUtilities.CreateInstance(provider, implementation));

        foreach (var @abstract in abstractions)
        {
            services.AddSingleton(@abstract, provider => provider.GetRequiredService(implementation));

            // Interfaces inherited by the matched interface are forwarded too, so a service can be
            // requested through a base service interface. When two classes share an interface, the
            // container returns the last registration for a single resolve.
            foreach (var secondary in
                     @abstract.ImplementedInterfaces.Where(x => x.IsBasedOn(typeof(IBaseService<>)) && x.IsInterface))
            {
                services.AddSingleton(secondary, provider => provider.GetRequiredService(implementation));
            }
        }
    }
}
