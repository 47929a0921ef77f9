/*
 * Reads Alias rows and stages changes to them through an injected Entity Framework
 * DatabaseContext. Writes are only tracked on that context, so nothing reaches the database until
 * the caller saves it. The lookups by id and by the value "local" use Single, which throws when
 * there is no match or more than one.
 */
using ELTENOR.Database.Client;
using ELTENOR.Database.Client.Entities;
using System.Collections.Generic;
using System.Linq;

namespace ELTENOR.DAL.Client.Interface.Concrete
{
	public class AliasRepository : IAliasRepository
	{
		private readonly DatabaseContext dbContext;

		public AliasRepository(DatabaseContext dbContext)
		{
			this.dbContext = dbContext;
		}

		public IEnumerable<Alias> Get()
		{
			return dbContext.Aliases.ToList();
		}

		/// <summary>
		/// Throws InvalidOperationException unless exactly one alias has a Value equal to "local",
		/// compared exactly and case-sensitively.
		/// </summary>
		public Alias GetLocalAlias()
		{
			return dbContext.Aliases.Single(i => i.Value.Equals("local"));
		}

		/// <summary>
		/// A null search makes Contains throw ArgumentNullException on the first alias that has a
		/// value. An empty search matches every alias with a non-null value or description.
		/// </summary>
		public IEnumerable<Alias> Search(string search)
		{
			// Null checks keep Contains from failing on aliases without a value or description;
			// matching ignores case, in memory, as the values are stored encrypted.
			return dbContext.Aliases.AsEnumerable().Where(
				m => (m.Value != null && m.Value.Contains(search, System.StringComparison.OrdinalIgnoreCase)) || (m.Description != null && m.Description.Contains(search, System.StringComparison.OrdinalIgnoreCase))
				)
				.ToList();
		}

		public Alias GetById(int AliasId)
		{
			return dbContext.Aliases.Single(m => m.Id == AliasId);
		}

		public void Add(Alias alias)
		{
			dbContext.Aliases.Add(alias);
		}

		/// <summary>
		/// Loads the tracked alias and overwrites both fields, so passing null clears them. Update
		/// then marks the whole entity as modified, and an unknown id throws from Single.
		/// </summary>
		public void Update(int id, string value, string description)
		{
			var alias = dbContext.Aliases.Single(m => m.Id == id);
			alias.Value = value;
			alias.Description = description;
			dbContext.Update(alias);
		}

		/// <summary>
		/// Throws when no alias has this id, rather than doing nothing.
		/// </summary>
		public void DeleteById(int id)
		{
			var alias = dbContext.Aliases.Single(m => m.Id == id);
			dbContext.Aliases.Remove(alias);
		}
	}
}
