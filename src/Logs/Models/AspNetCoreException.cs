/*
 * Serializable copy of an exception's message and stack trace, with the inner exception chain
 * nested recursively through Exception, so each level keeps its own trace.
 */
using Newtonsoft.Json;

namespace Melnoren.Logs.Models
{
    internal class AspNetCoreException
    {
        public AspNetCoreException(Exception exception)
        {
            Message = exception.Message;
            StackTrace = exception.StackTrace;
            if (exception.InnerException != null)
            {
                Exception = new AspNetCoreException(exception.InnerException);
            }
        }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public AspNetCoreException Exception { get; set; }
    }

}
