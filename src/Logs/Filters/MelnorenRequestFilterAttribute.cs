/*
 * Runs before each action to prepare logging state in HttpContext.Items: the start time that the
 * exception and response filters subtract to get durations, a formatted request time, and a
 * tracing object built from the request and action arguments that
 * LogProviderExtensions.GetAspNetCoreTracing later reads. It then logs the request unless the
 * endpoint has NoLogAttribute.
 */
using Melnoren.Attributes;
using Melnoren.Logs.Constants;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Melnoren.Logs.Filters
{
    internal class MelnorenRequestFilterAttribute : IAsyncActionFilter
    {
        private readonly ILogger<MelnorenRequestFilterAttribute> _logger;

        public MelnorenRequestFilterAttribute(ILogger<MelnorenRequestFilterAttribute> logger)
        {
            _logger = logger;
        }
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            // Buffering, timing and tracing are set up before the action runs.
            context.HttpContext.Request.EnableBuffering();
            IHeaderDictionary headers = context.HttpContext.Request.Headers;
            context.HttpContext.Items["StartTime"] = DateTime.Now;
            context.HttpContext.Items["RequestTime"] = DateTime.Now.ToString(LogConstants.DATETIME_LOG_DEFAULT_FORMAT);
            context.HttpContext.Items["AspNetCoreTracing"] = context.HttpContext.Request.CreateAspNetCoreTracing(context.ActionArguments);

            var noLog = context.ActionDescriptor.EndpointMetadata.Any(em => em.GetType() == typeof(NoLogAttribute));
            if (!noLog)
            {
                await _logger.LogRequest(headers);
            }

            await next();

        }
    }
}
