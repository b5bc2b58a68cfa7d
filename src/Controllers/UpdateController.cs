/*
 * Keeps a list of client update posts keyed by token and saves it as JSON in cli.dat under the
 * application base directory. The list and its lock are static, so all instances share them. Each
 * constructor reloads the list from the file under the lock and falls back to an empty list when
 * the file is absent or holds null. Post swaps any entry with the same token for the new one,
 * rewrites the whole file and echoes the posted object back as indented JSON.
 */
using System;
using System.Linq;
using blabels.Model;
using Newtonsoft.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc;


namespace blabels.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class UpdateController : ControllerBase
    {
        /// <summary>
        /// Every access in this class takes clilock first, because each request gets its own
        /// controller while this list is shared by all of them.
        /// </summary>
        static public System.Collections.Generic.List<UpdatePost> clitokens=new System.Collections.Generic.List<UpdatePost>();
        static readonly System.Threading.Lock clilock=new System.Threading.Lock();
        string clidat=AppContext.BaseDirectory+"cli.dat";
        private IConfiguration _configuration;
        private readonly ILogger<UpdateController> _logger;
        public UpdateController(ILogger<UpdateController> logger,
                                IConfiguration Configuration)
        {
            _logger = logger;
            _configuration = Configuration;
            using var cliscope=clilock.EnterScope();
            if(System.IO.File.Exists(clidat))
	    {
		string jsondcli=System.IO.File.ReadAllText(clidat);
		clitokens=JsonConvert.DeserializeObject<System.Collections.Generic.List<UpdatePost>>(jsondcli);
		if(clitokens==null)
		   clitokens=new System.Collections.Generic.List<UpdatePost>();
	
	    }
        }

	[Produces("application/json")]
        [HttpPost("/update/", Name = "update")]
        public ActionResult Post(UpdatePost clitoken)
        {
	   try
	   {
	   _logger.LogInformation("Update");
	   using var cliscope=clilock.EnterScope();
	   var json ="{\"status\":\"OK\"}";
	   bool exist=false;
	   var deletecli=new UpdatePost();
	   // The loop only detects a match. First and Remove then drop one entry with that token, so
	   // posting token "a" twice leaves a single "a" entry holding the second post, at the end of
	   // the list.
	   foreach(UpdatePost updatePost in clitokens)
	   {
	     if(updatePost.token==clitoken.token)
		exist=true;
	   }
	   if(exist)
	   {
	    deletecli=clitokens.First(i=>i.token==clitoken.token);
	    clitokens.Remove(deletecli);
	   }
	   clitokens.Add(clitoken);
	   // The whole list is rewritten while the lock is still held, so the file stays in step with
	   // memory.
	   System.IO.File.WriteAllText(clidat,JsonConvert.SerializeObject(clitokens));
	   var txt=JsonConvert.SerializeObject(clitoken,Formatting.Indented);
	   return Content(txt,"application/json");
	   }
           catch(Exception ex)
	   {
	   _logger.LogError(ex.ToString());
	   // Errors still return status 200; only the body text shows the failure.
	   return Content(JsonConvert.DeserializeObject("{\"status\":\"error!\"}").ToString());
	   }
        }
    }
}
