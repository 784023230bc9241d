/*
 * Implements the animation source by late binding on the raw COM object beneath a NetOffice slide.
 * Each sequence operation resolves TimeLine.MainSequence afresh through GetMainSequence. Effect
 * and timing operations work on objects returned by earlier calls. Every access is dispatched by
 * member name with Type.InvokeMember, and only the slide object is held between calls.
 */
using System.Reflection;
using OfficePlatform.Contracts;

namespace OfficePlatform.Implementation.NetOffice.Slide;

/// <summary>
/// Production implementation of <see cref="ISlideAnimationsComSource"/>.
///
/// <para>
/// Every call uses late-binding via <see cref="Type.InvokeMember(string, BindingFlags, Binder, object, object[])"/>
/// on <c>Slide.TimeLine.MainSequence</c>.
/// The <c>MsoAnimEffectType</c> and <c>MsoAnimTriggerType</c> integer constant values are
/// passed directly; they are stable Office-API constants.
/// </para>
/// </summary>
internal sealed class NetOfficeSlideAnimationsComSource : ISlideAnimationsComSource
{
    private readonly object _slideCom;

    internal NetOfficeSlideAnimationsComSource(global::NetOffice.PowerPointApi.Slide slide)
    {
        // Casting a null slide yields null, and the null-conditional then gives null, which the
        // next line turns into ArgumentNullException; a slide whose UnderlyingObject is null fails
        // the same way.
        var com = ((global::NetOffice.COMObject)slide)?.UnderlyingObject;
        _slideCom = com ?? throw new ArgumentNullException(nameof(slide));
    }

    public int GetMainSequenceCount()
        => (int)GetProperty(GetMainSequence(), "Count");

    /// <summary>
    /// The one-based index is passed to the sequence's Item member, which matches the indexes that
    /// ClearMainSequence walks downward.
    /// </summary>
    public object GetMainSequenceEffect(int oneBasedIndex)
        => Invoke(GetMainSequence(), "Item", oneBasedIndex);

    public void DeleteEffect(object effect)
        => Invoke(effect, "Delete");

    /// <summary>
    /// Effect, level and trigger are forwarded as plain integers in that order after the shape's
    /// COM object.
    /// </summary>
    public object AddEffect(object shapeCom, int effectType, int level, int trigger)
        => Invoke(GetMainSequence(), "AddEffect", shapeCom, effectType, level, trigger);

    public object GetEffectTiming(object effect)
        => GetProperty(effect, "Timing");

    public void SetTimingDuration(object timing, float duration)
        => SetProperty(timing, "Duration", duration);

    public void SetTimingDelay(object timing, float delay)
        => SetProperty(timing, "TriggerDelayTime", delay);

    /// <summary>
    /// The casts require a NetOfficeShape whose NativeShape is a NetOffice COMObject; any other
    /// IShape makes this throw InvalidCastException.
    /// </summary>
    public object GetShapeCom(IShape shape)
        => ((global::NetOffice.COMObject)((NetOfficeShape)shape).NativeShape).UnderlyingObject;

    // -------------------------------------------------------------------------
    // Late-binding helpers
    // -------------------------------------------------------------------------

    private object GetMainSequence()
    {
        // The timeline and main sequence are read again on every call instead of being kept, so
        // each operation sees the sequence as it is at that moment.
        var timeLine = GetProperty(_slideCom, "TimeLine");
        return GetProperty(timeLine, "MainSequence");
    }

    private static object GetProperty(object obj, string name)
        => obj.GetType().InvokeMember(
            name,
            BindingFlags.GetProperty,
            null,
            obj,
            null);

    private static void SetProperty(object obj, string name, object value)
        => obj.GetType().InvokeMember(
            name,
            BindingFlags.SetProperty,
            null,
            obj,
            [value]);

    /// <summary>
    /// Arguments are forwarded as given; with no extra arguments, params supplies an empty array,
    /// which calls the member without arguments.
    /// </summary>
    private static object Invoke(object obj, string method, params object[] args)
        => obj.GetType().InvokeMember(
            method,
            BindingFlags.InvokeMethod,
            null,
            obj,
            args);
}
