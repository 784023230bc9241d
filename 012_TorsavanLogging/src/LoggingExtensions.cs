using Serilog;
using Serilog.Events;

namespace Torsavan.Logging;

public static class LoggingExtensions
{
    /// <summary>Adds the Torsavan DebugViewer sink to any Serilog pipeline.</summary>
    public static LoggerConfiguration TorsavanDebugViewer(
        this Serilog.Configuration.LoggerSinkConfiguration config,
        string source)
        => config.Sink(new NamedPipeSink(source));
}
