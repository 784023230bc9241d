namespace Torsavan.Product.Core.Services;

/// <summary>What came of drawing a new diagram: made, or failed with a reason code.</summary>
public sealed record NewDiagramOutcome(bool Created, string? FailureCode)
{
    /// <summary>A diagram that was not drawn, with the code saying why (e.g. <c>render_failed</c>).</summary>
    public static NewDiagramOutcome Failed(string failureCode) => new(false, failureCode);
}
