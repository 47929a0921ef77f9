/*
 * Audit log type row pairing an Id with a Value, plus a nested TYPES enumeration of eight numbered
 * levels.
 */
namespace ELTENOR.Database.Client.Entities
{
    public class AuditLogType
    {
        public enum TYPES
        {
            TRANSFER = 0,
            ERROR = 1,
            INFO = 2,
            DEBUG = 3,
            VERBOSE = 4,
            /// <summary>
            /// Separate from INFO, which is 2.
            /// </summary>
            INFORMATION = 5,
            WARNING = 6,
            FATAL = 7
        }
        public int Id { get; set; }
        public string Value { get; set; }
    }
}
