/*
 * Answers a GET on the controller's route by rendering the Logs view, passing it no model.
 */
#nullable disable
using Microsoft.AspNetCore.Mvc;

namespace blabels.Controllers
{
    [Route("[controller]")]
    public class LogsController : Controller
    {
        public LogsController()
        {
        }

        [HttpGet]
        public IActionResult Logs()
        {
            return View("Logs");
        }
    }

}
