using System.Drawing;
using System.Globalization;
using System.Xml.Linq;

namespace Torsavan.Product.Core.Helpers;

/// <summary>
/// Reads a stroke icon's SVG (Lucide style: path, circle, ellipse, rect, line, polyline, polygon)
/// into elements, with the width of its view box, which callers divide the drawn width by.
/// </summary>
public static class SvgStrokeElementParser
{
    /// <summary>View-box width when the SVG states neither viewBox nor width (Lucide's 24).</summary>
    private const float DefaultViewBoxWidth = 24f;

    /// <summary>Parses the SVG; throws on malformed XML. Unknown elements are skipped.</summary>
    public static (IReadOnlyList<SvgStrokeElement> Elements, float ViewBoxWidth) Parse(string svg)
    {
        var root = XElement.Parse(svg);
        var elements = new List<SvgStrokeElement>();
        foreach (var e in root.Descendants())
        {
            double A(string name, double fallback = 0) => Number((string?)e.Attribute(name), fallback);
            switch (e.Name.LocalName)
            {
                case "path" when e.Attribute("d") is { } d:
                    elements.Add(new SvgPathElement(d.Value));
                    break;
                case "circle":
                    elements.Add(new SvgCircleElement(A("cx"), A("cy"), A("r")));
                    break;
                case "ellipse":
                    elements.Add(new SvgEllipseElement(A("cx"), A("cy"), A("rx"), A("ry")));
                    break;
                case "rect":
                    // A missing radius takes the other one's value, as SVG specifies.
                    var rx = e.Attribute("rx") is null ? A("ry") : A("rx");
                    var ry = e.Attribute("ry") is null ? rx : A("ry");
                    elements.Add(new SvgRectElement(A("x"), A("y"), A("width"), A("height"), rx, ry));
                    break;
                case "line":
                    elements.Add(new SvgLineElement(A("x1"), A("y1"), A("x2"), A("y2")));
                    break;
                case "polyline":
                case "polygon":
                    elements.Add(new SvgPolylineElement(Points((string?)e.Attribute("points")), e.Name.LocalName == "polygon"));
                    break;
            }
        }
        return (elements, ViewBoxWidth(root));
    }

    private static float ViewBoxWidth(XElement root)
    {
        var viewBox = Numbers((string?)root.Attribute("viewBox"));
        if (viewBox.Count == 4)
            return (float)viewBox[2];
        return (float)Number((string?)root.Attribute("width"), DefaultViewBoxWidth);
    }

    private static IReadOnlyList<PointF> Points(string? text)
    {
        var numbers = Numbers(text);
        var points = new List<PointF>(numbers.Count / 2);
        for (var i = 0; i + 1 < numbers.Count; i += 2)
            points.Add(new PointF((float)numbers[i], (float)numbers[i + 1]));
        return points;
    }

    private static List<double> Numbers(string? text)
    {
        var result = new List<double>();
        if (string.IsNullOrWhiteSpace(text))
            return result;
        foreach (var part in text.Split([' ', ',', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries))
            if (double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                result.Add(v);
        return result;
    }

    /// <summary>A length attribute; a trailing "px" is allowed, anything unreadable gives the fallback.</summary>
    private static double Number(string? text, double fallback) =>
        double.TryParse(text?.Trim().Replace("px", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
}
