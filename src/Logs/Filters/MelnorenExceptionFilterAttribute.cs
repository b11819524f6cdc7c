/*
 * Turns any exception thrown from an action into a 400 response whose body carries a code and
 * message, and marks it handled so it does not propagate. Unless the endpoint carries
 * NoLogAttribute, it logs the exception and that response itself, timing it from the start time
 * the request filter stored.
 */
using Melnoren.Attributes;
using Melnoren.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Melnoren.Logs.Filters
{
    public class MelnorenExceptionFilterAttribute : IAsyncExceptionFilter
    {
        private readonly ILogger<MelnorenExceptionFilterAttribute> _logger;

        public MelnorenExceptionFilterAttribute(ILogger<MelnorenExceptionFilterAttribute> logger)
        {
            _logger = logger;
        }
        public async Task OnExceptionAsync(ExceptionContext context)
        {
            var start = context.HttpContext.Items["StartTime"].GetDateTime();
            // Only the exact NoLogAttribute type matches; a subclass of it would not suppress
            // logging.
            var noLog = context.ActionDescriptor.EndpointMetadata.Any(em => em.GetType() == typeof(NoLogAttribute));
            var result = HandleException(context.Exception);
            context.Result = result;
            context.ExceptionHandled = true;
            if (!noLog)
            {
                await _logger.LogException(context.Exception);
                await _logger.LogResponse(context.HttpContext.Request.Headers, result.StatusCode, result.Value, (long)DateTime.Now.Subtract(start).TotalMilliseconds);
            }
        }

        public static ObjectResult HandleException(Exception ex)
        {
            // Both custom exception types keep their own code and message; a missing file maps to
            // code "404" and anything else to "500", each with a fixed message.
            var (code, message) = ex switch
            {
                CaughtableException caught => (caught.Code, caught.Message),
                UncaughtableException uncaught => (uncaught.Code, uncaught.Message),
                FileNotFoundException => ("404", "Không tìm thấy nội dung."),
                _ => ("500", "Có lỗi xảy ra, vui lòng thử lại sau."),
            };

            return new BadRequestObjectResult(new MessageResponse { Code = code, Message = message });
        }
    }
}
