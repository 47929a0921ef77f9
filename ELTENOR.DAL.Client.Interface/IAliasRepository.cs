/*
 * Declares alias storage: lookup by id, listing, text search, the local alias, and add, update by
 * id and delete.
 */
using ELTENOR.Database.Client.Entities;
using System.Collections.Generic;

namespace ELTENOR.DAL.Client.Interface
{
    public interface IAliasRepository
    {
        Alias GetById(int AliasId);

        void Add(Alias alias);

        void Update(int id, string value, string description);

        void DeleteById(int id);

        IEnumerable<Alias> Get();

        Alias GetLocalAlias();

        IEnumerable<Alias> Search(string search);
    }
}
