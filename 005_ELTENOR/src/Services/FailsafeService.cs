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
    /// Fails transfers left in progress past a limit (Failsafe:TransferLimitHours, default 24), as
    /// ClearInflightFiles does for all of them at start, so none stays open for good.
    /// </summary>
    public class FailsafeService : BackgroundService
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly int _frequencySeconds;
        private readonly int _limitHours;

        public FailsafeService(IServiceScopeFactory scopeFactory, IConfiguration configuration)
        {
            _scopeFactory = scopeFactory;
            _frequencySeconds = configuration.GetValue("Frequencies:Failsafe", 600);
            _limitHours = configuration.GetValue("Failsafe:TransferLimitHours", 24);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    FailStaleTransfers();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failsafe check failed");
                }
                await Task.Delay(TimeSpan.FromSeconds(_frequencySeconds), stoppingToken);
            }
        }

        public void FailStaleTransfers()
        {
            using var scope = _scopeFactory.CreateScope();
            var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            var limit = DateTime.UtcNow.AddHours(-_limitHours);
            var failed = unitOfWork.StatusRepository.Get("FAILED").Id;
            foreach (var transfer in unitOfWork.TransactedMessageRepository.GetTransactedMessagesInPeriod(DateTime.MinValue, limit).Where(m => m.CompletedAt == null).ToList())
            {
                Log.Warning("Failsafe: setting transacted message > {0} < started at {1} to failed", transfer.Id, transfer.StartedAt);
                var stored = unitOfWork.TransactedMessageRepository.Get(transfer.Id);
                stored.CompletedAt = DateTime.UtcNow;
                stored.StatusId = failed;
                unitOfWork.TransactedMessageRepository.CancelOutstandingAttempts(transfer.Id, "Failsafe: transfer did not finish in time");
            }
            unitOfWork.Complete();
        }
    }
}
