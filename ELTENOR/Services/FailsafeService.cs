/*
 * Every 600 seconds by default (Frequencies:Failsafe), this job marks as failed each transacted
 * message in the period from DateTime.MinValue to a cutoff that still has no completion time. It
 * also cancels that message's outstanding attempts, giving a reason. All changes from one pass are
 * committed together at the end.
 */
using System;
using System.Linq;
using ELTENOR.DAL.Client.Interface;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace ELTENOR.Services
{
    /// <summary>
    /// Fails transfers left in progress past a limit (Failsafe:TransferLimitHours, default 24), as
    /// ClearInflightFiles does for all of them at start, so none stays open for good.
    /// </summary>
    public class FailsafeService : IntervalBackgroundService
    {
        private readonly int _limitHours;

        public FailsafeService(IServiceScopeFactory scopeFactory, IConfiguration configuration)
            : base(scopeFactory, configuration, "Failsafe", 600)
        {
            // Read once at construction, so a changed setting takes effect only after a restart.
            _limitHours = configuration.GetValue("Failsafe:TransferLimitHours", 24);
        }

        protected override void Pass()
        {
            FailStaleTransfers();
        }

        public void FailStaleTransfers()
        {
            using var scope = ScopeFactory.CreateScope();
            var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            // For example, with the default of 24 and a UTC time of 10:00, the cutoff is 10:00 UTC
            // the day before.
            var limit = DateTime.UtcNow.AddHours(-_limitHours);
            // The failed status id is looked up once per pass, before the loop, and shared by
            // every message.
            var failed = unitOfWork.StatusRepository.Get("FAILED").Id;
            foreach (var transfer in unitOfWork.TransactedMessageRepository.GetTransactedMessagesInPeriod(DateTime.MinValue, limit).Where(m => m.CompletedAt == null).ToList())
            {
                Log.Warning("Failsafe: setting transacted message > {0} < started at {1} to failed", transfer.Id, transfer.StartedAt);
                // The message is fetched again by id, and that fetched row is the one changed and
                // saved by Complete below.
                var stored = unitOfWork.TransactedMessageRepository.Get(transfer.Id);
                stored.CompletedAt = DateTime.UtcNow;
                stored.StatusId = failed;
                unitOfWork.TransactedMessageRepository.CancelOutstandingAttempts(transfer.Id, "Failsafe: transfer did not finish in time");
            }
            // Runs even when no message was found, committing the whole pass at once.
            unitOfWork.Complete();
        }
    }
}
