using OfficePlatform.Contracts.ValueObjects;

namespace OfficePlatform.Implementation.NetOffice.Shape;

/// <summary>
/// Writes one area of a shape's look from its spec; each call leaves the other areas as they are.
/// </summary>
internal interface IShapePropertyWriter
{
    void ApplyFill(FillSpec spec);
    void ApplyLine(LineSpec spec);
    void ApplyText(TextSpec spec);
    void ApplyEffects(EffectsSpec spec);
}
