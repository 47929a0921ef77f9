/*
 * Builds the central-server client. It points the client at the central endpoint stored in the
 * database and, when the EnablePrivateNetwork setting is true, also sets the service-token id and
 * secret from settings.
 */
using ELTENOR.DAL.Client.Interface;
using ELTENOR.Shared.Services;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace ELTENOR.Services
{
    public static class AtlasServiceExtensions
    {
        /// <summary>
        /// The central server's client, set up as the controllers set it up.
        /// </summary>
        public static IAtlasClient GetAtlasClient(this IServiceProvider serviceProvider, IUnitOfWork unitOfWork)
        {
            var atlasClient = serviceProvider.GetRequiredService<IAtlasClient>();
            atlasClient.Endpoint = unitOfWork.EndpointRepository.GetCentralEndpoint();
            // Convert.ToBoolean accepts "true" or "false" in any case and gives false for null.
            // Any other text, such as "1" or "yes", throws FormatException.
            if (Convert.ToBoolean(unitOfWork.SettingRepository.GetSetting("EnablePrivateNetwork").Value))
            {
                atlasClient.ServiceTokenClientId = unitOfWork.SettingRepository.GetSetting("ServiceTokenClientId").Value;
                atlasClient.ServiceTokenSecret = unitOfWork.SettingRepository.GetSetting("ServiceTokenSecret").Value;
            }
            return atlasClient;
        }
    }
}
