/*
 * Sends each Serilog event as one pipe-delimited text line to a local named pipe, connecting as a
 * client only when needed. Emit does all its work under one lock: it reconnects if needed, formats
 * the line, then writes and flushes it. Any failure drops the connection so a later event can
 * retry. Reconnects happen at most once every two seconds, and each waits at most 100 ms.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Serilog.Core;
using Serilog.Events;

namespace Torsavan.Logging;

public sealed class NamedPipeSink : ILogEventSink, IDisposable
{
    public const string PipeName = "Torsavan_DebugLog";

    private readonly string _source;
    private NamedPipeClientStream? _pipe;
    private StreamWriter? _writer;
    private bool _disposed;
    private readonly object _lock = new();
    /// <summary>
    /// MinValue lets the first Emit try to connect at once.
    /// </summary>
    private DateTime _lastConnectAttempt = DateTime.MinValue;

    public NamedPipeSink(string source) => _source = source;

    public void Emit(LogEvent logEvent)
    {
        if (_disposed) return;

        try
        {
            lock (_lock)
            {
                EnsureConnected();
                // Still null when no reader is listening, so the event is dropped, not queued.
                if (_writer is null) return;

                // Resolve category
                var category = logEvent.Properties.TryGetValue("Category", out var catProp)
                    ? catProp.ToString().Trim('"')
                    : "";

                // Swapping the delimiter keeps a message from adding extra fields, and escaping
                // the exception's newlines keeps each event on one line.
                var message = logEvent.RenderMessage().Replace("|", "¦");
                var exception = logEvent.Exception?.ToString()
                                               ?.Replace("\r\n", "\\n")
                                               ?.Replace("\n", "\\n") ?? "";

                // level|threadId|tickTime|source|category|message|exception
                var line = string.Join("|",
                    logEvent.Level.ToString().ToUpperInvariant(),
                    Environment.CurrentManagedThreadId,
                    logEvent.Timestamp.UtcDateTime.Ticks,
                    _source,
                    category,
                    message,
                    exception);

                _writer.WriteLine(line);
                _writer.Flush();
            }
        }
        catch
        {
            DisconnectQuietly();
        }
    }

    private void EnsureConnected()
    {
        if (_pipe?.IsConnected == true) return;
        // Throttles retries so a missing reader adds the 100 ms wait at most once per two seconds.
        if ((DateTime.UtcNow - _lastConnectAttempt).TotalSeconds < 2) return;

        _lastConnectAttempt = DateTime.UtcNow;
        // Clears a broken pipe and writer before a new one is built.
        DisconnectQuietly();

        try
        {
            var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.Asynchronous);
            pipe.Connect(100);
            _pipe = pipe;
            _writer = new StreamWriter(pipe, Encoding.UTF8) { AutoFlush = true };
        }
        catch (TimeoutException) { }
        catch { DisconnectQuietly(); }
    }

    private void DisconnectQuietly()
    {
        try { _writer?.Dispose(); } catch { }
        try { _pipe?.Dispose(); } catch { }
        _writer = null;
        _pipe = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before taking the lock so Emit calls that start after this point return early.
        _disposed = true;
        lock (_lock) DisconnectQuietly();
    }
}
