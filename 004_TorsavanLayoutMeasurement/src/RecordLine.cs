namespace Torsavan.Layout.Measurement;

/// <summary>One measured line: its 1-based start and its length in code units of the written text,
/// and its ink box, null where the line has no ink.</summary>
public sealed record RecordLine(long Start, long Length, Box? InkBox);
