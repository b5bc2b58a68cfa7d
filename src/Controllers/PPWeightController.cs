/*
 * Answers a GET with the PPWeights configuration section as a JSON list of strings, logging each
 * request first.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;

namespace blabels.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class PPWeightController : ControllerBase
    {
        private IConfiguration _configuration;
        private readonly ILogger<PPWeightController> _logger;

        public PPWeightController(ILogger<PPWeightController> logger, IConfiguration Configuration)
        {
            _logger = logger;
            _configuration = Configuration;
        }
        [Produces("application/json")]
        [HttpGet("/labels/ppweights/",Name = "ppweights")]
        public List<String> Get()
        {
                _logger.LogInformation("PPWeights");
            // Binds the section's child values in order; a missing section gives null.
            List<String> list = _configuration.GetSection("PPWeights").Get<List<String>>();
            return list;
        }
    }
}
