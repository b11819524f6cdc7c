/*
 * Method-level request-example attribute that passes its request and example-provider types
 * unchanged to Swashbuckle's SwaggerRequestExampleAttribute; one method may carry several.
 */
using Swashbuckle.AspNetCore.Filters;

namespace Melnoren.Documents.Swagger.Attributes
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = true)]
    public class MelnorenSwaggerRequestExampleAttribute : SwaggerRequestExampleAttribute
    {
        public MelnorenSwaggerRequestExampleAttribute(Type requestType, Type examplesProviderType) : base(requestType, examplesProviderType)
        {
        }
    }
}
