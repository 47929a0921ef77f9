/*
 * Declares lite account management. Accounts are found by id or email address, created with an
 * email, a remaining transfer limit and a message, and can be extended, published to central, or
 * have their pin reset. Deletion comes in three forms: Delete, SoftDelete and HardDelete. Listing
 * takes includePendingDelete, which is false by default. Forms are added and removed per account.
 */
using ELTENOR.Database.Client.Entities;
using ELTENOR.Shared.Models;
using System.Collections.Generic;

namespace ELTENOR.DAL.Client.Interface
{
    public interface ILiteAccountRepository
    {
        LiteAccount Get(int LiteAccountId);

        IEnumerable<LiteAccount> Get(bool includePendingDelete = false);

        LiteAccount Add(string emailAddress, int remainingTransferLimit, string message);

        void Delete(int LiteAccountId);

        void Delete(string emailAddress);

        void SoftDelete(int LiteAccountId);

        void SoftDelete(string emailAddress);

        void HardDelete(string emailAddress);

        void HardDelete(int LiteAccountId);

        int Count();

        void PublishToCentral(LiteAccount liteAccount);

        LiteAccount Get(string emailAddress);

        void AddForm(LiteAccountForm liteAccountForm);

        void DeleteForm(int LiteAccountFormId);

        List<AssignedFormModel> AssignedForms(int LiteAccountId);

        Dictionary<int, long> AmountTransfered();

        string ResetPin(string emailAddress);

        LiteAccount Extend(int LiteAccountId);

        LiteAccount Extend(string emailAddress);
    }
}
