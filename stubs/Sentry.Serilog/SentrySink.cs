// Stand-in for the Sentry.Serilog sink package, which no registry here serves: only what
// Startup calls (WriteTo.Sentry, the two minimum levels, SetTag on the event), handing on to the
// Sentry 1.2.0 SDK, which sends the events.
using System;
using Sentry.Protocol;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Sentry.Serilog
{
    public class SentrySerilogOptions : SentryOptions
    {
        public LogEventLevel MinimumBreadcrumbLevel { get; set; } = LogEventLevel.Information;
        public LogEventLevel MinimumEventLevel { get; set; } = LogEventLevel.Error;
    }

    public class SentrySink : ILogEventSink, IDisposable
    {
        private readonly SentrySerilogOptions _options;
        private readonly IDisposable _sdk;

        public SentrySink(SentrySerilogOptions options)
        {
            _options = options;
            _sdk = SentrySdk.Init(options);
        }

        public void Emit(LogEvent logEvent)
        {
            var message = logEvent.RenderMessage();
            if (logEvent.Level >= _options.MinimumEventLevel)
            {
                // The SDK applies the options' BeforeSend before the event leaves
                SentrySdk.CaptureEvent(new SentryEvent(logEvent.Exception)
                {
                    Message = message,
                    Logger = "Serilog",
                    Level = ToSentryLevel(logEvent.Level)
                });
            }
            if (logEvent.Level >= _options.MinimumBreadcrumbLevel)
            {
                // Warning, Information and Debug events all become Info breadcrumbs in this stub,
                // whereas the Sentry.Serilog package gives each Serilog level its own breadcrumb
                // level.
                SentrySdk.AddBreadcrumb(message, "Serilog", null, null, logEvent.Level >= LogEventLevel.Error ? BreadcrumbLevel.Error : BreadcrumbLevel.Info);
            }
        }

        private static SentryLevel ToSentryLevel(LogEventLevel level)
        {
            switch (level)
            {
                case LogEventLevel.Fatal: return SentryLevel.Fatal;
                case LogEventLevel.Error: return SentryLevel.Error;
                case LogEventLevel.Warning: return SentryLevel.Warning;
                case LogEventLevel.Information: return SentryLevel.Info;
                default: return SentryLevel.Debug;
            }
        }

        public void Dispose()
        {
            _sdk.Dispose();
        }
    }

    public static class SentrySinkExtensions
    {
        public static LoggerConfiguration Sentry(this LoggerSinkConfiguration loggerConfiguration, Action<SentrySerilogOptions> configure)
        {
            var options = new SentrySerilogOptions();
            configure(options);
            return loggerConfiguration.Sink(new SentrySink(options));
        }

        public static void SetTag(this SentryEvent sentryEvent, string key, string value)
        {
            BaseScopeExtensions.SetTag(sentryEvent, key, value);
        }
    }
}
