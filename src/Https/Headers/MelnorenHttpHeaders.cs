/*
 * A concrete, empty header collection, used where a message has no content headers. HttpHeaders
 * itself is abstract.
 */
using System.Net.Http.Headers;

namespace Melnoren.Https.Headers;

internal class MelnorenHttpHeaders: HttpHeaders
{
}
