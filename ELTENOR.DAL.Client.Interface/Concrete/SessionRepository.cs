/*
 * Stores and looks up login sessions by id, token or owning user. Create and DeleteAllForUser only
 * stage changes on the shared context.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using ELTENOR.Database.Client;
using ELTENOR.Database.Client.Entities;

namespace ELTENOR.DAL.Client.Interface.Concrete
{
    internal class SessionRepository : ISessionRepository
    {
        private readonly DatabaseContext dbContext;

        public SessionRepository(DatabaseContext dbContext)
        {
            this.dbContext = dbContext;
        }

        public void Create(Session session)
        {
            dbContext.Sessions.Add(session);
        }

        public IEnumerable<Session> Read()
        {
            // Returns the DbSet itself, so the query runs only when the caller enumerates it.
            return dbContext.Sessions;
        }

        public Session Read(int id)
        {
            return dbContext.Sessions.SingleOrDefault(m => m.Id == id);
        }

        public Session Read(string sessionToken)
        {
            // AsEnumerable pulls every session row and compares tokens in memory with ordinal
            // string equality. More than one match throws.
            return dbContext.Sessions.AsEnumerable().SingleOrDefault(m => m.SessionToken == sessionToken);
        }

        public void DeleteAllForUser(int userId)
        {
            dbContext.Sessions.RemoveRange(dbContext.Sessions.Where(m => m.UserId == userId));
        }
    }
}
