using Microsoft.Win32;
using Serilog;

namespace Torsavan.Product.Core.Helpers;

/// <summary>
/// Whether the Office UI is dark, so overlays pick their light or dark colours.
/// </summary>
public static class ThemeHelper
{
    private const string OfficeThemeKey = @"Software\Microsoft\Office\16.0\Common";
    private const string WindowsThemeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>
    /// Office's "UI Theme": 3 (dark grey) and 4 (black) are dark; 6 follows Windows' app theme;
    /// anything else, or an unreadable registry, is light.
    /// </summary>
    public static bool IsDarkMode()
    {
        try
        {
            var officeTheme = Registry.CurrentUser.OpenSubKey(OfficeThemeKey)?.GetValue("UI Theme") as int?;
            if (officeTheme == 6)
                return Registry.CurrentUser.OpenSubKey(WindowsThemeKey)?.GetValue("AppsUseLightTheme") as int? == 0;
            return officeTheme is 3 or 4;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[ThemeHelper] theme read failed — light");
            return false;
        }
    }
}
