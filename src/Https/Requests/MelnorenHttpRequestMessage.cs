/*
 * A request that carries the expected response type, which tracing uses to read the response body.
 * The generic form sets it to T.
 */
namespace Melnoren.Https.Requests;

internal abstract class MelnorenHttpRequestMessage(Type responseType) : HttpRequestMessage
{
   public Type ResponseType { get; } = responseType;
}

internal class MelnorenHttpRequestMessage<T>: MelnorenHttpRequestMessage
{
   public MelnorenHttpRequestMessage(): base(typeof(T))
   {
   }
}
