namespace Flowcharts;

public sealed partial class Connect
{
    /// <summary>How the slide's document reached the slide after a turn.</summary>
    private sealed record Drawn(string Engine, bool Applied, string? Refusal, string? Reason);

    /// <summary>
    /// Lays the slide's document out and draws it on the slide. The layout engine's host (016) is
    /// not in the build yet, so the document is kept and the layout is reported as not applied.
    /// </summary>
    private Task<Drawn> DrawDocumentAsync(string slideId, CancellationToken cancellation) =>
        Task.FromResult(new Drawn("none", false, "layout-unavailable", "The layout engine is not in this build."));
}
