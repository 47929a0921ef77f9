/*
 * Audit log row with a type id, timestamp and message; RelatedTo names a related item and the
 * nullable RelatedToId can hold its id.
 */
using System;

namespace ELTENOR.Database.Client.Entities
{
    public class AuditLog
    {
        public int Id { get; set; }
        public int AuditLogTypeId { get; set; }
        public DateTime Timestamp { get; set; }
        public string Message { get; set; }
        public string LogIdentifer { get; set; }
        public string RelatedTo { get; set; }
        public int? RelatedToId { get; set; }
    }
}
