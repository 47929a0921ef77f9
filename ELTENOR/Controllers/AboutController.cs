/*
 * Serves the About page behind AuthActionFilter, reading the page body from the AboutPageContent
 * setting and handing it to the view through ViewBag.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using ELTENOR.DAL.Client.Interface;
using ELTENOR.Filters;
using Serilog;

namespace ELTENOR.Controllers
{
    /// <summary>
    /// AuthActionFilter runs before every action here, and when it sets a result the action never
    /// runs.
    /// </summary>
    [ServiceFilter(typeof(AuthActionFilter))]
    public class AboutController : BaseController
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly IConfiguration _configuration;

        public AboutController(IUnitOfWork unitOfWork, IConfiguration configuration) : base(configuration)
        {
            _unitOfWork = unitOfWork;
            _configuration = configuration;
        }

        [HttpGet]
        public IActionResult Index()
        {
            Log.Debug("Rendering About Page");
            ViewBag.PageContent = _unitOfWork.SettingRepository.GetSetting("AboutPageContent").Value;
            return View();
        }
    }
}
