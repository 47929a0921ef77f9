/*
 * Declares key storage: list all keys, add one, and fetch one by id or alias.
 */
using ELTENOR.Database.Client.Entities;
using System.Collections.Generic;

namespace ELTENOR.DAL.Client.Interface
{
    public interface IKeyRepository
    {
        IEnumerable<Key> GetKeys();

        void Add(Key key);

        Key Get(int keyId);

        Key Get(string alias);
    }
}
