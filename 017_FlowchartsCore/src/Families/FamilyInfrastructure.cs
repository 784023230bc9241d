using System.Text.Json;
using System.Text.Json.Serialization;
using Torsavan.Product.Core.FeatureFlags;
using Serilog;

namespace Flowcharts.Core.Families;

/// The one place a family's visibility flag is read.
///
/// A diagram type nothing creates shows nobody a menu, a ribbon group, or a markup item. A flag off
/// is the kill switch, so a family that turns out to be wrong can be withdrawn without shipping.
///
/// An internal audience with the host's force-on policy turns the family on whatever the flag says.
/// Otherwise the flag decides. Once on, the family stays on until PowerPoint restarts.
public sealed class DiagramFamilySwitch : IDisposable
{
    private readonly IFeatureFlags _flags;
    private readonly Func<bool> _isInternalAudience;
    private readonly Func<bool> _forceOn;
    private int _on; // 0 or 1, read and written with Volatile and Interlocked; set once

    /// <param name="flagKey">The flag that turns the family on.</param>
    /// <param name="isInternalAudience">Whether this is an internal audience.</param>
    /// <param name="forceOn">A policy decision from the host.</param>
    public DiagramFamilySwitch(
        IFeatureFlags flags,
        string flagKey,
        Func<bool> isInternalAudience,
        Func<bool> forceOn)
    {
        _flags = flags ?? throw new ArgumentNullException(nameof(flags));
        ArgumentException.ThrowIfNullOrWhiteSpace(flagKey);

        FlagKey = flagKey;
        _isInternalAudience = isInternalAudience ?? throw new ArgumentNullException(nameof(isInternalAudience));
        _forceOn = forceOn ?? throw new ArgumentNullException(nameof(forceOn));

        // Subscribing before the first evaluation means an answer that lands in between is still
        // caught; a later answer only re-runs Evaluate, which returns at once once latched.
        _flags.AnswerChanged += OnAnswerChanged;
        // If the flags have not answered yet, OnAnswerChanged catches up when they do.
        Evaluate("at start");
    }

    public string FlagKey { get; }

    /// <summary>True once the flag or the backstop has answered on, and until PowerPoint restarts.</summary>
    public bool IsOn => Volatile.Read(ref _on) == 1;

    /// <summary>
    /// Fires once, on the thread the answer arrived on, after IsOn is true. A handler that blocks
    /// stalls the caller that read the flag, so it must offload such work.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// The dev panel's re-read. It can only turn the family on; a family already on stays on until
    /// PowerPoint restarts.
    /// </summary>
    public void Refresh()
    {
        // Only where the panel could still have changed the answer. A family already on has
        // nothing left to ask.
        if (IsOn)
        {
            // While latched, the force-on backstop is the one case that still goes on to Evaluate,
            // and Evaluate returns at once because IsOn is true, so the outcome is the same either
            // way.
            if (!_isInternalAudience() || !_forceOn())
            {
                Log.Information("[FamilySwitch] {FlagKey} stays on until PowerPoint restarts", FlagKey);
                return;
            }
        }

        Evaluate("by the dev panel");
    }

    public void Dispose() => _flags.AnswerChanged -= OnAnswerChanged;

    private void OnAnswerChanged(object? sender, EventArgs e) =>
        Evaluate("by its setting, read on a flag answer");

    /// <summary>
    /// The force-on check runs before the flag, so an internal audience under the policy never
    /// reads the flag at all and a failing flag read cannot keep it off.
    /// </summary>
    private void Evaluate(string forcedWhen)
    {
        if (IsOn)
        {
            return; // latched; nothing turns it back off
        }

        // Both delegates are called on every evaluation; they are not cached, so a policy that
        // changes after construction is seen on the next answer or refresh.
        if (_isInternalAudience() && _forceOn())
        {
            Latch("forced on " + forcedWhen);
        }
        else if (ReadFlag())
        {
            Latch("flag " + FlagKey + " read on");
        }
    }

    private bool ReadFlag()
    {
        try
        {
            return _flags.IsOn(FlagKey);
        }
        catch (Exception ex)
        {
            // The switch degrades to off rather than failing the install, and off hides the family,
            // which is the safe side of this one.
            Log.Warning(ex, "[FamilySwitch] Reading flag {FlagKey} failed; it stays off", FlagKey);
            // A failed read is not remembered: the next flag answer or refresh reads the flag
            // again.
            return false;
        }
    }

    private void Latch(string reason)
    {
        // First writer wins; a race between two evaluations does not raise the event twice.
        if (Interlocked.Exchange(ref _on, 1) == 1)
        {
            return;
        }

        Log.Information("[FamilySwitch] {FlagKey} on until PowerPoint restarts ({Reason})", FlagKey, reason);

        // The delegate is copied once, so a handler that unsubscribes while the event is being
        // raised does not change the list being walked.
        var handlers = Changed;
        if (handlers is null)
        {
            return;
        }

        // Each handler is called on its own so one exception cannot stop the rest; with a plain
        // Invoke the first throw would skip every later handler.
        foreach (var subscriber in handlers.GetInvocationList())
        {
            try
            {
                ((EventHandler)subscriber)(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // One subscriber failing does not hide the family from the others.
                Log.Warning(ex, "[FamilySwitch] A Changed handler for {FlagKey} failed", FlagKey);
            }
        }
    }
}

/// <summary>
/// The selection, slide, and parameter a family action runs on, and the way it reports that it
/// changed the drawing.
/// </summary>
public sealed class FamilyActionContext
{
    private readonly Action _markMutation;

    public FamilyActionContext(
        IReadOnlyList<string> selectedNames,
        string slideId,
        string? parameter,
        Action markMutation)
    {
        // The list is kept by reference, not copied, so the caller must not change it while an
        // action runs.
        SelectedNames = selectedNames ?? throw new ArgumentNullException(nameof(selectedNames));
        SlideId = slideId ?? throw new ArgumentNullException(nameof(slideId));
        Parameter = parameter;
        _markMutation = markMutation ?? throw new ArgumentNullException(nameof(markMutation));
    }

    public IReadOnlyList<string> SelectedNames { get; }

    public string SlideId { get; }

    public string? Parameter { get; }

    public void MarkMutation() => _markMutation();
}
