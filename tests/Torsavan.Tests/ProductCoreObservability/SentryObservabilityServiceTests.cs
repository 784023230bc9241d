using System.Runtime.Loader;
using System.Text;
using Torsavan.Product.Core.Observability;
using Xunit;

namespace Torsavan.Tests.ProductCoreObservability;

// SentrySdk is process-wide: every test that reaches it runs in this one collection, one at a time.
[Collection("SentrySdk")]
public class SentryObservabilityServiceTests
{
    [Fact]
    public async Task CapturedExceptionAndMessageReachSentryWithEmailsScrubbed()
    {
        await using var sentry = new StandInSentry();
        var service = new SentryObservabilityService();
        // The Layer option comes back as the "layer" tag on sent events.
        service.Init(new ObservabilityOptions { Dsn = sentry.Dsn, Environment = "test", Layer = "core" });

        // The address is placed in both the message and the data, so the scrub must reach
        // breadcrumb data too.
        service.AddBreadcrumb(new ObservabilityBreadcrumb
        {
            Message = "opened by ann@example.com",
            Category = "pane",
            Data = new Dictionary<string, object?> { ["owner"] = "bob@example.org" },
        });
        service.CaptureException(
            new InvalidOperationException("no licence for ann@example.com"),
            new Dictionary<string, object> { ["account"] = "bob@example.org" });
        service.CaptureMessage(
            "sign-in failed for ann@example.com",
            ObservabilitySeverity.Warning,
            context: null,
            tags: new Dictionary<string, string> { ["step"] = "sign-in" },
            attachments: [new ObservabilityAttachment(Encoding.UTF8.GetBytes("log"), "pane.log", "text/plain")]);
        // Shutdown comes before polling so queued envelopes are sent.
        service.Shutdown();

        // Waits for both events and the attachment, since they can arrive in separate envelopes.
        var items = await sentry.ItemsAsync(i => i.OfType("event").Count() == 2 && i.OfType("attachment").Any());
        var events = items.OfType("event").Select(e => e["payload"]!).ToList();
        Assert.Equal(2, events.Count);
        // The whole payload of each event is searched, so no field may keep an address.
        Assert.All(events, e => Assert.DoesNotContain("@example", e.ToJsonString()));
        Assert.Contains(events, e => e.ToJsonString().Contains("no licence for [email]"));
        // The captured message is the only event with a logentry; the exception event has none.
        var message = Assert.Single(events, e => e["logentry"] is not null);
        Assert.Equal("sign-in failed for [email]", (string?)message["logentry"]!["message"]);
        Assert.Equal("sign-in", (string?)message["tags"]!["step"]);
        Assert.Equal("core", (string?)message["tags"]!["layer"]);
        Assert.Equal("opened by [email]", (string?)message["breadcrumbs"]![0]!["message"]);
        Assert.Equal("pane.log", (string?)items.OfType("attachment").Single()["header"]!["filename"]);
    }

    [Fact]
    public async Task OperationRecordsNumbersTagsAndFailure()
    {
        await using var sentry = new StandInSentry();
        var service = new SentryObservabilityService();
        // A sample rate of 1.0 makes the operation be sent as a transaction.
        service.Init(new ObservabilityOptions { Dsn = sentry.Dsn, TracesSampleRate = 1.0, Layer = "core" });

        using (var operation = service.BeginOperation("layout", "task"))
        {
            operation.SetNumber("shapes", 12);
            // NaN is not sent, so "ratio" is missing from the measurements while "shapes" is kept.
            operation.SetNumber("ratio", double.NaN);
            operation.SetTag("kind", "flow");
            // Failing the operation before its dispose sets the trace status to internal_error.
            operation.Fail(new InvalidOperationException("stuck"));
        }

        service.Shutdown();

        var items = await sentry.ItemsAsync(i => i.OfType("transaction").Any());
        var transaction = items.OfType("transaction").Single()["payload"]!;
        Assert.Equal("layout", (string?)transaction["transaction"]);
        Assert.Equal(12, (double)transaction["measurements"]!["shapes"]!["value"]!);
        Assert.Null(transaction["measurements"]!["ratio"]);
        Assert.Equal("flow", (string?)transaction["tags"]!["kind"]);
        Assert.Equal("internal_error", (string?)transaction["contexts"]!["trace"]!["status"]);
    }

    [Fact]
    public async Task WithoutDsnTheServiceIsANoOp()
    {
        var sdkStarted = false;
        var reporters = new CrashReporters();
        // The injected start function records whether the SDK would be started.
        var service = new SentryObservabilityService(_ => { sdkStarted = true; return null!; }, reporters);

        // A whitespace DSN counts as no DSN, so every later call must do nothing and throw
        // nothing.
        service.Init(new ObservabilityOptions { Dsn = " " });

        service.AddBreadcrumb(new ObservabilityBreadcrumb { Message = "step" });
        service.CaptureException(new InvalidOperationException("boom"));
        service.CaptureMessage("hello", ObservabilitySeverity.Error, null, null, [new ObservabilityAttachment([1], "a.bin")]);
        service.SetUser("hash");
        service.SetTag("k", "v");
        service.EmitSample("sample", "metric", new Dictionary<string, double> { ["n"] = 1 });
        using (var operation = service.BeginOperation("op", "task"))
        {
            operation.Fail(new InvalidOperationException());
        }

        // Tracing still runs the delegate and passes its result through.
        Assert.Equal(7, await service.WithTraceAsync("trace", "task", () => Task.FromResult(7)));
        Assert.False(service.GetTraceHeaders().HasContent);
        service.Shutdown();

        Assert.False(sdkStarted);
        // The injected reporters were never made live for the default load context.
        Assert.False(reporters.IsLive(AssemblyLoadContext.Default));
    }

    [Fact]
    public async Task TraceHeadersAreEmptyWhenTracingIsOff()
    {
        // The service is never initialized, so tracing is off.
        var service = new SentryObservabilityService();

        // The shared Empty instance itself is returned, not a new empty one.
        Assert.Same(ObservabilityTraceHeaders.Empty, service.GetTraceHeaders());
        // Continuing from empty headers still runs the delegate and returns its 3.
        Assert.Equal(3, await service.ContinueTraceFromHeadersAsync(ObservabilityTraceHeaders.Empty, () => Task.FromResult(3)));
    }
}
