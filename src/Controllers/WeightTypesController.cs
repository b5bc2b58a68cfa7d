/*
 * Returns the names in the "WeightTypes" configuration section as a JSON array at GET
 * /labels/weighttypes/. The configuration is read again on every call rather than cached in the
 * controller.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;

namespace blabels.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class WeightTypesController : ControllerBase
    {
        private IConfiguration _configuration;
        private readonly ILogger<WeightTypesController> _logger;
        public WeightTypesController(ILogger<WeightTypesController> logger,IConfiguration Configuration)
        {
            _logger = logger;
            _configuration = Configuration;
        }
       
        [HttpGet("/labels/weighttypes/", Name = "weighttypes")]
        [Produces("application/json")]
        public List<string> Get()
        {
	    _logger.LogInformation("WeightTypesController");
	   //список типов взвешиваний из appsettings.json
	    List<string> weightTypes=_configuration.GetSection("WeightTypes").Get<List<string>>();
	    // If the section is absent, Get returns null, which the framework sends as an empty 204
	    // response instead of an array.
	    return weightTypes;
        }
    }
}
