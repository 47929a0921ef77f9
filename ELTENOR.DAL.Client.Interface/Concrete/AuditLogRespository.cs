/*
 * Writes audit entries as AuditLog rows, each tagged with the AuditLogType whose Value equals the
 * name of a TYPES member. Error, info and debug entries are also sent to the Serilog static
 * logger. The three transfer methods record the start, each chunk and the end of one transfer
 * under a shared log identifier. Every add method looks up its type row first, so a missing type
 * row leads to a NullReferenceException on .Id. Rows are only staged on the context for the caller
 * to save.
 */
using ELTENOR.Database.Client;
using ELTENOR.Database.Client.Entities;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ELTENOR.DAL.Client.Interface.Concrete
{
	public class AuditLogRespository : IAuditLogRepository
	{
		/// <summary>
		/// Member names must match AuditLogType.Value strings exactly, because the lookups compare
		/// them through ToString; for example, TYPES.ERROR finds the row whose Value is "ERROR".
		/// </summary>
		public enum TYPES
		{
			TRANSFER,
			ERROR,
			INFO,
			DEBUG
		}

		private DatabaseContext DbContext;

		public AuditLogRespository(DatabaseContext dbContext)
		{
			DbContext = dbContext;
		}

		/// <summary>
		/// Returns null when no type matches and throws when more than one does.
		/// </summary>
		public AuditLogType GetAuditLogType(string value)
		{
			return DbContext.AuditLogTypes.SingleOrDefault(m => m.Value == value);
		}

		public void AddTransferAuditLog(string fileType, string sender, string logIdentifer, string relatedTo = null, int? relatedToId = null)
		{
			// Timestamps are taken in UTC. The message embeds the sender and file type so the
			// start of a transfer can be read without joining other rows.
			var auditLogTypeId = GetAuditLogType(TYPES.TRANSFER.ToString()).Id;
			var auditLog = new AuditLog
			{
				LogIdentifer = logIdentifer,
				Timestamp = System.DateTime.UtcNow,
				Message = "Starting TRANSFER from sender " + sender + " with file type " + fileType,
				AuditLogTypeId = auditLogTypeId,
				RelatedTo = relatedTo,
				RelatedToId = relatedToId
			};

			DbContext.AuditLogs.Add(auditLog);
		}

		/// <summary>
		/// The log identifier doubles as the file name in the message text.
		/// </summary>
		public void AddChunkAuditLog(string logIdentifer, string relatedTo = null, int? relatedToId = null)
		{
			var auditLogTypeId = GetAuditLogType(TYPES.TRANSFER.ToString()).Id;
			var auditLog = new AuditLog
			{
				LogIdentifer = logIdentifer,
				Timestamp = System.DateTime.UtcNow,
				Message = "Processed chunk for file " + logIdentifer,
				AuditLogTypeId = auditLogTypeId,
				RelatedTo = relatedTo,
				RelatedToId = relatedToId
			};

			DbContext.AuditLogs.Add(auditLog);
		}

		public void AddEndTransferAuditLog(string logIdentifer, bool successful, string relatedTo = null, int? relatedToId = null)
		{
			var auditLogTypeId = GetAuditLogType(TYPES.TRANSFER.ToString()).Id;
			var auditLog = new AuditLog
			{
				LogIdentifer = logIdentifer,
				Timestamp = System.DateTime.UtcNow,
				Message = successful ? "Successfully transfered file " + logIdentifer : "Failed to transfer file " + logIdentifer,
				AuditLogTypeId = auditLogTypeId,
				RelatedTo = relatedTo,
				RelatedToId = relatedToId
			};

			DbContext.AuditLogs.Add(auditLog);
		}

		/// <summary>
		/// Only the first InnerException is appended, so deeper nested exceptions are left out of
		/// the text.
		/// </summary>
		public string BuildExceptionMessage(Exception ex)
		{
			var output = ex.Message + System.Environment.NewLine + ex.StackTrace;

			if (ex.InnerException != null)
			{
				output += System.Environment.NewLine + ex.InnerException.Message + System.Environment.NewLine + ex.InnerException.StackTrace;
			}

			return output;
		}

		/// <summary>
		/// Serilog gets the error before the database lookup, so the message is still logged if the
		/// type lookup throws.
		/// </summary>
		public void ErrorAuditLog(string logIdentifer, string error, string relatedTo = null, int? relatedToId = null)
		{
			Log.Error(error + " - " + logIdentifer);

			var auditLogTypeId = GetAuditLogType(TYPES.ERROR.ToString()).Id;
			var auditLog = new AuditLog
			{
				LogIdentifer = logIdentifer,
				Timestamp = System.DateTime.UtcNow,
				Message = "Erorr has occurred " + error,
				AuditLogTypeId = auditLogTypeId,
				RelatedTo = relatedTo,
				RelatedToId = relatedToId
			};

			DbContext.AuditLogs.Add(auditLog);
		}

		/// <summary>
		/// A null message goes to Serilog as an empty string but is stored as null in the row.
		/// </summary>
		public void InfoAuditLog(string message, string relatedTo = null, int? relatedToId = null)
		{
			Log.Information(message != null ? message : "");

			var auditLogTypeId = GetAuditLogType(TYPES.INFO.ToString()).Id;
			var auditLog = new AuditLog
			{
				LogIdentifer = null,
				Timestamp = System.DateTime.UtcNow,
				Message = message,
				AuditLogTypeId = auditLogTypeId,
				RelatedTo = relatedTo,
				RelatedToId = relatedToId
			};

			DbContext.AuditLogs.Add(auditLog);
		}

		/// <summary>
		/// Serilog always gets the message. A database row is added only when the EnableDebugLog
		/// setting converts to true; Convert.ToBoolean accepts "true" or "false" in any case and
		/// throws FormatException on other text.
		/// </summary>
		public void DebugAuditLog(string message, string relatedTo = null, int? relatedToId = null)
		{
			Log.Debug(message != null ? message : "");

			var settingRepository = new SettingRepository(DbContext);
			var debugEnabled = System.Convert.ToBoolean(settingRepository.GetSetting("EnableDebugLog").Value);
			if (!debugEnabled) return;

			var auditLogTypeId = GetAuditLogType(TYPES.DEBUG.ToString()).Id;
			var auditLog = new AuditLog
			{
				LogIdentifer = null,
				Timestamp = System.DateTime.UtcNow,
				Message = message,
				AuditLogTypeId = auditLogTypeId,
				RelatedTo = relatedTo,
				RelatedToId = relatedToId
			};

			DbContext.AuditLogs.Add(auditLog);
		}

		/// <summary>
		/// Pages the rows without any ordering, so they come in whatever order the database
		/// returns. For example, skip 20 and take 10 yields rows 21 to 30 of that order.
		/// </summary>
		public IEnumerable<AuditLog> Get(int skip, int take)
		{
			return DbContext.AuditLogs.Skip(skip).Take(take);
		}

		public IEnumerable<AuditLog> Get()
		{
			return DbContext.AuditLogs;
		}
	}
}
