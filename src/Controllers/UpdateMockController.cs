/*
 * Echoes a posted UpdatePostSubmit back to the caller as indented JSON at /updatemock/ and logs
 * the call. Unlike the update endpoint, it keeps no state and writes no file.
 */
using blabels.Model;
using Newtonsoft.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc;


namespace blabels.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class UpdateMockController : ControllerBase
    {
        private IConfiguration _configuration;
        private readonly ILogger<UpdateMockController> _logger;

        public UpdateMockController(ILogger<UpdateMockController> logger,
                                    IConfiguration Configuration)
        {
            _logger = logger;
            _configuration = Configuration;
        }

        [HttpPost("/updatemock/", Name = "updatemock")]
	[Produces("application/json")]
        public ActionResult Post(UpdatePostSubmit token)
        {
	    _logger.LogInformation("UpdateMock");
	    // Formatting.Indented only changes layout; the field values are returned exactly as they
	    // were bound.
	    var txt=JsonConvert.SerializeObject(token,Formatting.Indented);
	    return Content(txt,"application/json");
        }
    }
}
