/*
 * Checks each request before its action runs. It compares the X-API-USER header with the ApiKey
 * setting read through the injected unit of work and, on a mismatch, sets a 401 result, which
 * stops the action from running; OnActionExecuted does nothing.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using ELTENOR.DAL.Client.Interface;
using ELTENOR.Extensions;
using Serilog;

namespace ELTENOR.Filters
{
    /// <summary>
    /// API key authentication: the header X-API-USER must match the ApiKey setting, and an empty
    /// setting refuses every request.
    /// </summary>
    public class ApiAuthActionFilter : IActionFilter
    {
        private readonly IUnitOfWork _unitOfWork;

        public ApiAuthActionFilter(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public void OnActionExecuted(ActionExecutedContext filterContext)
        {
        }

        public void OnActionExecuting(ActionExecutingContext filterContext)
        {
            var apiKey = _unitOfWork.SettingRepository.GetSetting("ApiKey").Value;
            var requestKey = filterContext.HttpContext.Request.GetValueFromHeader("X-API-USER");
            // The string comparison is exact and case-sensitive. Example: with setting abc, a
            // header of ABC is refused, and a null header value never equals a non-empty key.
            if (string.IsNullOrEmpty(apiKey) || requestKey != apiKey)
            {
                // The log records the caller's remote address, not the key it sent.
                Log.Information("Rejected API request from {0} - invalid API key", filterContext.HttpContext.Connection.RemoteIpAddress);
                filterContext.Result = new StatusCodeResult(StatusCodes.Status401Unauthorized);
            }
        }
    }
}
