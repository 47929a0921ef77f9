/*
 * Every 300 seconds by default (Frequencies:LiteAccountPublish), this job sends each lite account
 * not yet marked published, read with Get(true), to the central server. After a successful send
 * the account is marked published and, if it is pending delete, hard-deleted. Each account is
 * committed on its own, so a failure is logged, leaves the other accounts unaffected, and the
 * account is tried again on the next pass.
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
    /// Publishes the lite accounts not yet published, and removes those pending delete once the
    /// central server has them.
    /// </summary>
    public class LiteAccountPublishService : IntervalBackgroundService
    {
        public LiteAccountPublishService(IServiceScopeFactory scopeFactory, IConfiguration configuration)
            : base(scopeFactory, configuration, "LiteAccountPublish", 300)
        {
        }

        protected override void Pass()
        {
            Publish();
        }

        public void Publish()
        {
            using var scope = ScopeFactory.CreateScope();
            var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            foreach (var account in unitOfWork.LiteAccountRepository.Get(true).Where(m => !m.Published).ToList())
            {
                try
                {
                    unitOfWork.LiteAccountRepository.PublishToCentral(account);
                    // Set only after PublishToCentral returns, so a throw leaves the account
                    // unpublished and selected again on the next pass.
                    account.Published = true;
                    if (account.PendingDelete)
                    {
                        Log.Information("Deleting lite account after atlas publish > {0} <", account.Id);
                        // The account is removed only once the central server has taken the
                        // publish.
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
