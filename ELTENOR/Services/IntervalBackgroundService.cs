using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace ELTENOR.Services
{
    /// <summary>
    /// A background service that runs its pass every Frequencies:[frequency] seconds (or the
    /// default); each pass makes its own unit of work and logs its own failure, so one failure does
    /// not end the service.
    /// </summary>
    public abstract class IntervalBackgroundService : BackgroundService
    {
        protected readonly IServiceScopeFactory ScopeFactory;
        private readonly int _frequencySeconds;
        private readonly bool _waitFirst;

        protected IntervalBackgroundService(IServiceScopeFactory scopeFactory, IConfiguration configuration, string frequency, int defaultSeconds, bool waitFirst = false)
        {
            ScopeFactory = scopeFactory;
            _frequencySeconds = configuration.GetValue("Frequencies:" + frequency, defaultSeconds);
            _waitFirst = waitFirst;
        }

        protected abstract void Pass();

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            if (_waitFirst)
            {
                await Task.Delay(TimeSpan.FromSeconds(_frequencySeconds), stoppingToken);
            }
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    Pass();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "{0} failed", GetType().Name);
                }
                await Task.Delay(TimeSpan.FromSeconds(_frequencySeconds), stoppingToken);
            }
        }
    }
}
