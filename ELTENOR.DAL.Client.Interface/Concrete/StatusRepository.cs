/*
 * Looks up status rows by numeric id or by their Value text, returning null when none matches and
 * throwing when more than one does.
 */
using System.Linq;
using ELTENOR.Database.Client;
using ELTENOR.Database.Client.Entities;

namespace ELTENOR.DAL.Client.Interface.Concrete
{
    public class StatusRepository : IStatusRepository
    {
        private DatabaseContext dbContext;

        public StatusRepository(DatabaseContext dbContext)
        {
            this.dbContext = dbContext;
        }

        public Status Get(int statusId)
        {
            return dbContext.Statuses.SingleOrDefault(m => m.Id == statusId);
        }

        public Status Get(string value)
        {
            return dbContext.Statuses.SingleOrDefault(m => m.Value == value);
        }
    }
}
