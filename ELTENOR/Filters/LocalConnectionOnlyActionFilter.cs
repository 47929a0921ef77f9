using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using ELTENOR.DAL.Client.Interface;
using Serilog;
using System.Linq;

namespace ELTENOR.Filters
{
    public class LocalConnectionOnlyActionFilter : IActionFilter
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly IConfiguration _config;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public LocalConnectionOnlyActionFilter(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public void OnActionExecuted(ActionExecutedContext filterContext)
        {
        }

        public void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // IP Check
            string[] allowedIps = new[] { "127.0.0.1", "::1" };
            var remoteAddress = filterContext.HttpContext.Connection.RemoteIpAddress;
            // An IPv4 client of a dual-stack listener is matched in its IPv4 form
            var remoteIpAddress = (remoteAddress.IsIPv4MappedToIPv6 ? remoteAddress.MapToIPv4() : remoteAddress).ToString();
            if (allowedIps.Any() && !allowedIps.Contains(remoteIpAddress))
            {
                // The log shows the raw address, so a mapped client appears in its ::ffff: form.
                var ip = filterContext.HttpContext.Connection.RemoteIpAddress.ToString();
                Log.Information("Rejected connection from {0} - not on IP whitelist", ip);
                filterContext.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
                return;
            }
        }
    }
}
