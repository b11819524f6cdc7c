/*
 * Pairs a code with a message; both start null, because neither has an initializer.
 */
namespace Melnoren.Models;
public class MessageResponse
{
    public string Code { get; set; }

    public string Message { get; set; }
}
