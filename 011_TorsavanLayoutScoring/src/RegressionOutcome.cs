namespace Torsavan.Layout.Scoring;

/// <summary>
/// The regression gate's answer: the score outcome plus whether the run carried its
/// bounded measurement record (R15). An accepted score without that record carries
/// <see cref="ScoreRejection.MissingMeasurement"/> as its fresh-mode status; a rejected
/// score carries its own rejection.
/// </summary>
internal readonly record struct RegressionOutcome(ScoreOutcome Outcome, ScoreRejection FreshModeStatus);
