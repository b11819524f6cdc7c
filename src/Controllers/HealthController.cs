/*
 * Answers GET health/ping with 200 "pong", and stays out of generated API descriptions.
 */
using Microsoft.AspNetCore.Mvc;

namespace Melnoren.Controllers
{
    [ApiController]
    [Route("health")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class HealthController : MelnorenController
    {
        [HttpGet("ping")]
        public IActionResult Ping()
        {
            return Ok("pong");
        }
    }
}
