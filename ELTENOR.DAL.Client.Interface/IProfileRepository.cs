/*
 * Declares the reads and writes on stored profiles: all profiles, broker profiles, the single
 * local profile, lookups by id or identifier, name-to-identifier conversion in both directions,
 * and publishing a profile to the central server.
 */
using ELTENOR.Database.Client.Entities;
using System.Collections.Generic;

namespace ELTENOR.DAL.Client.Interface
{
    /// <summary>
    /// The address book, broker subscriptions and the local profile.
    /// </summary>
    public interface IProfileRepository
    {
        IEnumerable<Profile> GetProfiles();
        IEnumerable<Profile> GetBrokerProfiles();
        void Remove(int profileId);
        Profile GetLocalProfile();
        void Update(Profile profile);
        Profile Read(int profileId);
        void Create(Profile profile);
        void PublishToCentral(Profile profile);
        Profile GetProfileByIdentifier(string identifier);
        string GetProfileIdentifierFromProfileName(string name, bool searchBothLegalAndTradingNames = true);
        string GetProfileNameFromProfileIdentitifer(string profileIdentifier);
    }
}
