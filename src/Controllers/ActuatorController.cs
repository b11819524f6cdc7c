/*
 * Answers GET on actuator/health and its liveness and readiness subpaths with 200 "pong", and
 * stays out of generated API descriptions.
 */
using Microsoft.AspNetCore.Mvc;

namespace Melnoren.Controllers
{
    [ApiController]
    [Route("actuator/health")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class ActuatorController : MelnorenController
    {
        [HttpGet]
        [HttpGet("liveness")]
        [HttpGet("readiness")]
        public IActionResult Ping()
        {
            return Ok("pong");
        }
    }
}
