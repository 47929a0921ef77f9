using System;
using System.Net.Http;
using ELTENOR.DAL.Client.Interface;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace ELTENOR.Services
{
    /// <summary>
    /// Checks that the application answers on 127.0.0.1 at RunningServerPort, where the tunnel
    /// sends its requests.
    /// </summary>
    public class LoopbackConnectionCheckService : IntervalBackgroundService
    {
        public LoopbackConnectionCheckService(IServiceScopeFactory scopeFactory, IConfiguration configuration)
            : base(scopeFactory, configuration, "LoopbackConnectionCheck", 300, true)
        {
        }

        protected override void Pass()
        {
            Check();
        }

        public bool Check()
        {
            string port;
            // The scope ends before the request, keeping only the port text.
            using (var scope = ScopeFactory.CreateScope())
            {
                port = scope.ServiceProvider.GetRequiredService<IUnitOfWork>().SettingRepository.GetSetting("RunningServerPort").Value;
            }
            try
            {
                using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
                // GetAsync does not throw for error statuses, so a 404 or 500 still counts as an
                // answer. Wait wraps failures in an AggregateException, which is caught below.
                client.GetAsync("http://127.0.0.1:" + port + "/").Wait();
                Log.Debug("Loopback connection check on port {0} succeeded", port);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Nimbus does not answer on the loopback address at port {0}", port);
                return false;
            }
        }
    }
}
