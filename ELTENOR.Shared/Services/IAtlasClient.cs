/*
 * Declares a client for a remote service set up by endpoint and service-token credentials,
 * covering transfer start and end, profile search and lookup, change polling, availability, signup
 * and billing.
 */
using ELTENOR.Shared.Models;
using System;
using System.Collections.Generic;

namespace ELTENOR.Shared.Services
{
    public interface IAtlasClient
    {
        string Endpoint { get; set; }

        string ServiceTokenClientId { get; set; }

        string ServiceTokenSecret { get; set; }

        bool BeginTransfer(AtlasBeginTransferModel atlasBeginTransfer);

        bool EndTransfer(AtlasEndTransferModel atlasEndTransfer);

        IEnumerable<BriefProfile> SearchProfiles(string value);

        BriefProfile RetrieveProfile(string endpoint);

        /// <summary>
        /// Results are typed as object, so callers cast to the concrete shape they expect.
        /// </summary>
        IEnumerable<object> GetUpdatedProfiles(DateTime lastUpdated, IEnumerable<string> profileIds);

        bool IsAvaliable();

        bool Signup(object signupModel);

        bool BillingAdditional(object billingAdditional);
    }
}
