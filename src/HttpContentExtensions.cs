/*
 * Declares a public class that has no members.
 */
using System.Net.Http.Headers;

namespace Melnoren;

public class HttpContentExtensions
{
}
