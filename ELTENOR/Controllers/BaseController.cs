using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace ELTENOR.Controllers
{
    /// <summary>
    /// The base of the pages' controllers.
    /// </summary>
    public class BaseController : Controller
    {
        protected readonly IConfiguration Configuration;

        public BaseController(IConfiguration configuration)
        {
            Configuration = configuration;
        }
    }
}
