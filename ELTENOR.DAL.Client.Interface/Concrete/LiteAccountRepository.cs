/*
 * Keeps lite accounts (email-and-PIN accounts with an expiry and a transfer limit) in the local
 * database context and sends each change to a central server over HTTPS. Add, Extend, ResetPin and
 * Delete change the tracked entity first and then call PublishToCentral. PublishToCentral reads
 * its endpoint, access headers and default message from the Settings table, passes the email and
 * PIN through MD5Hash, and sends the remaining byte allowance worked out from AmountTransfered.
 * When a publish fails, the calling method catches and logs the error: Extend leaves Published
 * false, and Delete leaves the row marked PendingDelete. No method here saves the context.
 */
using Newtonsoft.Json;
using ELTENOR.Database.Client;
using ELTENOR.Database.Client.Entities;
using ELTENOR.Shared.Extensions;
using ELTENOR.Shared.Models;
using RestSharp;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace ELTENOR.DAL.Client.Interface.Concrete
{
    internal class LiteAccountRepository : ILiteAccountRepository
    {
        private readonly DatabaseContext DbContext;

        public LiteAccountRepository(DatabaseContext databaseContext)
        {
            DbContext = databaseContext;
        }

        /// <summary>
        /// Returns a value from minValue up to but not including maxValue, e.g. (100, 9999) gives
        /// 100..9998. Raw values at or above limit are drawn again, so every remainder modulo range
        /// is equally likely. If maxValue equals minValue, range is zero and the modulo throws
        /// DivideByZeroException.
        /// </summary>
        private static int NextSecureInt(int minValue, int maxValue)
        {
            var range = (uint)(maxValue - minValue);
            var bytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create())
            {
                uint value;
                var limit = uint.MaxValue - uint.MaxValue % range;
                do
                {
                    rng.GetBytes(bytes);
                    value = BitConverter.ToUInt32(bytes, 0);
                } while (value >= limit);
                return (int)(minValue + value % range);
            }
        }

        public LiteAccount Add(string emailAddress, int remainingTransferLimit, string message)
        {
            // A draw of 100..999 is padded to four characters, e.g. 123 becomes "0123". Larger
            // draws already have four digits.
            var pin = NextSecureInt(100, 9999).ToString().PadLeft(4, '0');
            var model = new LiteAccount
            {
                CreatedAt = DateTime.UtcNow,
                Pin = pin,
                EmailAddress = emailAddress.ToLower(),
                ExpiresAt = DateTime.UtcNow.AddDays(30),
                Published = false,
                TransferLimit = remainingTransferLimit,
                Message = message
            };

            // The entity is only added to the context here. It is not published, so Published
            // stays false until some later publish sets it.
            DbContext.LiteAccounts.Add(model);

            return model;
        }

        /// <summary>
        /// Goes through the public Get(int), which uses Single, so an unknown id throws instead of
        /// returning null.
        /// </summary>
        public LiteAccount Extend(int LiteAccountId)
        {
            var account = Get(LiteAccountId);

            // If more than 30 days remain, the account comes back unchanged and nothing is
            // published.
            if ((account.ExpiresAt - DateTime.UtcNow).TotalDays > 30)
            {
                return account;
            }

            account.ExpiresAt = DateTime.UtcNow.AddDays(30);
            // Cleared before publishing, so the payload carries false. It is set to true only
            // after PublishToCentral returns without throwing, which leaves false as the marker
            // for an update that was not sent.
            account.Published = false;

            try
            {
                PublishToCentral(account);
                Log.Information("Update lite account after expiry extension > {0} <", account.Id);

                account.Published = true;
            }
            catch (Exception ex)
            {
                Log.Information(ex, "Unable to publish lite account (extension request) to Atlas.");
            }
            return account;
        }

        /// <summary>
        /// Unlike the id overload, this one always resets the expiry to 30 days from now.
        /// Get(string) returns null for an unknown email, and the assignment that follows then
        /// throws NullReferenceException.
        /// </summary>
        public LiteAccount Extend(string emailAddress)
        {
            var account = Get(emailAddress);

            account.ExpiresAt = DateTime.UtcNow.AddDays(30);
            account.Published = false;

            try
            {
                PublishToCentral(account);
                Log.Information("Update lite account after pin update > {0} <", account.Id);

                account.Published = true;
            }
            catch (Exception ex)
            {
                Log.Information(ex, "Unable to publish lite account (update request) to Atlas.");
            }

            return account;
        }

        /// <summary>
        /// The PIN is stored as plain text on the entity and only hashed in the published payload.
        /// The new PIN is returned even when publishing fails, and Published is not changed here.
        /// </summary>
        public string ResetPin(string emailAddress)
        {
            var pin = NextSecureInt(100, 9999).ToString().PadLeft(4, '0');

            var account = DbContext.LiteAccounts.AsEnumerable().SingleOrDefault(m => m.EmailAddress.Equals(emailAddress, StringComparison.OrdinalIgnoreCase));
            account.Pin = pin;

            try
            {
                PublishToCentral(account);
                Log.Information("Update lite account after pin update > {0} <", account.Id);
            }
            catch (Exception ex)
            {
                Log.Information(ex, "Unable to publish lite account (update request) to Atlas.");
            }
            return pin;
        }

        public void Delete(int LiteAccountId)
        {
            var account = Get(LiteAccountId);

            // Marking the row pending delete before publishing lets the central server see the
            // delete. The row is removed from the context only after a successful publish; on
            // failure it stays marked pending.
            SoftDelete(LiteAccountId);

            try
            {
                PublishToCentral(account);
                Log.Information("Deleting lite account after atlas publish > {0} <", LiteAccountId);

                HardDelete(LiteAccountId);
            }
            catch (Exception ex)
            {
                Log.Information(ex, "Unable to publish lite account (delete request) to Atlas.");
            }
        }

        public void Delete(string emailAddress)
        {
            var account = Get(emailAddress);

            SoftDelete(account.Id);

            try
            {
                PublishToCentral(account);
                Log.Information("Deleting lite account after atlas publish > {0} <", account.Id);

                HardDelete(account.Id);
            }
            catch (Exception ex)
            {
                Log.Information(ex, "Unable to publish lite account (delete request) to Atlas.");
            }
        }

        /// <summary>
        /// RemoveRange over a filter does nothing when no row has the id.
        /// </summary>
        public void HardDelete(int LiteAccountId)
        {
            // Compares with ==, unlike the case-insensitive lookups, so the email must match
            // exactly.
            DbContext.LiteAccounts.RemoveRange(DbContext.LiteAccounts.Where(m => m.Id == LiteAccountId));
        }

        public void SoftDelete(int LiteAccountId)
        {
            var liteAccount = DbContext.LiteAccounts.SingleOrDefault(m => m.Id.Equals(LiteAccountId));

            liteAccount.Published = false;
            liteAccount.PendingDelete = true;
        }

        public void SoftDelete(string emailAddress)
        {
            var liteAccount = DbContext.LiteAccounts.AsEnumerable().SingleOrDefault(m => m.EmailAddress.Equals(emailAddress, StringComparison.OrdinalIgnoreCase));

            liteAccount.Published = false;
            liteAccount.PendingDelete = true;
        }

        /// <summary>
        /// Compares with ==, unlike the case-insensitive lookups, so the email must match exactly.
        /// </summary>
        public void HardDelete(string emailAddress)
        {
            DbContext.LiteAccounts.RemoveRange(DbContext.LiteAccounts.AsEnumerable().Where(m => m.EmailAddress == emailAddress));
        }

        public LiteAccount Get(string emailAddress)
        {
            return DbContext.LiteAccounts.AsEnumerable().SingleOrDefault(m => m.EmailAddress.Equals(emailAddress, StringComparison.OrdinalIgnoreCase));
        }

        public LiteAccount Get(string emailAddress, string pin)
        {
            // Both email and PIN are compared ignoring case, and more than one match throws
            // InvalidOperationException.
            return DbContext.LiteAccounts.AsEnumerable().SingleOrDefault(m => m.EmailAddress.Equals(emailAddress, StringComparison.OrdinalIgnoreCase) && m.Pin.Equals(pin, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The query is returned unevaluated, so it runs when the caller enumerates it.
        /// </summary>
        public IEnumerable<LiteAccount> Get(bool includePendingDelete = false)
        {
            if (includePendingDelete)
            {
                return DbContext.LiteAccounts;
            }
            return DbContext.LiteAccounts.Where(m => !m.PendingDelete);
        }

        public LiteAccount Get(int liteAccountId)
        {
            return DbContext.LiteAccounts.Single(m => m.Id == liteAccountId);
        }

        public int Count()
        {
            return DbContext.LiteAccounts.Count();
        }

        public void PublishToCentral(LiteAccount liteAccount)
        {
            string endpoint = GetCentralEndpoint();

            var client = new RestClient(new Uri(endpoint));
            var request = new RestRequest("Publish/LiteAccount/", Method.POST);

            // Convert.ToBoolean accepts only "True" or "False" in any case, and throws
            // FormatException for other text.
            bool enablePrivateNetwork = Convert.ToBoolean(DbContext.Settings.Single(m => m.Key == "EnablePrivateNetwork").Value);

            if(enablePrivateNetwork)
            {
                request.AddHeader("CF-Access-Client-Id", DbContext.Settings.Single(m => m.Key == "ServiceTokenClientId").Value);
                request.AddHeader("CF-Access-Client-Secret", DbContext.Settings.Single(m => m.Key == "ServiceTokenSecret").Value);
            }

            // An account with no transacted messages has no dictionary entry. SingleOrDefault then
            // yields the default pair, whose Value is 0.
            var transferred = AmountTransfered().SingleOrDefault(m => m.Key == liteAccount.Id);

            request.AddQueryParameter("profileIdentifier", DbContext.Settings.Single(m => m.Key == "EndpointId").Value);
            // TransferLimit is scaled by 1024*1024 in long arithmetic and the bytes already sent
            // are subtracted, e.g. 10 with 3145728 sent gives 10485760 - 3145728 = 7340032. A
            // limit of -1 is passed through unchanged. An empty Message falls back to the
            // LiteAccountMessage setting.
            request.AddJsonBody(JsonConvert.SerializeObject(
                new
                {
                    createdat = liteAccount.CreatedAt,
                    email = liteAccount.EmailAddress.ToLower().Trim().MD5Hash(),
                    expiresat = liteAccount.ExpiresAt,
                    pin = liteAccount.Pin.ToLower().Trim().MD5Hash(),
                    published = liteAccount.Published,
                    limit = liteAccount.TransferLimit == -1 ? -1 : (long)liteAccount.TransferLimit * 1024 * 1024 - transferred.Value,
                    pending = liteAccount.PendingDelete,
                    message = string.IsNullOrEmpty(liteAccount.Message) ? DbContext.Settings.Single(m => m.Key == "LiteAccountMessage").Value : liteAccount.Message
                })
            );

            var result = client.Execute(request);

            if (!result.IsSuccessful)
            {
                // The mutating methods above catch this exception and decide from it whether the
                // change counts as published.
                throw new Exception("Could not publish lite account.");
            }
        }

        private string GetCentralEndpoint()
        {
            var url = DbContext.Settings.Single(m => m.Key == "CentralServerId").Value + "." + DbContext.Settings.Single(m => m.Key == "PrivateNetworkDomain").Value;
            return "https://" + url;
        }

        /// <summary>
        /// Callers using the interface get this version, which returns null for an unknown id.
        /// Calls inside the class use the public Get(int), which throws.
        /// </summary>
        LiteAccount ILiteAccountRepository.Get(int LiteAccountId)
        {
            return DbContext.LiteAccounts.SingleOrDefault(m => m.Id.Equals(LiteAccountId));
        }

        public void AddForm(LiteAccountForm liteAccountForm)
        {
            DbContext.LiteAccountForms.Add(liteAccountForm);
        }

        public void DeleteForm(int LiteAccountFormId)
        {
            // Single throws if no form link has the id.
            DbContext.LiteAccountForms.RemoveRange(DbContext.LiteAccountForms.Single(m => m.Id.Equals(LiteAccountFormId)));
        }

        public List<AssignedFormModel> AssignedForms(int LiteAccountId)
        {
            // Inner join, so links whose FormId has no matching form are left out. The result is
            // sorted by form title.
            return DbContext.LiteAccountForms.Where(m => m.LiteAccountId == LiteAccountId)
                .Join(DbContext.Forms, laf => laf.FormId, f => f.Id, (laf, f) => new AssignedFormModel
                {
                    LiteAccountFormId = laf.Id,
                    FormId = f.Id,
                    Title = f.Title,
                    FormIdentifier = f.FormIdentifier
                }).OrderBy(m => m.Title).ToList();
        }

        /// <summary>
        /// Sums FileSize per lite account over messages that have one. Only accounts with at least
        /// one message get a key.
        /// </summary>
        public Dictionary<int, long> AmountTransfered()
        {
            return DbContext.TransactedMessages.Where(m => m.LiteAccountId != null)
                .GroupBy(m => m.LiteAccountId)
                .Select(m => new
                {
                    LiteAccountId = m.First().LiteAccountId.Value,
                    AmountTransfered = m.Sum(fs => fs.FileSize)
                }).ToDictionary(m => m.LiteAccountId, m => m.AmountTransfered);
        }
    }
}
