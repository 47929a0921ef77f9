using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ELTENOR.Tests
{
    /// <summary>
    /// The pages behind AuthActionFilter, on the program listening on its port.
    /// </summary>
    public class PagesTests : IDisposable
    {
        /// <summary>
        /// Set by Start. xUnit builds a new PagesTests for each test and calls Dispose after it, so
        /// each test stops only its own host.
        /// </summary>
        private IHost _host;

        /// <summary>
        /// Settings from the caller are applied last, so they override the network, proxy and About
        /// defaults. The arguments go after StartWeb's own, so a second --Url given here replaces
        /// the default one.
        /// </summary>
        private void Start(Dictionary<string, string> settings = null, params string[] arguments)
        {
            var all = TestEnvironment.NetworkSettings();
            all["EnableReverseProxyAuthentication"] = "true";
            all["AboutPageContent"] = "About <b>this endpoint</b>";
            foreach (var setting in settings ?? new Dictionary<string, string>()) all[setting.Key] = setting.Value;
            // Passing true asks StartWeb for a real listener rather than the in-memory test
            // server, which the Browser clients need because they connect over TCP.
            _host = TestEnvironment.StartWeb(TestEnvironment.SeededDatabase(all), true, arguments);
        }

        /// <summary>
        /// Redirects are not followed, so a test can read the Location of a refused request. The
        /// cookie container keeps the session cookie, so later requests from the same client carry
        /// that session. The address matches the default Url that StartWeb passes.
        /// </summary>
        private static HttpClient Browser() => new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = new Uri("http://127.0.0.1:5099") };

        private static HttpResponseMessage Get(HttpClient client, string url, string header = null, string value = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (header != null) request.Headers.Add(header, value);
            // Blocks on the result, so each request finishes before the next assertion runs.
            return client.SendAsync(request).Result;
        }

        /// <summary>
        /// Asks the token path on the local endpoint's host for a token that names the given email;
        /// the email goes into the query without encoding.
        /// </summary>
        private static string AccessToken(string email) => new HttpClient().GetStringAsync(StandIn.Url(TestEnvironment.LocalEndpoint, "cdn-cgi/access/token?email=" + email)).Result;

        [Fact]
        public void FilterLetsInTrustedIdentitiesAndSessionsOnly()
        {
            Start();
            var remoteUser = Browser();
            // REMOTE_USER is the identity header that reverse proxy authentication reads. The last
            // assertion shows that proxy-user is stored as a user.
            var page = Get(remoteUser, "/About", "REMOTE_USER", "proxy-user");
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            // The configured About content comes back with its markup unescaped.
            Assert.Contains("About <b>this endpoint</b>", page.Content.ReadAsStringAsync().Result);
            // The session started for that user carries the second request alone
            Assert.Equal(HttpStatusCode.OK, Get(remoteUser, "/About").StatusCode);
            using (var database = TestEnvironment.Context())
            {
                // A session whose record is gone must sign in again
                database.Sessions.RemoveRange(database.Sessions);
                database.SaveChanges();
            }
            // With every session row removed, the cookie the client still holds matches nothing,
            // so the filter redirects to the login page instead of serving the page.
            Assert.Equal("/Authentication/Login", Get(remoteUser, "/About").Headers.Location?.ToString());

            var token = AccessToken("access-user@example.test");
            Assert.Equal(HttpStatusCode.OK, Get(Browser(), "/About", "Cf-Access-Jwt-Assertion", token).StatusCode);
            // Keeps everything up to and including the last dot and replaces only the part after
            // it, so the token keeps its header and payload but no longer verifies.
            var forged = token.Substring(0, token.LastIndexOf('.') + 1) + new string('A', 342);
            Assert.Equal("/Authentication/Login", Get(Browser(), "/About", "Cf-Access-Jwt-Assertion", forged).Headers.Location?.ToString());
            // A fresh client with neither header nor cookie is redirected as well.
            Assert.Equal("/Authentication/Login", Get(Browser(), "/About").Headers.Location?.ToString());

            using var context = TestEnvironment.Context();
            // Only the two identities that got through were stored, by proxy name and by email;
            // the altered token added no user.
            Assert.Equal(new[] { "access-user@example.test", "proxy-user" }, context.Users.Select(m => m.Username).OrderBy(m => m).ToArray());
        }

        [Fact]
        public void AddressNotOnTheAllowedListIsRefused()
        {
            // Listening on both stacks, the IPv4 client is seen as ::ffff:127.0.0.1
            Start(new Dictionary<string, string> { { "AllowedIPAddresses", "192.0.2.10" } }, "--Url=http://[::]:5099");
            // The client's address matches no entry in the list, so the filter answers 403 instead
            // of a redirect.
            Assert.Equal(HttpStatusCode.Forbidden, Get(Browser(), "/About", "REMOTE_USER", "proxy-user").StatusCode);
            using (var context = TestEnvironment.Context())
            {
                // The list is changed in the database while the host keeps running. The next
                // request passes, so the filter reads the list per request and matches the IPv4
                // entry against the mapped address.
                context.Settings.Single(m => m.Key == "AllowedIPAddresses").Value = "192.0.2.10,127.0.0.1";
                context.SaveChanges();
            }
            Assert.Equal(HttpStatusCode.OK, Get(Browser(), "/About", "REMOTE_USER", "proxy-user").StatusCode);

            // The filter for local callers alone, which no page uses yet
            var http = new DefaultHttpContext();
            http.Connection.RemoteIpAddress = IPAddress.Parse("::ffff:127.0.0.1");
            // A hand-built context with empty filters and arguments is enough here, because the
            // test only sets the connection's remote address.
            var local = new ActionExecutingContext(new ActionContext(http, new RouteData(), new ActionDescriptor()), new List<IFilterMetadata>(), new Dictionary<string, object>(), null);
            // The filter gets null for its constructor argument, so the loopback path must not use
            // it. A null Result means the action was not short-circuited.
            new ELTENOR.Filters.LocalConnectionOnlyActionFilter(null).OnActionExecuting(local);
            Assert.Null(local.Result);
        }

        [Fact]
        public void BrokerSubscriptionIsMadeChangedAndRemoved()
        {
            Start();
            StandIn.PublishProfile(TestEnvironment.BrokerEndpoint, "Broker");
            var browser = Browser();
            var page = Get(browser, "/Broker", "REMOTE_USER", "broker-user").Content.ReadAsStringAsync().Result;
            // The antiforgery token is scraped from the hidden input on the page. Later requests
            // must come from this same client, because the token pairs with the cookie it holds.
            var antiforgery = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

            Func<HttpMethod, string, object, HttpResponseMessage> send = (method, url, body) =>
            {
                var request = new HttpRequestMessage(method, url);
                // The JSON actions take the token in this header, while the table action below
                // takes it as a form field.
                request.Headers.Add("RequestVerificationToken", antiforgery);
                if (body != null) request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                return browser.SendAsync(request).Result;
            };
            // Posts a DataTables-style query for the first ten rows matching "broker" and parses
            // the JSON reply. Each call is a new request, so it sees the latest data.
            Func<JObject> listed = () => JObject.Parse(browser.PostAsync("/Broker/GetBrokerProfilesTable", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "draw", "1" }, { "start", "0" }, { "length", "10" }, { "search.value", "broker" }, { "__RequestVerificationToken", antiforgery }
            })).Result.Content.ReadAsStringAsync().Result);
            Func<JArray> table = () => (JArray)listed()["data"];

            // A wrong password makes no subscription, and the action returns this text as the
            // response body.
            Assert.Equal("Failed to subscribe to broker instance. Check the profile identifier and password, then try again.",
                send(HttpMethod.Post, "/Broker/Subscribe", new { ProfileIdentifier = TestEnvironment.BrokerEndpoint, Password = "wrong", Groups = "a" }).Content.ReadAsStringAsync().Result);
            Assert.Equal(HttpStatusCode.NoContent, send(HttpMethod.Post, "/Broker/Subscribe", new { ProfileIdentifier = TestEnvironment.BrokerEndpoint, Password = "broker-password", Groups = "orders,invoices" }).StatusCode);
            var subscription = table().Single();
            // Two separate requests, and both must count the single subscription in the total and
            // in the filtered count.
            Assert.Equal(new[] { 1, 1 }, new[] { (int)listed()["recordsTotal"], (int)listed()["recordsFiltered"] });
            // The broker's side stores the subscription under the local endpoint, with the comma
            // list split into separate entries.
            Assert.Equal(new JArray("orders", "invoices"), StandIn.State()["subscriptions"][TestEnvironment.BrokerEndpoint][TestEnvironment.LocalEndpoint]);

            // The space after the comma is trimmed: "orders, returns" is stored as orders,returns
            // and sent to the broker as two entries.
            Assert.Equal(HttpStatusCode.NoContent, send(HttpMethod.Post, "/Broker/UpdateGroups", new { ProfileId = (int)subscription["id"], Groups = "orders, returns" }).StatusCode);
            Assert.Equal("orders,returns", (string)table().Single()["groups"]);
            Assert.Equal(new JArray("orders", "returns"), StandIn.State()["subscriptions"][TestEnvironment.BrokerEndpoint][TestEnvironment.LocalEndpoint]);

            Assert.Equal(HttpStatusCode.NoContent, send(HttpMethod.Delete, "/Broker/Delete?profileId=" + subscription["id"], null).StatusCode);
            Assert.Empty(table());
            // After the delete, the broker holds no entry for the local endpoint.
            Assert.Null(StandIn.State()["subscriptions"][TestEnvironment.BrokerEndpoint][TestEnvironment.LocalEndpoint]);
        }

        public void Dispose()
        {
            // The null checks stop Dispose from throwing when Start never assigned a host.
            _host?.StopAsync().Wait();
            _host?.Dispose();
        }
    }
}
