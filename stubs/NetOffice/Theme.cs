// Stand-in for NetOffice/PowerPoint: a presentation's slide master and its theme, whose colour scheme
// holds Office's default theme colours as plain data.
using NetOffice.OfficeApi;
using NetOffice.OfficeApi.Enums;

namespace NetOffice.PowerPointApi
{
    public class Master : COMObject
    {
        public OfficeTheme Theme { get; } = new OfficeTheme();
    }
}

namespace NetOffice.OfficeApi
{
    public class OfficeTheme : COMObject
    {
        public ThemeColorScheme ThemeColorScheme { get; } = new ThemeColorScheme();
    }

    public class ThemeColorScheme : COMObject
    {
        /// <summary>OLE colours (red in the low byte) of dark1, light1, dark2, light2, accent1 ... accent6, hyperlink, followed hyperlink.</summary>
        private readonly ThemeColor[] _colors =
        {
            new ThemeColor(0x000000), new ThemeColor(0xFFFFFF), new ThemeColor(0x6A5444), new ThemeColor(0xE6E6E7),
            new ThemeColor(0xC47244), new ThemeColor(0x317DED), new ThemeColor(0xA5A5A5), new ThemeColor(0x00C0FF),
            new ThemeColor(0xD59B5B), new ThemeColor(0x47AD70), new ThemeColor(0xC16305), new ThemeColor(0x724F95)
        };

        public ThemeColor Colors(MsoThemeColorSchemeIndex index) => _colors[(int)index - 1];
    }

    public class ThemeColor : COMObject
    {
        internal ThemeColor(int rgb) { RGB = rgb; }
        /// <summary>OLE colour: red in the low byte.</summary>
        public int RGB { get; set; }
    }
}
