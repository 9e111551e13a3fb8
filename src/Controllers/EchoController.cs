/*
 * Answers GET api/Echo (the route comes from the class name) with a fixed status string that is
 * also logged. No certificate or signing code is involved.
 */
using Microsoft.AspNetCore.Mvc;
using CertificateServer.Services;

namespace CertificateServer.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class EchoController : ControllerBase
    {
        private readonly ILogService _logService;

        public EchoController(ILogService logService)
        {
            _logService = logService;
        }

        [HttpGet]
        public ActionResult<string> Get()
        {
            var response = "CertificateServer je aktivan";
            _logService.Log($"Odgovor: {response}");
            return response;
        }
    }
}
