/*
 * Stores and fetches DiagnosticScriptAudit rows on a shared DatabaseContext; Add only stages the
 * row for the caller to save.
 */
using ELTENOR.Database.Client;
using ELTENOR.Database.Client.Entities;
using System.Linq;

namespace ELTENOR.DAL.Client.Interface.Concrete
{
	public class DiagnosticScriptAuditRepository : IDiagnosticScriptAuditRepository
	{
		private readonly DatabaseContext dbContext;

		public DiagnosticScriptAuditRepository(DatabaseContext dbContext)
		{
			this.dbContext = dbContext;
		}

		public void Add(DiagnosticScriptAudit audit)
		{
			dbContext.DiagnosticScriptAudits.Add(audit);
		}

		/// <summary>
		/// Single throws when no audit has the given id.
		/// </summary>
		public DiagnosticScriptAudit Read(int id)
		{
			return dbContext.DiagnosticScriptAudits.Single(m => m.Id.Equals(id));
		}
	}
}
