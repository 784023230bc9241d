namespace Torsavan.Product.Core.Helpers;

/// <summary>Colour arithmetic behind the theme colour grid.</summary>
public static class ThemeColorGridHelper
{
    /// <summary>
    /// Applies an Office brightness (-1..1) to a colour: a positive value moves each channel
    /// toward white by that fraction (lumMod + lumOff), a negative one toward black (lumMod).
    /// </summary>
    public static (int R, int G, int B) ApplyBrightness(int r, int g, int b, float brightness)
    {
        brightness = Math.Clamp(brightness, -1f, 1f);
        return (Apply(r), Apply(g), Apply(b));

        int Apply(int c) => (int)MathF.Round(brightness >= 0f
            ? c + (255 - c) * brightness
            : c * (1f + brightness), MidpointRounding.AwayFromZero);
    }
}
