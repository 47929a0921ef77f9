/*
 * Keeps one tunnel process alive between passes of the base interval service. A pass does nothing
 * while the tracked process still runs. Otherwise it reads the endpoint id, private network domain
 * and server port settings from a fresh scope and starts the tunnel again. The process handle in
 * _tunnel is the only state kept between passes, and StopAsync kills the process before the base
 * service stops.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using ELTENOR.DAL.Client.Interface;
using ELTENOR.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace ELTENOR.Client.Services
{
    /// <summary>
    /// Starts the tunnel program (CloudflaredPath) for this endpoint's host to 127.0.0.1 at
    /// RunningServerPort, and starts it again whenever it has exited.
    /// </summary>
    public class CloudflareService : IntervalBackgroundService
    {
        private readonly string _cloudflaredPath;
        private Process _tunnel;

        public CloudflareService(IServiceScopeFactory scopeFactory, IConfiguration configuration)
            : base(scopeFactory, configuration, "Cloudflare", 30)
        {
            // Without the setting only the program name is used, so with UseShellExecute off the
            // program must then be found on the system path.
            _cloudflaredPath = configuration.GetValue("CloudflaredPath", "cloudflared");
        }

        protected override void Pass()
        {
            // A null handle on the first pass, or a process that has exited, leads to a new start.
            if (_tunnel != null && !_tunnel.HasExited) return;

            using var scope = ScopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<IUnitOfWork>().SettingRepository;
            // The domain setting may carry a port, which is no part of the tunnel's host name
            var hostname = settings.GetSetting("EndpointId").Value + "." + settings.GetSetting("PrivateNetworkDomain").Value.Split(':')[0];
            // Example: with EndpointId abc, PrivateNetworkDomain example.net:8443 and
            // RunningServerPort 5000, the tunnel serves host abc.example.net and forwards it to
            // the local server on port 5000.
            var url = "http://127.0.0.1:" + settings.GetSetting("RunningServerPort").Value;
            Log.Information("Starting Cloudflare tunnel for > {0} < to > {1} <", hostname, url);
            _tunnel = Process.Start(new ProcessStartInfo(_cloudflaredPath, new[] { "tunnel", "--hostname", hostname, "--url", url }) { UseShellExecute = false });
        }

        public override Task StopAsync(CancellationToken cancellationToken)
        {
            if (_tunnel != null && !_tunnel.HasExited)
            {
                Log.Information("Stopping Cloudflare tunnel");
                // Kill(true) ends the whole process tree, so child processes of the tunnel program
                // are ended too.
                _tunnel.Kill(true);
            }
            return base.StopAsync(cancellationToken);
        }
    }
}
