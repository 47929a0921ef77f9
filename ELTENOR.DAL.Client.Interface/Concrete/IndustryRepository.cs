/*
 * Returns every row of the Industries table; ToList runs the query at once, so callers get an
 * in-memory list rather than a deferred query.
 */
using ELTENOR.Database.Client;
using ELTENOR.Database.Client.Entities;
using System.Collections.Generic;
using System.Linq;

namespace ELTENOR.DAL.Client.Interface.Concrete
{
    public class IndustryRepository : IIndustryRepository
    {
        private DatabaseContext dbContext;

        public IndustryRepository(DatabaseContext dbContext)
        {
            this.dbContext = dbContext;
        }

        public IEnumerable<Industry> GetIndustries()
        {
            return dbContext.Industries.ToList();
        }
    }
}
