/*
 * Stores and reads users through an Entity Framework Core context, with every method working on
 * its Users set. Create and Delete only stage changes, and nothing here saves them, so the context
 * must be saved for them to persist. Reads by id or username use SingleOrDefault: they return null
 * when nothing matches and throw if several rows match.
 */
using Microsoft.EntityFrameworkCore;
using ELTENOR.Database.Client;
using ELTENOR.Database.Client.Entities;
using System.Collections.Generic;
using System.Linq;

namespace ELTENOR.DAL.Client.Interface.Concrete
{
    internal class UserRepository : IUserRepository
    {
        private readonly DatabaseContext dbContext;

        public UserRepository(DatabaseContext dbContext)
        {
            this.dbContext = dbContext;
        }

        public void Create(User user)
        {
            dbContext.Users.Add(user);
        }

        public User Read(int id)
        {
            return dbContext.Users.SingleOrDefault(m => m.Id == id);
        }

        public User Read(string username)
        {
            return dbContext.Users.SingleOrDefault(m => m.Username == username);
        }

        public IEnumerable<User> Read()
        {
            // Returns the set itself, so the query runs against the database each time it is
            // enumerated, and the context must still be alive then.
            return dbContext.Users;
        }

        public void Delete(int id)
        {
            // If no user has this id, nothing is removed.
            dbContext.Users.RemoveRange(dbContext.Users.Where(m => m.Id == id));
        }
    }
}
