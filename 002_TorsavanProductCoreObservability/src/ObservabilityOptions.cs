namespace Torsavan.Product.Core.Observability;

/// <summary>
/// Settings for <see cref="IObservabilityService.Init"/>. With no <see cref="Dsn"/> nothing is sent.
/// </summary>
public sealed class ObservabilityOptions
{
    public string? Dsn { get; set; }

    public string? Environment { get; set; }

    public string? Release { get; set; }

    public string? Dist { get; set; }

    public bool Debug { get; set; }

    /// <summary>Share of transactions sent; null leaves tracing off.</summary>
    public double? TracesSampleRate { get; set; }

    public bool AutoCaptureUnhandledExceptions { get; set; } = true;

    public bool AutoCaptureUnobservedTaskExceptions { get; set; } = true;

    /// <summary>Folder where unsent envelopes wait for the next run; none when empty.</summary>
    public string? CacheDirectoryPath { get; set; }

    /// <summary>Tagged on every event as <c>layer</c>.</summary>
    public string Layer { get; set; } = string.Empty;

    /// <summary>Tagged on every event as <c>product</c> when set.</summary>
    public string? Product { get; set; }

    /// <summary>
    /// Whether this host reports crashes no live load context owns (see <see cref="SentryCrashOwnership"/>).
    /// </summary>
    public bool KeepsUnattributedCrashes { get; set; }
}
