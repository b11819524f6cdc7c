/*
 * Registers and enables Swagger generation and UI from the swagger configuration section.
 * AddMelnorenSwagger runs during service registration and UseMelnorenSwagger on the built app, and
 * both apply the same test: on when Enabled is true or the environment is not Production.
 * Generation maps DateOnly and TimeOnly to string schemas, turns on annotations and example
 * filters, optionally adds the Bearer security scheme, and adds a server URL from Prefix.
 */
using Melnoren.Documents.Swagger.Options;
using Melnoren.Documents.Swagger.Secures;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.Filters;
using Swashbuckle.AspNetCore.SwaggerGen;
using Swashbuckle.AspNetCore.SwaggerUI;
using System.Reflection;

namespace Melnoren.Documents.Swagger
{
    internal static class SwaggerExtensions
    {
        public static void AddMelnorenSwagger(
            this IServiceCollection services,
            WebHostBuilderContext context)
        {
            var swagger = context.Configuration.GetSwaggerOptions();
            // Since Enabled defaults to true, Production turns Swagger off only when the section
            // sets Enabled to false.
            if (swagger.Enabled || context.HostingEnvironment.IsProduction() is false)
            {
                services.AddSwaggerGen(options =>
                {
                    // Add date and time format support to swagger
                    options.MapType<DateOnly>(() => new OpenApiSchema
                    {
                        Type = "string",
                        Format = "date",
                        Example = OpenApiAnyFactory.CreateFromJson($"\"{DateOnly.FromDateTime(DateTime.Now):yyyy-MM-dd}\"")
                    });

                    // The example is built from the current clock when the schema is generated,
                    // formatted as HH:mm:ss; the DateOnly example above uses yyyy-MM-dd.
                    options.MapType<TimeOnly>(() => new OpenApiSchema
                    {
                        Type = "string",
                        Format = "time",
                        Example = OpenApiAnyFactory.CreateFromJson($"\"{TimeOnly.FromDateTime(DateTime.Now):HH:mm:ss}\"")
                    });

                    options.EnableAnnotations();

                    options.ExampleFilters();

                    if (swagger.Authorization)
                    {
                        // Registered under the scheme's Reference Id so the requirements the
                        // filter adds resolve to this definition.
                        options.AddSecurityDefinition(SecureEndpointAuthRequirementFilter.SCHEME.Reference.Id, SecureEndpointAuthRequirementFilter.SCHEME);
                        options.OperationFilter<SecureEndpointAuthRequirementFilter>();
                    }

                    var prefix = swagger.Prefix.Trim();

                    if (string.IsNullOrEmpty(prefix) is false)
                    {
                        // Whitespace is trimmed, then slashes and spaces at both ends, and the
                        // result is wrapped in single slashes, so a prefix of " /api/v1/ " gives
                        // the server URL /api/v1/.
                        options.AddServer(new OpenApiServer { Url = $"/{prefix.Trim(new[] { '/', ' ' })}/" });
                    }
                });

                // Example providers used by ExampleFilters above are looked up in the entry
                // assembly only.
                services.AddSwaggerExamplesFromAssemblies(Assembly.GetEntryAssembly());
            }
        }

        private static SwaggerOptions GetSwaggerOptions(this IConfiguration configuration)
            => new(configuration.GetSection("swagger"));

        public static void UseMelnorenSwagger(this WebApplication app)
        {
            // Must match the condition in AddMelnorenSwagger, otherwise the middleware runs
            // without the generator services.
            if (app.Configuration.GetSwaggerOptions().Enabled || app.Environment.IsProduction() is false)
            {
                app.UseSwagger();
                app.UseSwaggerUI();
            }
        }
    }
}
