/*
 * Gates each action behind an IP allow-list and a signed-in session. A request passing the
 * AllowedIPAddresses check can reuse a stored session token if its Session row is unexpired, not
 * logged out and tied to the same client IP; its expiry then slides forward. Otherwise a verified
 * Cloudflare Access JWT or, when EnableReverseProxyAuthentication is on, a REMOTE_USER header
 * signs the user in through SetupUser. SetupUser upserts the User and creates a Session whose
 * token is kept in the ASP.NET session. Anything else is redirected to the login page.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using ELTENOR.DAL.Client.Interface;
using ELTENOR.Database.Client.Entities;
using ELTENOR.Extensions;
using ELTENOR.Helpers;
using ELTENOR.Shared.Extensions;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace ELTENOR.Filters
{
    public class AuthActionFilter : IActionFilter
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly IConfiguration _config;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public AuthActionFilter(IUnitOfWork unitOfWork, IConfiguration config, IHttpContextAccessor httpContextAccessor)
        {
            _unitOfWork = unitOfWork;
            _config = config;
            _httpContextAccessor = httpContextAccessor;
        }

        public void OnActionExecuted(ActionExecutedContext filterContext)
        {
        }

        public void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // IP Check

            var allowedIpsString = _unitOfWork.SettingRepository.GetSetting("AllowedIPAddresses").Value;
            // An empty setting gives an empty list, which turns the IP check off; entries are
            // compared exactly as split, spaces included.
            var allowedIps = !string.IsNullOrEmpty(allowedIpsString) ? allowedIpsString.Split(",").ToList() : new List<string>();
            var remoteAddress = filterContext.HttpContext.Connection.RemoteIpAddress;
            // An IPv4 client of a dual-stack listener is matched in its IPv4 form
            var remoteIpAddress = (remoteAddress.IsIPv4MappedToIPv6 ? remoteAddress.MapToIPv4() : remoteAddress).ToString();
            if (allowedIps.Any() && !allowedIps.Contains(remoteIpAddress))
            {
                // The log shows the raw address, so a mapped client appears in its ::ffff: form.
                string ip = filterContext.HttpContext.Connection.RemoteIpAddress.ToString();
                Log.Information("Rejected connection from {0} - not on IP whitelist", ip);
                filterContext.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
                return;
            }

            bool authorised = false;

            // tokenString stays empty when no token is stored, and that emptiness later decides
            // whether a new Session is created.
            bool hasExistingSession = filterContext.HttpContext.Session.TryGetValue("sessiontoken", out var token);
            string tokenString = "";
            if (hasExistingSession)
            {
                tokenString = token.GetString();
                // The IP test below compares the unmapped remote address string, unlike the
                // allow-list check above.
                var session = _unitOfWork.SessionRepository.Read(tokenString);
                // A token whose session record is gone is signed in again below
                if (session != null && session.SessionExpires > DateTime.UtcNow && !session.LoggedOut && session.IPAddress == filterContext.HttpContext.Connection.RemoteIpAddress.ToString())
                {
                    var expirySetting = "SessionExpiryMins";
                    filterContext.RouteData.Values.TryGetValue("controller", out var controller);
                    filterContext.RouteData.Values.TryGetValue("action", out var action);
                    // The form editor gets its own configured idle timeout, chosen from the
                    // route's controller and action names.
                    if ((string) controller == "Form" && (string) action == "FormEdit")
                    {
                        expirySetting = "FormEditorSessionExpiryMins";
                    }
                    
                    // current session is valid so update the session expiry
                    var sessionExpiryMins = Convert.ToInt32(_unitOfWork.SettingRepository.GetSetting(expirySetting).Value);
                    // Sliding expiry: with 30 configured, each valid request moves SessionExpires
                    // to now plus 30 minutes, and Complete saves it before the action runs.
                    session.SessionExpires = DateTime.UtcNow.AddMinutes(sessionExpiryMins);
                    _unitOfWork.Complete();

                    // Leaving Result unset lets the action run.
                    return;
                }
            }

            var tok = filterContext.HttpContext.Request.GetCloudflareToken();
            
            if (!string.IsNullOrEmpty(tok))
            {
                // sub becomes the username and email the first name of the signed-in user.
                var valid = JwtHelper.VeriftCloudflareJwt(tok, _unitOfWork, out string email, out string sub);
                if (valid)
                {
                    // new session
                    if (string.IsNullOrEmpty(tokenString))
                    {
                        // A Session is created only when no token was found in the ASP.NET
                        // session.
                        tokenString = SetupUser(email, "CLOUDFLARE", filterContext.HttpContext.Connection.RemoteIpAddress.ToString(), null, sub);
                        filterContext.HttpContext.Session.SetString("sessiontoken", tokenString);
                    }

                    authorised = true;
                }
            }

            // Read on every request that gets this far, even one the JWT has already authorised.
            var enableReverseProxyAuth = Convert.ToBoolean(_unitOfWork.SettingRepository.GetSetting("EnableReverseProxyAuthentication").Value);
            if (!authorised && enableReverseProxyAuth)
            {
                // this can be sent by other providers too, not just reverse proxies, but we're doing this before
                // other validation methods
                filterContext.HttpContext.Request.Headers.TryGetValue("REMOTE_USER",
                    out var username);
                // Only the first REMOTE_USER value is used; an absent header gives null, and
                // whitespace-only values are ignored.
                var remoteUser = username.FirstOrDefault();

                if (!string.IsNullOrWhiteSpace(remoteUser))
                {
                    // new session
                    if (string.IsNullOrEmpty(tokenString))
                    {
                        // The header value serves as both username and first name, with no last
                        // name.
                        tokenString = SetupUser(remoteUser, "REVERSE_PROXY", filterContext.HttpContext.Connection.RemoteIpAddress.ToString());
                        filterContext.HttpContext.Session.SetString("sessiontoken", tokenString);
                    }

                    authorised = true;
                }
            }

            if (!authorised)
            {
                // Setting Result stops the pipeline, so the action never runs.
                filterContext.Result = new RedirectResult("/Authentication/Login");
            }
        }

        /// <summary>
        /// Upserts the User by username, falling back to firstName when no username is given, then
        /// opens a Session for that user and returns its token. The Session lasts a fixed 15
        /// minutes until a later valid request extends it by the configured setting.
        /// </summary>
        private string SetupUser(string firstName, string authProvider, string ipAddress, string lastName = null, string username = null)
        {
            if (string.IsNullOrEmpty(username))
            {
                username = firstName;
            }

            var user = _unitOfWork.UserRepository.Read(username);

            if (user == null)
            {
                user = new User
                {
                    Username = username,
                    FirstName = firstName,
                    LastName = lastName,
                };

                _unitOfWork.UserRepository.Create(user);
                _unitOfWork.Complete();
            }
            else
            {
                // An existing user's names are overwritten on each sign-in, so a caller passing no
                // lastName sets it to null.
                user.FirstName = firstName;
                user.LastName = lastName;
                _unitOfWork.Complete();
            }

            // The GUID is written as 32 lowercase hex characters with its hyphens removed.
            var tokenString = Guid.NewGuid().ToString().ToLower().Replace("-", "");
            var newSession = new Session
            {
                UserId = user.Id,
                SessionStarted = DateTime.UtcNow,
                SessionExpires = DateTime.UtcNow.AddMinutes(15),
                SessionToken = tokenString,
                AuthProvider = authProvider,
                IPAddress = ipAddress
            };

            _unitOfWork.SessionRepository.Create(newSession);
            _unitOfWork.Complete();

            return tokenString;
        }
    }
}
