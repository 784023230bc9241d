namespace BriviNia.Core.Models;

/// <summary>Describes an available launcher upgrade.</summary>
public record LauncherUpdate(
    string CurrentVersion,
    string NewVersion,
    bool IsDowngrade,
    string? WhatsNew = null);
