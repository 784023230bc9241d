namespace Flowcharts.Core.ZOrder;

/// <summary>One recognizable shape's floor mark, resolved against a baseline snapshot.</summary>
public readonly record struct FloorMarkWrite(string Name, bool Marked);
