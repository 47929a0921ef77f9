/*
 * Serilog sink that stores chosen log levels in the database's AuditLogs table. Each row holds the
 * event's UTC time and its rendered message plus any exception text. The levels come as a
 * comma-separated list matched against Serilog level names, ignoring case. Each written event
 * opens its own database context, finds the audit type named by the upper-cased level and saves
 * one row. A per-thread flag drops events raised while a row is being written, and failures go to
 * Serilog's SelfLog, not to the code that logged. The extension method adds the sink as
 * WriteTo.CustomAuditLogSink(levels).
 */
using System;
using System.Linq;
using ELTENOR.Database.Client;
using ELTENOR.Database.Client.Entities;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;

namespace ELTENOR.Sinks
{
    /// <summary>
    /// Writes each event whose level is named in DatabaseLoggingLevels (such as "Error,Fatal") as
    /// an AuditLog row of the matching type.
    /// </summary>
    public class CustomAuditLogSink : ILogEventSink
    {
        private readonly string[] _levels;

        /// <summary>
        /// Per thread, so a write in progress on one thread does not drop events logged on other
        /// threads.
        /// </summary>
        [ThreadStatic]
        private static bool _writing;

        public CustomAuditLogSink(string levels)
        {
            // For example, " Error, ,Fatal" gives ["Error", "Fatal"]. Null or "" gives an empty
            // array, so no event is written.
            _levels = (levels ?? "").Split(',').Select(m => m.Trim()).Where(m => m.Length > 0).ToArray();
        }

        public void Emit(LogEvent logEvent)
        {
            // Writing the row may log too; those events are not written again
            if (_writing || !_levels.Contains(logEvent.Level.ToString(), StringComparer.OrdinalIgnoreCase)) return;
            try
            {
                _writing = true;
                // Each event creates and disposes its own context, so one bad write cannot leave
                // state behind for the next.
                using var dbContext = new DatabaseContext.DataContextFactory(null).CreateDbContext(null);
                // For example, Warning becomes "WARNING". Single throws when no audit type, or
                // more than one, has that value, so no row is written and the error goes to
                // SelfLog.
                var typeName = logEvent.Level.ToString().ToUpper();
                var type = dbContext.AuditLogTypes.Single(m => m.Value == typeName);
                dbContext.AuditLogs.Add(new AuditLog
                {
                    AuditLogTypeId = type.Id,
                    Timestamp = logEvent.Timestamp.UtcDateTime,
                    Message = logEvent.RenderMessage() + (logEvent.Exception != null ? Environment.NewLine + logEvent.Exception : "")
                });
                dbContext.SaveChanges();
            }
            catch (Exception ex)
            {
                SelfLog.WriteLine("Unable to write audit log: {0}", ex);
            }
            finally
            {
                // Cleared in finally, so a failed write does not leave the thread muted for later
                // events.
                _writing = false;
            }
        }
    }

    public static class CustomAuditLogSinkExtensions
    {
        public static LoggerConfiguration CustomAuditLogSink(this LoggerSinkConfiguration loggerConfiguration, string levels)
        {
            return loggerConfiguration.Sink(new CustomAuditLogSink(levels));
        }
    }
}
