namespace Torsavan.Layout.Routing;


/// <summary>
/// A geometric obstacle the router avoids: group frames, swim frames,
/// headers. Bounds are in graph coordinates.
/// </summary>
/// <param name="Id">An identifier for the keepout in diagnostics.</param>
/// <param name="Bounds">The keepout's rectangle in graph coordinates.</param>
public sealed record Keepout(string Id, Rect Bounds);
