/*
 * Base for controllers, with claim and header lookups that return empty strings instead of null
 * when nothing matches.
 */
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;

namespace Melnoren.Controllers
{
    public abstract class MelnorenController : ControllerBase
    {
        /// <summary>
        /// Virtual so a derived controller can take the user name from another claim; empty when
        /// the claim is absent.
        /// </summary>
        protected virtual string AUTH_USERNAME => GetPrinciple("preferred_username");

        protected string GetPrinciple(string name)
        {
            return User.FindFirstValue(name) ?? string.Empty;
        }

        protected IEnumerable<string> GetPrinciples(string name)
        {
            return User.FindAll(name).Select(x => x.Value);
        }

        protected string GetHeader(string name)
        {
            // Header names match case-insensitively; a missing header gives the default pair,
            // whose value prints as an empty string, and several values print joined by commas.
            return Request.Headers.FirstOrDefault(x => x.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value.ToString();
        }
    }
}
