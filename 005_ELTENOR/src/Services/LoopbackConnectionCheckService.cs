using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ELTENOR.DAL.Client.Interface;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace ELTENOR.Services
{
    /// <summary>
    /// Checks that the application answers on 127.0.0.1 at RunningServerPort, where the tunnel
    /// sends its requests.
    /// </summary>
    public class LoopbackConnectionCheckService : BackgroundService
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly int _frequencySeconds;

        public LoopbackConnectionCheckService(IServiceScopeFactory scopeFactory, IConfiguration configuration)
        {
            _scopeFactory = scopeFactory;
            _frequencySeconds = configuration.GetValue("Frequencies:LoopbackConnectionCheck", 300);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(_frequencySeconds), stoppingToken);
                await Check();
            }
        }

        public async Task<bool> Check()
        {
            string port;
            using (var scope = _scopeFactory.CreateScope())
            {
                port = scope.ServiceProvider.GetRequiredService<IUnitOfWork>().SettingRepository.GetSetting("RunningServerPort").Value;
            }
            try
            {
                using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
                await client.GetAsync("http://127.0.0.1:" + port + "/");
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
