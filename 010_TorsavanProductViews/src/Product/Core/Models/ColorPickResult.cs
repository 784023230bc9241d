namespace Torsavan.Product.Core.Models;

/// <summary>
/// A colour picked in the colour picker: its hex, which colour it is for (fill, line, text ...),
/// the theme slot (1..10) and brightness when a theme colour was picked, the fill alpha when
/// given, and whether the pick is final (Commit) rather than a hover preview.
/// </summary>
public sealed record ColorPickResult(
    string Hex,
    string ColorType,
    int? ThemeColorIndex,
    float? Brightness,
    float? Alpha,
    bool Commit);
