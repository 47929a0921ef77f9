/*
 * Declares one call that reports, all at once, this endpoint's version, file and account counts,
 * call timestamps, address book, host and network details, and a health message.
 */
using System.Collections.Generic;

namespace ELTENOR.DAL.Client.Interface
{
    /// <summary>
    /// Sends this endpoint's health figures to the central server.
    /// </summary>
    public interface IHealthcheckRepository
    {
        void Send(string AppVersion, int InboundFiles, int OutboundFiles, int OfflineFiles, int AtlasDelayedCallsCount,
            Dictionary<string, string> Timestamps, List<string> AddressBook, string Hostname, string OperatingSystem,
            string ProcessorType, string LocalIP, string WanIP, int LiteAccountCount, int OrphanFolderCount,
            string HealthStatusMessage, string WrapperFileVersion);
    }
}
