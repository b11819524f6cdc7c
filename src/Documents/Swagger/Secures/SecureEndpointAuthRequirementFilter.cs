/*
 * Swagger operation filter that marks endpoints carrying an AuthorizeAttribute and no
 * AllowAnonymousAttribute as requiring a JWT Bearer token; it also supplies the scheme that
 * SwaggerExtensions registers as the security definition.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Melnoren.Documents.Swagger.Secures
{
    internal class SecureEndpointAuthRequirementFilter : IOperationFilter
    {
        /// <summary>
        /// Expression-bodied, so each access builds a new scheme object; its Reference Id, Bearer,
        /// is the key the definition is registered under and what each requirement points to.
        /// </summary>
        public static OpenApiSecurityScheme SCHEME => new()
        {
            Scheme = "Bearer",
            BearerFormat = "JWT",
            Name = "Bearer",
            In = ParameterLocation.Header,
            Type = SecuritySchemeType.Http,
            Description = "JWT Authorization header using the Bearer scheme.",
            Reference = new OpenApiReference
            {
                Id = "Bearer",
                Type = ReferenceType.SecurityScheme
            }
        };

        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            // Endpoint metadata holds attributes from both the controller and the action, so an
            // AllowAnonymous on either one drops the requirement.
            var attributes = context.ApiDescription.ActionDescriptor.EndpointMetadata.OfType<AuthorizeAttribute>();

            var isAuthorized = attributes.Any();

            if (isAuthorized)
            {
                var allowAnonymous = context.ApiDescription.ActionDescriptor.EndpointMetadata
                    .OfType<AllowAnonymousAttribute>().Any();

                if (allowAnonymous)
                {
                    return;
                }

                operation.Security = new List<OpenApiSecurityRequirement>
                {
                    new()
                    {
                        // Bearer schemes have no scopes, hence the empty list.
                        [SCHEME] = new List<string>()
                    }
                };
            }
        }
    }
}
