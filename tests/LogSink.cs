using System.Collections.Concurrent;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Tests
{
    /// <summary>
    /// Keeps the rendered log messages so a test can read what was logged.
    /// </summary>
    public class LogSink : ILogEventSink
    {
        public ConcurrentQueue<string> Messages { get; } = new ConcurrentQueue<string>();

        public void Emit(LogEvent logEvent) => Messages.Enqueue(logEvent.RenderMessage());

        public ILogger Logger() => new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Sink(this).CreateLogger();
    }
}
