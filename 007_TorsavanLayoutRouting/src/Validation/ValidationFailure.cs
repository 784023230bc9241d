namespace Torsavan.Layout.Routing.Validation;

/// <summary>One internal validation failure, kept stable across validator orders.</summary>
internal sealed record ValidationFailure(string Code, string EdgeId, string Detail);
