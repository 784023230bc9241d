namespace Flowcharts.Core.Models;

/// <summary>
/// Bit-exact snapshot of a lane's authored style override, captured before an upstream theme changed
/// so the exact original custom/theme-slot binding can be restored later.
/// </summary>
public sealed record LaneStyleSnapshot
{
    /// <summary>Theme slot index when the override was itself a theme token.</summary>
    public int? AccentSlot { get; init; }

    /// <summary>Exact JSON_CUSTOM fill; null when no custom fill was set.</summary>
    public int? CustomFillBgr { get; init; }

    /// <summary>Exact JSON_CUSTOM border; null when no custom border was set.</summary>
    public int? CustomBorderBgr { get; init; }

    /// <summary>Exact JSON_CUSTOM text color; null when no custom text color was set.</summary>
    public int? CustomTextBgr { get; init; }
}
