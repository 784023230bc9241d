using System.Drawing;

namespace Flowcharts.Core.Families.Org.Layout;

/// <summary>
/// One placed card, as the layout decided it: an id into the tree, its level, the draw box in slide units, the avatar
/// diameter (0 means no avatar), and its wrapped lines.
/// </summary>
public sealed record OrgCard(string Id, int Level, RectangleF Box, float AvatarDiameter,
    IReadOnlyList<string> NameLines, IReadOnlyList<string> TitleLines, IReadOnlyList<string> FieldLines)
{
    /// <summary>True when the card carries an avatar.</summary>
    public bool Avatar => AvatarDiameter > 0;
}

/// <summary>A measured text extent, in points.</summary>
public readonly record struct OrgTextSize(float Width, float Height);
