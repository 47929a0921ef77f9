using System;
using System.Linq;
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
    /// Publishes the lite accounts not yet published, and removes those pending delete once the
    /// central server has them.
    /// </summary>
    public class LiteAccountPublishService : BackgroundService
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly int _frequencySeconds;

        public LiteAccountPublishService(IServiceScopeFactory scopeFactory, IConfiguration configuration)
        {
            _scopeFactory = scopeFactory;
            _frequencySeconds = configuration.GetValue("Frequencies:LiteAccountPublish", 300);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                Publish();
                await Task.Delay(TimeSpan.FromSeconds(_frequencySeconds), stoppingToken);
            }
        }

        public void Publish()
        {
            using var scope = _scopeFactory.CreateScope();
            var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            foreach (var account in unitOfWork.LiteAccountRepository.Get(true).Where(m => !m.Published).ToList())
            {
                try
                {
                    unitOfWork.LiteAccountRepository.PublishToCentral(account);
                    account.Published = true;
                    if (account.PendingDelete)
                    {
                        Log.Information("Deleting lite account after atlas publish > {0} <", account.Id);
                        unitOfWork.LiteAccountRepository.HardDelete(account.Id);
                    }
                    unitOfWork.Complete();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Unable to publish lite account > {0} <", account.Id);
                }
            }
        }
    }
}
