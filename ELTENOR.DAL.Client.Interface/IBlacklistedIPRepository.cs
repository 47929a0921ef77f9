/*
 * Declares IP blacklisting: record failed attempts per address, blacklist an address for some
 * minutes, 60 by default, and clear entries.
 */
using ELTENOR.Database.Client.Entities;

namespace ELTENOR.DAL.Client.Interface
{
    public interface IBlacklistedIPRepository
    {
        void BlacklistIp(string IPAddress, int blacklistMins = 60);

        void ClearAllBlackListEntries();

        void ClearBlacklistEntires(string IPAddress);

        bool HasEntries();

        int LogFailedAttempt(string IPAddress);

        BlacklistedIP Read(string IPAddress);
    }
}
