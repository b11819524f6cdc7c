/*
 * Logs what each action result is about to send, just before the result executes, unless the
 * endpoint has NoLogAttribute. The duration runs from the request filter's stored start time to
 * this point, so it excludes writing the response body. The logged body depends on the result
 * type: an object result's value, a file result's metadata, a content result's text, or an empty
 * object for anything else. When an exception filter handles an exception by setting a result,
 * ASP.NET Core skips result filters, which is why the exception filter logs its own response.
 */
using Melnoren.Attributes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Threading.Tasks;

namespace Melnoren.Logs.Filters
{
    public class MelnorenResponseFilterAttribute : IAsyncResultFilter
    {
        private readonly ILogger<MelnorenResponseFilterAttribute> _logger;

        public MelnorenResponseFilterAttribute(ILogger<MelnorenResponseFilterAttribute> logger)
        {
            _logger = logger;
        }
        public async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
        {
            // The start time stored by the request filter gives the duration.
            var start = context.HttpContext.Items["StartTime"].GetDateTime();
            var headers = context.HttpContext.Request.Headers;
            // Read from the response before the result has run, not from the result itself.
            var status = context.HttpContext.Response.StatusCode;

            var noLog = context.ActionDescriptor.EndpointMetadata.Any(em => em.GetType() == typeof(NoLogAttribute));

            if (!noLog)
            {
                await LogResponse(headers, status, context.Result, (long)DateTime.Now.Subtract(start).TotalMilliseconds);
            }

            await next();
        }

        private async Task LogResponse(IHeaderDictionary headers, int status, IActionResult result, long duration)
        {

            if (result is ObjectResult objectResult)
            {
                await _logger.LogResponse(headers, status, objectResult.Value, duration);
                return;
            }

            if (result is FileResult fileResult)
            {
                await _logger.LogResponse(headers, status, new
                {
                    fileResult.ContentType,
                    fileResult.FileDownloadName,
                    fileResult.LastModified,
                    fileResult.EntityTag,
                    fileResult.EnableRangeProcessing
                }, duration);
                return;
            }

            if (result is ContentResult contentResult)
            {
                await _logger.LogResponse(headers, status, new
                {
                    contentResult.ContentType,
                    contentResult.StatusCode,
                    contentResult.Content
                }, duration);
                return;
            }

            await _logger.LogResponse(headers, status, new { }, duration);
        }
    }
}
