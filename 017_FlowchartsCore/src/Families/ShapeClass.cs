namespace Flowcharts.Core.Families;

/// <summary>
/// Describes the runtime role of a concrete <see cref="Diagrams.Elements.Shape"/>
/// type: which family it belongs to, which optional protocols it implements,
/// and how it is identified in persisted JSON payloads.
/// </summary>
public readonly record struct ShapeClass(
    DiagramFamily Family,
    ShapeRoles Roles,
    string Prefix);
