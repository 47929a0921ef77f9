/*
 * Background job that retries calls to the central server that are stored in the delayed-call
 * table. It runs every 60 seconds unless Frequencies:AtlasDelayedCall sets another interval. Each
 * pass opens a scope, builds the central client through GetAtlasClient and walks the stored calls.
 * A call's name picks the client method, and its JSON data is deserialized into that method's
 * model. A call whose method returns true is deleted and committed at once; a false result leaves
 * the row for the next pass, and an exception is logged without stopping the loop.
 */
using System;
using System.Linq;
using ELTENOR.DAL.Client.Interface;
using ELTENOR.Shared.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Serilog;

namespace ELTENOR.Services
{
    /// <summary>
    /// Replays each call the central server could not take at the time, by its CallName and
    /// CallData, and deletes it once it succeeds.
    /// </summary>
    public class AtlasDelayedCallService : IntervalBackgroundService
    {
        public AtlasDelayedCallService(IServiceScopeFactory scopeFactory, IConfiguration configuration)
            : base(scopeFactory, configuration, "AtlasDelayedCall", 60)
        {
        }

        protected override void Pass()
        {
            Replay();
        }

        public void Replay()
        {
            using var scope = ScopeFactory.CreateScope();
            var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            var atlasClient = scope.ServiceProvider.GetAtlasClient(unitOfWork);
            // ToList reads every row before the first delete, so removing rows inside the loop
            // does not disturb the rows being walked.
            foreach (var call in unitOfWork.AtlasDelayedCallRepository.Get().ToList())
            {
                try
                {
                    bool replayed;
                    switch (call.CallName)
                    {
                        // nameof yields the plain method name, so a stored CallName must equal
                        // "BeginTransfer" or "EndTransfer" exactly, case included.
                        case nameof(atlasClient.BeginTransfer):
                            replayed = atlasClient.BeginTransfer(JsonConvert.DeserializeObject<AtlasBeginTransferModel>(call.CallData));
                            break;
                        case nameof(atlasClient.EndTransfer):
                            replayed = atlasClient.EndTransfer(JsonConvert.DeserializeObject<AtlasEndTransferModel>(call.CallData));
                            break;
                        default:
                            Log.Warning("Unknown delayed call > {0} <", call.CallName);
                            // An unknown call is never deleted, so it is warned about again on
                            // every pass.
                            continue;
                    }
                    if (replayed)
                    {
                        Log.Information("Delayed call > {0} - {1} < replayed", call.Id, call.CallName);
                        // Committing per call keeps each success saved even if a later call
                        // throws.
                        unitOfWork.AtlasDelayedCallRepository.Delete(call.Id);
                        unitOfWork.Complete();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Unable to replay delayed call > {0} <", call.Id);
                }
            }
        }
    }
}
