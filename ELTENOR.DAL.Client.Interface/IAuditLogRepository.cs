/*
 * Declares the audit log contract: entries for the start, each chunk and the end of a transfer,
 * plus error, info and debug entries. Each entry can point to another record through the optional
 * relatedTo name and relatedToId. Entries can be read all at once or a page at a time with skip
 * and take.
 */
using ELTENOR.Database.Client.Entities;
using System;
using System.Collections.Generic;

namespace ELTENOR.DAL.Client.Interface
{
    public interface IAuditLogRepository
    {
        AuditLogType GetAuditLogType(string value);

        void AddTransferAuditLog(string fileType, string sender, string logIdentifer, string relatedTo = null, int? relatedToId = null);

        void AddChunkAuditLog(string logIdentifer, string relatedTo = null, int? relatedToId = null);

        void AddEndTransferAuditLog(string logIdentifer, bool successful, string relatedTo = null, int? relatedToId = null);

        string BuildExceptionMessage(Exception ex);

        void ErrorAuditLog(string logIdentifer, string error, string relatedTo = null, int? relatedToId = null);

        void InfoAuditLog(string message, string relatedTo = null, int? relatedToId = null);

        void DebugAuditLog(string message, string relatedTo = null, int? relatedToId = null);

        IEnumerable<AuditLog> Get(int skip, int take);

        IEnumerable<AuditLog> Get();
    }
}
