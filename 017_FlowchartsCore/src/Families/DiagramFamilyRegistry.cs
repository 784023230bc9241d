using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Serilog;

namespace Flowcharts.Core.Families;

/// <summary>
/// The one place that knows every registered diagram family. Readers work on an immutable
/// snapshot that is swapped on each registration, and a family that throws while being asked
/// is logged rather than allowed to fail the caller.
/// </summary>
public sealed class DiagramFamilyRegistry
{
    private const string RenderFailed = "render_failed";

    private readonly object _writeLock = new();

    /// <summary>
    /// Volatile so a reader picks up the latest snapshot without taking _writeLock. Every writer
    /// builds a whole new Snapshot under the lock and assigns it in one step.
    /// </summary>
    private volatile Snapshot _snapshot = Snapshot.Empty;

    /// <summary>
    /// Counts sessions. Switch handlers capture the value at registration and compare it before
    /// raising Changed.
    /// </summary>
    private int _session;

    public static DiagramFamilyRegistry Current { get; } = new();

    /// <summary>
    /// Raised when the switch of a family registered in the current session changes.
    /// BeginSession drops every subscriber.
    /// </summary>
    public event System.EventHandler Changed;

    /// <summary>
    /// Registers a family unless its id or one of its prefixes is already taken.
    /// </summary>
    public bool Register(DiagramFamily id, System.Func<IDiagramFamily> create, System.Func<bool> isOn)
    {
        return TryAdd(id, create, isOn, null);
    }

    /// <summary>
    /// The same registration driven by a switch: the family is on while the switch is, its flag
    /// key must match the switch's, and a change of the switch raises Changed for as long as the
    /// session it was registered in lasts.
    /// </summary>
    public bool Register(DiagramFamily id, System.Func<IDiagramFamily> create, DiagramFamilySwitch flagSwitch)
    {
        System.ArgumentNullException.ThrowIfNull(flagSwitch);
        if (TryAdd(id, create, () => flagSwitch.IsOn, flagSwitch.FlagKey) is false) return false;

        // Read after TryAdd has succeeded. A BeginSession that slips in between makes this handler
        // belong to the new session.
        var session = Volatile.Read(ref _session);
        // The handler is never detached from the switch. After a later BeginSession it stays
        // attached but does nothing, because of the session check.
        flagSwitch.Changed += (_, _) =>
        {
            // A switch registered in an earlier session no longer raises Changed.
            if (Volatile.Read(ref _session) == session) RaiseChanged(id);
        };
        return true;
    }

    /// <summary>
    /// Adds prefixes written by other add-ins to the set IsTorsavanShape matches. Empty entries
    /// are ignored.
    /// </summary>
    public void AddOtherAddInPrefixes(System.Collections.Generic.IEnumerable<string> prefixes)
    {
        System.ArgumentNullException.ThrowIfNull(prefixes);
        lock (_writeLock)
            _snapshot = _snapshot.WithOtherAddIns(System.Linq.Enumerable.Where(prefixes, p => !string.IsNullOrEmpty(p)));
    }

    /// <summary>
    /// The registered prefix that starts the name, with its owner and roles, or null.
    /// </summary>
    public System.Nullable<ShapeClass> Classify(string name)
    {
        // The volatile field is read once, so Match and the Prefixes index refer to the same
        // snapshot even if a registration swaps it in between.
        var snapshot = _snapshot;
        var i = snapshot.Match(name);
        if (i < 0) return null;
        var entry = snapshot.Prefixes[i];
        return new ShapeClass(entry.Owner.Family.Id, entry.Roles, entry.Prefix);
    }

    /// <summary>
    /// True when the name starts with a prefix of a switched-on family other than the flowchart
    /// family and that prefix marks a node or a container.
    /// </summary>
    public bool IsOtherFamilyFrame(string name)
    {
        var snapshot = _snapshot;
        var i = snapshot.Match(name);
        if (i < 0) return false;
        var entry = snapshot.Prefixes[i];
        // Only the longest matching prefix is checked. A name that matches a longer flowchart
        // prefix is never a frame, even when a shorter prefix of another family also matches.
        return entry.Owner.Family.Id is not DiagramFamily.Flowchart
            && (entry.Roles & (ShapeRoles.Node | ShapeRoles.Container)) != 0
            && entry.Owner.IsOn();
    }

    /// <summary>
    /// The switched-on family whose prefix starts the name, or null.
    /// </summary>
    public IDiagramFamily ForShape(string name)
    {
        var snapshot = _snapshot;
        var i = snapshot.Match(name);
        if (i < 0) return null;
        var entry = snapshot.Prefixes[i].Owner;
        // Match ignores the switch. A name whose longest prefix belongs to a family that is off
        // returns null, even if a shorter prefix of a family that is on also matches.
        return entry.IsOn() ? entry.Family : null;
    }

    /// <summary>
    /// True when the family is switched on. False for an unknown id.
    /// </summary>
    public bool IsOn(DiagramFamily id)
    {
        var entry = _snapshot.Find(id);
        return entry is not null && entry.IsOn();
    }

    /// <summary>
    /// The flag key of a registered family, or null for a family that was never registered.
    /// </summary>
    public string FlagKey(DiagramFamily id) => _snapshot.Find(id)?.Family.FlagKey;

    /// <summary>
    /// True when the name starts with a registered prefix or one added by AddOtherAddInPrefixes.
    /// </summary>
    public bool IsTorsavanShape(string name)
    {
        // Here the other add-ins' prefixes count as well, and no switch is consulted, so shapes of
        // families that are off still count.
        if (string.IsNullOrEmpty(name)) return false;
        foreach (var prefix in _snapshot.TorsavanPrefixes)
            if (name.StartsWith(prefix, System.StringComparison.Ordinal)) return true;
        return false;
    }

    public System.Collections.Generic.IReadOnlyList<string> TorsavanShapePrefixes => _snapshot.TorsavanPrefixes;

    public System.Collections.Generic.IReadOnlyList<string> CompanionPrefixes => _snapshot.CompanionPrefixes;

    /// <summary>
    /// True when some family other than the one named is switched on.
    /// </summary>
    public bool AnyOnExcept(DiagramFamily excluded)
    {
        foreach (var entry in _snapshot.Entries)
            if (entry.Family.Id != excluded && entry.IsOn()) return true;
        return false;
    }

    /// <summary>
    /// True when the name starts with a switched-on family's prefix and that prefix marks
    /// a container.
    /// </summary>
    public bool IsOnContainer(string name)
    {
        var snapshot = _snapshot;
        var i = snapshot.Match(name);
        if (i < 0) return false;
        var entry = snapshot.Prefixes[i];
        return (entry.Roles & ShapeRoles.Container) != 0 && entry.Owner.IsOn();
    }

    /// <summary>
    /// Every prefix a registered family asks to have registered natively.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> AllPrefixes() => _snapshot.NativePrefixes;

    /// <summary>
    /// The container policy of the switched-on family that claims the name, or null when no
    /// family claims it or the family throws.
    /// </summary>
    public Torsavan.Product.Core.Containers.ContainerKindPolicy? ContainerPolicyFor(string name)
    {
        var family = ForShape(name);
        if (family is null) return null;
        try
        {
            return family.ContainerPolicy(name);
        }
        catch (System.Exception ex)
        {
            Log.Warning(ex, "[Families] {Id} ContainerPolicy failed for {Name}", family.Id, name);
            return null;
        }
    }

    /// <summary>
    /// The companion shapes a container's family asks for, or none when no switched-on family
    /// claims the name or the family throws.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> CompanionsOf(string name, System.Collections.Generic.IReadOnlyList<string> slideNames)
    {
        var family = ForShape(name);
        if (family is null) return System.Array.Empty<string>();
        try
        {
            // ToArray forces the enumeration inside the try. A lazy iterator that throws is then
            // caught here instead of failing the caller later.
            return family.Companions(name, slideNames).ToArray();
        }
        catch (System.Exception ex)
        {
            Log.Warning(ex, "[Families] {Id} Companions failed for {Name}", family.Id, name);
            return System.Array.Empty<string>();
        }
    }

    /// <summary>
    /// Routes the changes to the switched-on family whose prefix each name carries, one call per
    /// family with just its shapes. Changes no family claims reach nobody, and a family that
    /// throws is logged and skipped so the ones after it still get their batch.
    /// </summary>
    public void NotifyShapesChanged(System.Collections.Generic.IReadOnlyList<ShapeChange> changes)
    {
        System.ArgumentNullException.ThrowIfNull(changes);
        // An empty list returns before any routing or family calls.
        if (changes.Count == 0) return;

        Dictionary<IDiagramFamily, List<ShapeChange>> routed = null;
        foreach (var change in changes)
        {
            var family = ForShape(change.Name);
            System.Collections.Generic.List<ShapeChange> batch;
            if (family is null) continue;
            // Created lazily, so a batch in which no change is claimed allocates nothing. Keys
            // compare by reference, so a family that overrides Equals still gets its own batch.
            routed ??= new Dictionary<IDiagramFamily, List<ShapeChange>>(ReferenceEqualityComparer.Instance);
            if (!routed.TryGetValue(family, out batch)) routed[family] = batch = new List<ShapeChange>();
            batch.Add(change);
        }
        if (routed is null) return;

        // Families are called in the order they first appear in the changes. Within a batch, the
        // changes keep their input order.
        foreach (var (family, batch) in routed)
        {
            try
            {
                family.OnShapesChanged(batch);
            }
            catch (System.Exception ex)
            {
                Log.Warning(ex, "[Families] {Id} OnShapesChanged failed for {Count} shapes", family.Id, batch.Count);
            }
        }
    }

    /// <summary>
    /// The template with the id from a switched-on family that makes diagrams, or null. A
    /// template listed by a family other than the one it is tagged for is skipped.
    /// </summary>
    public TemplateEntry TemplateFor(string templateId)
    {
        if (string.IsNullOrEmpty(templateId)) return null;
        foreach (var entry in _snapshot.Entries)
        {
            // Entries are searched in registration order, and the first matching template tagged
            // for its own family wins.
            if (entry.Family is not IDiagramCreation creation || !entry.IsOn()) continue;
            try
            {
                // The try surrounds the whole enumeration. A family whose Templates throws partway
                // loses only the rest of its own list, and the later families are still searched.
                foreach (var template in creation.Templates)
                {
                    if (string.Equals(template.Id, templateId, System.StringComparison.Ordinal))
                    {
                        // A template tagged for some other family is skipped, so
                        // CreateFromTemplate never routes a template to a family that did not list
                        // it.
                        if (template.Family == entry.Family.Id) return template;
                        Log.Warning("[Families] {Id} lists template {TemplateId} tagged for {Other}; skipped",
                            entry.Family.Id, templateId, template.Family);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Warning(ex, "[Families] {Id} Templates failed while looking for {TemplateId}", entry.Family.Id, templateId);
            }
        }
        return null;
    }

    /// <summary>
    /// True when the family is registered, switched on and makes diagrams.
    /// </summary>
    public bool CanCreate(DiagramFamily id) => Creator(id) is not null;

    /// <summary>
    /// Draws the template via its owning family; a family that is off, makes no diagrams or
    /// throws gives the 'render_failed' outcome and is logged.
    /// </summary>
    public Torsavan.Product.Core.Services.NewDiagramOutcome CreateFromTemplate(TemplateEntry template, string templateData)
    {
        System.ArgumentNullException.ThrowIfNull(template);
        // The owner is looked up by the template's tag, not by the family that listed it.
        var creation = Creator(template.Family);
        if (creation is null)
        {
            Log.Warning("[Families] {Id} cannot draw template {TemplateId}: it is off or makes no diagrams", template.Family, template.Id);
            return Torsavan.Product.Core.Services.NewDiagramOutcome.Failed(RenderFailed);
        }
        try
        {
            return creation.CreateFromTemplate(template, templateData);
        }
        catch (System.Exception ex)
        {
            Log.Warning(ex, "[Families] {Id} CreateFromTemplate failed for {TemplateId}", template.Family, template.Id);
            return Torsavan.Product.Core.Services.NewDiagramOutcome.Failed(RenderFailed);
        }
    }

    /// <summary>
    /// Draws the owning family's starter, or refuses when the family is off or makes no diagrams.
    /// </summary>
    public Torsavan.Product.Core.Services.NewDiagramOutcome CreateStarter(DiagramFamily id)
    {
        var creation = Creator(id);
        if (creation is null)
        {
            Log.Warning("[Families] {Id} cannot draw a starter: it is off or makes no diagrams", id);
            return Torsavan.Product.Core.Services.NewDiagramOutcome.Failed(RenderFailed);
        }
        try
        {
            return creation.CreateStarter();
        }
        catch (System.Exception ex)
        {
            Log.Warning(ex, "[Families] {Id} CreateStarter failed", id);
            return Torsavan.Product.Core.Services.NewDiagramOutcome.Failed(RenderFailed);
        }
    }

    // The registered family as a creation family, or null when it is unknown, switched off,
    // or makes no diagrams.
    private IDiagramCreation Creator(DiagramFamily id)
    {
        var entry = _snapshot.Find(id);
        // Checks the kind before the switch, so IsOn is called only for families that make
        // diagrams.
        return entry is { } owner && owner.Family is IDiagramCreation creation && owner.IsOn() ? creation : null;
    }

    /// <summary>
    /// Lets every registered family add its actions. A family that throws while registering
    /// is logged and skipped.
    /// </summary>
    public void RegisterActions(IFamilyActionRegistrar registrar)
    {
        System.ArgumentNullException.ThrowIfNull(registrar);
        foreach (var entry in _snapshot.Entries)
        {
            try
            {
                entry.Family.RegisterActions(registrar);
            }
            catch (System.Exception ex)
            {
                // Logged at Error rather than Warning. A family that failed here may have added
                // some of its actions before it threw, and those are not removed.
                Log.Error(ex, "[Families] {Id} failed to register its actions", entry.Family.Id);
            }
        }
    }

    /// <summary>
    /// Starts a new session with no registered families and no Changed subscribers. Switches
    /// registered in earlier sessions stop raising Changed.
    /// </summary>
    public void BeginSession()
    {
        lock (_writeLock)
        {
            // The counter is bumped under the same lock as the snapshot swap. Handlers from this
            // point on see the new session, and earlier switches go quiet.
            Interlocked.Increment(ref _session);
            _snapshot = Snapshot.Empty;
            // Setting Changed to null drops every subscriber. Anything that still wants
            // notifications must subscribe again after BeginSession.
            Changed = null;
        }
    }

    /// <summary>
    /// Test hook: the same reset BeginSession performs.
    /// </summary>
    internal void ResetForTests() => BeginSession();

    /// <summary>
    /// Registers an instance directly, for tests, and throws when it is refused.
    /// </summary>
    internal void Install(IDiagramFamily family, System.Func<bool> isOn)
    {
        System.ArgumentNullException.ThrowIfNull(family);
        if (!TryAdd(family.Id, () => family, isOn, null)) throw new System.InvalidOperationException($"Family {family.Id} was refused; see the log.");
    }

    /// <summary>
    /// Registration shared by the public overloads and Install. A factory that throws or
    /// returns null, and a family Refusal names a reason for, are logged and not registered.
    /// </summary>
    private bool TryAdd(DiagramFamily id, System.Func<IDiagramFamily> create, System.Func<bool> isOn, string expectedFlagKey)
    {
        System.ArgumentNullException.ThrowIfNull(create);
        System.ArgumentNullException.ThrowIfNull(isOn);
        // The factory runs under the write lock. Two registrations therefore cannot both pass the
        // duplicate checks against the same snapshot, but a factory that blocks holds up every
        // writer.
        lock (_writeLock)
        {
            try
            {
                // A null family is turned into an exception so it takes the same logged refusal
                // path as a factory that throws.
                var family = create() ?? throw new System.InvalidOperationException("the factory returned null");
                // The checks run against the current snapshot inside the lock, so an id or prefix
                // registered just before is seen.
                if (Refusal(id, family, expectedFlagKey, _snapshot) is { } reason)
                {
                    Log.Error("[Families] {Id} failed to register: {Reason}", id, reason);
                    return false;
                }

                // Readers switch to the new snapshot only once the family has passed every check.
                _snapshot = _snapshot.With(new Entry(family, isOn));
                Log.Information("[Families] {Id} registered with {Count} prefixes", id, family.Prefixes.Count);
                return true;
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "[Families] {Id} failed to register", id);
                return false;
            }
        }
    }

    // Why the family may not be registered, or null: its id must match the one it registers
    // under, its flag key must match its switch's, and its prefixes must be non-empty, distinct
    // and not already owned.
    private static string Refusal(DiagramFamily id, IDiagramFamily family, string expectedFlagKey, Snapshot snapshot)
    {
        if (family.Id != id) return $"the family reports id {family.Id}";
        if (snapshot.Find(id) is not null) return "the id is already registered";
        // Only the overload driven by a switch passes a key. A null expectation skips this check.
        if (expectedFlagKey is not null && !string.Equals(family.FlagKey, expectedFlagKey, System.StringComparison.Ordinal))
            return $"its flag key {family.FlagKey ?? "(none)"} is not its switch's {expectedFlagKey ?? "(none)"}";
        var prefixes = family.Prefixes;
        if (prefixes is null || prefixes.Count == 0) return "it owns no prefix";
        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var owned in prefixes)
        {
            if (string.IsNullOrEmpty(owned.Prefix)) return "it owns an empty prefix";
            if (!seen.Add(owned.Prefix)) return $"it lists {owned.Prefix} twice";
            // Prefixes must be unique across families by exact ordinal match. A prefix that is
            // only longer, such as "fc_box" next to "fc", is allowed, and Match settles which one
            // wins.
            if (snapshot.OwnerOf(owned.Prefix) is { } taken) return $"{owned.Prefix} is already registered by {taken}";
        }
        return null;
    }

    private void RaiseChanged(DiagramFamily id)
    {
        // The delegate is copied once so that a concurrent BeginSession setting Changed to null
        // cannot turn into a null call partway through.
        var handlers = Changed;
        if (handlers is null) return;
        // One handler at a time, so a subscriber that throws does not cost the others their
        // notification.
        foreach (System.Delegate handler in handlers.GetInvocationList())
        {
            try
            {
                ((System.EventHandler)handler)(this, System.EventArgs.Empty);
            }
            catch (System.Exception ex)
            {
                Log.Warning(ex, "[Families] A Changed handler failed after {Id} turned on", id);
            }
        }
    }

    /// <summary>
    /// One registered family and the reader that says whether it is switched on.
    /// </summary>
    private sealed record Entry(IDiagramFamily Family, System.Func<bool> IsOn);

    /// <summary>
    /// One prefix and the entry that owns it, flattened for the classification loop.
    /// </summary>
    private readonly record struct PrefixEntry(string Prefix, ShapeRoles Roles, Entry Owner);

    /// <summary>
    /// Everything a reader needs, built once per mutation so the reader path never locks:
    /// the registered entries, the other add-ins' prefixes and the prefix lists derived from them.
    /// </summary>
    private sealed class Snapshot
    {
        /// <summary>
        /// The shared empty snapshot. BeginSession assigns it again and never mutates it, so every
        /// session starts from the same zero state.
        /// </summary>
        public static readonly Snapshot Empty = new(System.Array.Empty<Entry>(), System.Array.Empty<string>());

        private Snapshot(Entry[] entries, string[] otherAddIns)
        {
            Entries = entries;
            OtherAddIns = otherAddIns;
            // Longest first, so Match finds the longest prefix.
            Prefixes = entries.SelectMany(e => e.Family.Prefixes.Select(p => new PrefixEntry(p.Prefix, p.Roles, e)))
                .OrderByDescending(p => p.Prefix.Length)
                .ToArray();
            NativePrefixes = entries.SelectMany(e => e.Family.Prefixes.Where(p => p.RegisterNatively).Select(p => p.Prefix)).ToArray();
            // The one prefix list that mixes in the other add-ins' prefixes, with duplicates
            // dropped. The other lists hold registered families only.
            TorsavanPrefixes = entries.SelectMany(e => e.Family.Prefixes.Select(p => p.Prefix))
                .Concat(otherAddIns)
                .Distinct(System.StringComparer.Ordinal)
                .ToArray();
            CompanionPrefixes = entries.SelectMany(e => e.Family.Prefixes.Where(p => (p.Roles & ShapeRoles.Companion) != 0).Select(p => p.Prefix)).ToArray();
        }

        public Entry[] Entries { get; }

        public string[] OtherAddIns { get; }

        public PrefixEntry[] Prefixes { get; }

        public string[] NativePrefixes { get; }

        public string[] TorsavanPrefixes { get; }

        public string[] CompanionPrefixes { get; }

        /// <summary>
        /// Copies the array rather than appending in place. A reader still holding the old snapshot
        /// never sees a half-built entry list.
        /// </summary>
        public Snapshot With(Entry entry) => new([.. Entries, entry], OtherAddIns);

        public Snapshot WithOtherAddIns(System.Collections.Generic.IEnumerable<string> prefixes)
            => new(Entries, OtherAddIns.Concat(prefixes).Distinct(System.StringComparer.Ordinal).ToArray());

        /// <summary>
        /// Index of the longest prefix the name starts with, or -1.
        /// </summary>
        public int Match(string name)
        {
            // Null or empty names never match, and no family can own an empty prefix.
            if (string.IsNullOrEmpty(name)) return -1;
            for (var i = 0; i < Prefixes.Length; i++)
                if (name.StartsWith(Prefixes[i].Prefix, System.StringComparison.Ordinal)) return i;
            return -1;
        }

        /// <summary>
        /// A linear scan. Ids are unique because Refusal turns away duplicates, so the first hit is
        /// the only one.
        /// </summary>
        public Entry Find(DiagramFamily id)
        {
            foreach (var entry in Entries)
                if (entry.Family.Id == id) return entry;
            return null;
        }

        public DiagramFamily? OwnerOf(string prefix)
        {
            foreach (var entry in Prefixes)
                if (string.Equals(entry.Prefix, prefix, System.StringComparison.Ordinal)) return entry.Owner.Family.Id;
            return null;
        }
    }
}
