/*
 * Serves a settings page that shows a token and the current and default settings JSON, and accepts
 * a posted JSON body that replaces appsettings.json on disk. The constructor reads both files from
 * the application base directory each time the controller is created and stores them in static
 * fields shared by all instances, so the page shows the files as they were when the controller was
 * built. The POST action writes the body text unchanged and answers with a small result object.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace blabels.Controllers
{
    [Route("[controller]")]
    public class SettingsController : Controller
    {
        private IConfiguration _configuration;
        private readonly ILogger<SettingsController> _logger;
	static string _lic;
	static string config;
	static string config_default;
	
	public SettingsController(ILogger<SettingsController> logger,
                                  IConfiguration Configuration)
        {
            _logger = logger;
            _configuration = Configuration;
            _lic = Startup.token;
            // ReadAllText throws if either file is missing, so the controller cannot be built and
            // neither action runs.
            config=System.IO.File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "appsettings.json");
            config_default=System.IO.File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "appsettings_default.json");
        }
	
	public IActionResult Settings()
	{
	    _logger.LogInformation("Settings");
	    ViewData["token"]=_lic;
	    ViewData["config"]=config;
	    ViewData["config_default"]=config_default;

	    return View("Settings");
	}
	
	[HttpPost]
	public async Task<IActionResult>  Settings([FromBody]object data)
	{
	    // A missing or unreadable body is answered with 404 and {"result":"error"}, not 400.
	    if(data==null)
	    {
		var errresult=JObject.Parse(@"{""result"":""error""}");
		_logger.LogError("Settings "+errresult);
		return NotFound(errresult);
	    }
	    try
		{
		string json= Convert.ToString(data);
		
		// The whole file is overwritten with the body text, with no check of its content; any
		// write error goes to the catch below and returns the same 404 error object.
		await System.IO.File.WriteAllTextAsync(AppDomain.CurrentDomain.BaseDirectory + "appsettings.json",json);
		var result=JObject.Parse(@"{""result"":""success""}");
		return Ok(result);
		}
	    catch(Exception ex)
		{
		_logger.LogError("Settings "+ex.Message);
		var errresult=JObject.Parse(@"{""result"":""error""}");
		return NotFound(errresult);
		}
	}
	

    }

}
