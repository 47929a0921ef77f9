/*
 * Adds, deletes and lists AtlasDelayedCall rows on a shared DatabaseContext and leaves saving to
 * the caller.
 */
using ELTENOR.Database.Client;
using ELTENOR.Database.Client.Entities;
using System.Collections.Generic;
using System.Linq;

namespace ELTENOR.DAL.Client.Interface.Concrete
{
	public class AtlasDelayedCallRepository : IAtlasDelayedCallRepository
	{
		private DatabaseContext DbContext;

		public AtlasDelayedCallRepository(DatabaseContext dbContext)
		{
			DbContext = dbContext;
		}

		public void Add(AtlasDelayedCall atlasDelayedCall)
		{
			DbContext.AtlasDelayedCalls.Add(atlasDelayedCall);
		}

		/// <summary>
		/// Removing the matches of a Where means an unknown id removes nothing instead of throwing.
		/// </summary>
		public void Delete(int atlasDelayedCallId)
		{
			DbContext.AtlasDelayedCalls.RemoveRange(DbContext.AtlasDelayedCalls.Where(m => m.Id == atlasDelayedCallId));
		}

		/// <summary>
		/// Returns the DbSet itself, so the query runs again each time the caller enumerates it.
		/// </summary>
		public IEnumerable<AtlasDelayedCall> Get()
		{
			return DbContext.AtlasDelayedCalls;
		}
	}
}
