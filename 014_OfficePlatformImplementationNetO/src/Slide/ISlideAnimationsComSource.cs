using OfficePlatform.Contracts;

namespace OfficePlatform.Implementation.NetOffice.Slide;

/// <summary>
/// Seam over the slide's main animation sequence; effects and timings are opaque COM handles.
/// </summary>
internal interface ISlideAnimationsComSource
{
    int GetMainSequenceCount();
    object GetMainSequenceEffect(int oneBasedIndex);
    void DeleteEffect(object effect);
    /// <summary>effectType, level and trigger are Office's MsoAnim* codes.</summary>
    object AddEffect(object shapeCom, int effectType, int level, int trigger);
    object GetEffectTiming(object effect);
    void SetTimingDuration(object timing, float duration);
    void SetTimingDelay(object timing, float delay);
    object GetShapeCom(IShape shape);
}
