using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELTENOR.DAL.Client.Interface;
using ELTENOR.Shared.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Serilog;

namespace ELTENOR.Services
{
    /// <summary>
    /// Replays each call the central server could not take at the time, by its CallName and
    /// CallData, and deletes it once it succeeds.
    /// </summary>
    public class AtlasDelayedCallService : BackgroundService
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly int _frequencySeconds;

        public AtlasDelayedCallService(IServiceScopeFactory scopeFactory, IConfiguration configuration)
        {
            _scopeFactory = scopeFactory;
            _frequencySeconds = configuration.GetValue("Frequencies:AtlasDelayedCall", 60);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                Replay();
                await Task.Delay(TimeSpan.FromSeconds(_frequencySeconds), stoppingToken);
            }
        }

        public void Replay()
        {
            using var scope = _scopeFactory.CreateScope();
            var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            var atlasClient = scope.ServiceProvider.GetAtlasClient(unitOfWork);
            foreach (var call in unitOfWork.AtlasDelayedCallRepository.Get().ToList())
            {
                try
                {
                    bool replayed;
                    switch (call.CallName)
                    {
                        case nameof(atlasClient.BeginTransfer):
                            replayed = atlasClient.BeginTransfer(JsonConvert.DeserializeObject<AtlasBeginTransferModel>(call.CallData));
                            break;
                        case nameof(atlasClient.EndTransfer):
                            replayed = atlasClient.EndTransfer(JsonConvert.DeserializeObject<AtlasEndTransferModel>(call.CallData));
                            break;
                        default:
                            Log.Warning("Unknown delayed call > {0} <", call.CallName);
                            continue;
                    }
                    if (replayed)
                    {
                        Log.Information("Delayed call > {0} - {1} < replayed", call.Id, call.CallName);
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
