using System;
using System.Net.NetworkInformation;
using ELTENOR.DAL.Client.Interface;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace ELTENOR.Client.Services
{
    /// <summary>
    /// The older tunnel mode: the same tunnel, kept alive with an ICMP ping to the central server
    /// on each pass.
    /// </summary>
    public class CloudflareServiceLegacy : CloudflareService
    {
        public CloudflareServiceLegacy(IServiceScopeFactory scopeFactory, IConfiguration configuration) : base(scopeFactory, configuration)
        {
        }

        protected override void Pass()
        {
            base.Pass();

            using var scope = ScopeFactory.CreateScope();
            var host = new Uri(scope.ServiceProvider.GetRequiredService<IUnitOfWork>().EndpointRepository.GetCentralEndpoint()).Host;
            using var ping = new Ping();
            var reply = ping.Send(host, 5000);
            Log.Debug("Keep alive ping to > {0} < {1}", host, reply.Status);
        }
    }
}
