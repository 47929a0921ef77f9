using ELTENOR.Database.Client;
using ELTENOR.Database.Client.Entities;
using System.Collections.Generic;
using System.Linq;

namespace ELTENOR.DAL.Client.Interface.Concrete
{
    public class KeyRepository : IKeyRepository
    {

        private DatabaseContext dbContext;

        public KeyRepository(DatabaseContext dbContext)
        {
            this.dbContext = dbContext;

        }

        /// <summary>
        /// Gets all keys
        /// </summary>
        /// <returns></returns>
        public IEnumerable<Key> GetKeys()
        {
            return dbContext.Keys.ToList();
        }
        public Key Get(int keyId)
        {
            // Returns null when no key has this id and throws if more than one matches.
            return dbContext.Keys.SingleOrDefault(m => m.Id == keyId);
        }

        public Key Get(string alias)
        {
            // Returns null when the alias is absent and throws when the alias is duplicated.
            return dbContext.Keys.SingleOrDefault(m => m.Alias == alias);
        }

        /// <summary>
        /// Adds a new key
        /// </summary>
        /// <param name="key">This is the key object that will be added</param>
        public void Add(Key key)
        {
            // Only the context changes here; this method does not save.
            dbContext.Keys.Add(key);
        }
    }
}
