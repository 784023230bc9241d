/*
 * Adds and clears animation effects on one slide's main animation sequence by way of an
 * ISlideAnimationsComSource, which does all of the COM work. The controller itself only picks the
 * effect, level and trigger codes and decides the order of the calls. Each add first resolves the
 * shape's COM object and creates the effect, then reads the effect's timing object to set a
 * duration or a delay.
 */
using OfficePlatform.Contracts;

namespace OfficePlatform.Implementation.NetOffice.Slide;

internal sealed class AnimationController : ISlideAnimations
{
    /// <summary>
    /// These named integers go unchanged to AddEffect as the effect type, level and trigger
    /// arguments.
    /// </summary>
    private const int MsoAnimEffectAppear = 1;
    private const int MsoAnimEffectFade = 10;
    private const int MsoAnimTriggerOnPageClick = 1;
    private const int MsoAnimTriggerWithPrevious = 2;
    private const int MsoAnimLevelNone = 0;

    private readonly ISlideAnimationsComSource _source;

    /// <summary>
    /// Production constructor — wraps the given NetOffice slide.
    /// </summary>
    internal AnimationController(global::NetOffice.PowerPointApi.Slide slide)
    {
        if (slide is null)
        {
            throw new ArgumentNullException(nameof(slide));
        }

        _source = new NetOfficeSlideAnimationsComSource(slide);
    }

    /// <summary>
    /// Internal constructor for testing — accepts any animations COM source.
    /// </summary>
    internal AnimationController(ISlideAnimationsComSource source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
    }

    public int ClearMainSequence()
    {
        var count = _source.GetMainSequenceCount();
        // Deletes from the last index down to 1, so removing an effect never shifts the one-based
        // indexes still to be visited; with a count of 3 it deletes items 3, 2 and 1 in that
        // order.
        for (var i = count; i >= 1; i--)
        {
            try
            {
                var effect = _source.GetMainSequenceEffect(i);
                _source.DeleteEffect(effect);
            }
            catch
            {
                // Continue clearing remaining effects if one fails.
            }
        }

        // Returns the count read before deleting, so an effect whose lookup or delete threw and
        // was skipped is still included in the number.
        return count;
    }

    public void AddFadeOnClick(IShape shape, float durationSec)
    {
        var comShape = _source.GetShapeCom(shape);
        var effect = _source.AddEffect(comShape, MsoAnimEffectFade, MsoAnimLevelNone, MsoAnimTriggerOnPageClick);
        // Timing is fetched from the new effect, so the duration applies only to this effect.
        var timing = _source.GetEffectTiming(effect);
        _source.SetTimingDuration(timing, durationSec);
    }

    public void AddAppearWithPrevious(IShape shape, float delaySec)
    {
        var comShape = _source.GetShapeCom(shape);
        var effect = _source.AddEffect(comShape, MsoAnimEffectAppear, MsoAnimLevelNone, MsoAnimTriggerWithPrevious);
        // A delay of zero or less leaves the timing alone; only a positive delay fetches the
        // timing object and sets it.
        if (delaySec > 0)
        {
            var timing = _source.GetEffectTiming(effect);
            _source.SetTimingDelay(timing, delaySec);
        }
    }
}
