using OfficePlatform.Contracts.Specs;

namespace OfficePlatform.Contracts
{
    /// <summary>
    /// Adds shapes to a slide from their specs.
    /// </summary>
    public interface IShapeFactory
    {
        IShape AddAutoShape(AutoShapeSpec spec);
        IShape AddTextBox(TextBoxSpec spec);
        IShape AddPolyline(PolylineSpec spec);
        IShape AddBezier(BezierSpec spec);
        IShape AddLine(LineShapeSpec spec);
    }
}
