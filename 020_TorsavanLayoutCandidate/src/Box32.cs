namespace Torsavan.Layout.Candidate;

/// <summary>32-bit view of a solver box — the candidate model's coordinate space.</summary>
public readonly record struct Box32(float X, float Y, float Width, float Height);
