/*
 * Checks the Serilog sink that writes to the debug viewer's named pipe. The first test plays the
 * viewer: it opens the inbound pipe server, logs one warning and reads back one line of '|'
 * separated fields. The second test logs with no server and only requires that nothing throws.
 */
using System.IO.Pipes;
using Serilog;
using Torsavan.Logging;
using Xunit;

namespace Torsavan.Tests.Logging;

public class DebugViewerSinkTests
{
    [Fact]
    public async Task Events_reach_the_debug_viewer_pipe_as_seven_fields()
    {
        using var server = new NamedPipeServerStream(NamedPipeSink.PipeName, PipeDirection.In, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The wait starts before the logger exists, so the server is already accepting when the
        // sink tries to connect on its write.
        var connected = server.WaitForConnectionAsync();
        // Disposing the logger at the block's end lets the sink finish its write before the pipe
        // is read.
        using (var log = new LoggerConfiguration().WriteTo.TorsavanDebugViewer("tests").CreateLogger())
        {
            log.ForContext("Category", "Layout").Warning("moved {Count} | shapes", 3);
        }
        await connected.WaitAsync(TimeSpan.FromSeconds(5));
        using var reader = new StreamReader(server);
        var fields = (await reader.ReadLineAsync())!.Split('|');

        Assert.Equal(7, fields.Length);
        // The '|' inside the message comes back as '¦', so splitting still gives exactly seven
        // fields. The last field is empty for this event, which carries no exception. Fields 1 and
        // 2 are not checked.
        Assert.Equal(["WARNING", "tests", "Layout", "moved 3 ¦ shapes", ""],
            new[] { fields[0], fields[3], fields[4], fields[5], fields[6] });
    }

    [Fact]
    public void Logging_without_a_viewer_does_not_throw()
    {
        using var log = new LoggerConfiguration().WriteTo.TorsavanDebugViewer("tests").CreateLogger();
        log.Error(new InvalidOperationException("boom"), "nobody listens");
        log.Information("still fine");
    }
}
