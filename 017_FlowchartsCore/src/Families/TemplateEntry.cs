namespace Flowcharts.Core.Families;

/// <summary>A template and the family it belongs to.</summary>
public sealed record TemplateEntry(string Id, DiagramFamily Family);
