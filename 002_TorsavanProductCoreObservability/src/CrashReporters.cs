using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Loader;

namespace Torsavan.Product.Core.Observability;

/// <summary>
/// The set of <see cref="AssemblyLoadContext"/>s whose observability services are still live, and
/// whether each one's service keeps crashes no context has claimed.
/// </summary>
/// <remarks>
/// Process-wide on purpose: the rule that one service reports each unattributed crash needs a
/// single shared set.
///
/// Stored in <see cref="AppContext"/>, not in a static field, so that copies of this type loaded
/// into different contexts share the same set.
/// </remarks>
internal sealed class CrashReporters
{
    /// <summary>
    /// Fixed key shared by every loaded copy of this type; changing it splits the registry per
    /// context.
    /// </summary>
    private const string ProcessKey = "Torsavan.Observability.CrashReporters";

    /// <summary>
    /// Maps each live context to whether its service keeps unattributed crashes.
    /// </summary>
    private readonly Dictionary<AssemblyLoadContext, bool> _live;

    internal CrashReporters() : this(new()) { }

    private CrashReporters(Dictionary<AssemblyLoadContext, bool> live)
    {
        _live = live;
    }

    /// <summary>
    /// The registry a process reads, shared across every loaded copy of this type.
    /// Tests construct <see cref="CrashReporters"/> directly for isolation instead.
    /// </summary>
    internal static CrashReporters Process { get; } = FromAppContext();

    private static CrashReporters FromAppContext()
    {
        // Locks a type from the shared framework, visible to every context, so two copies cannot
        // both create and store a dictionary.
        lock (typeof(AppContext))
        {
            // A copy loaded later finds the dictionary stored by the first copy and wraps that
            // same instance.
            if (AppContext.GetData(ProcessKey) is not Dictionary<AssemblyLoadContext, bool> shared)
            {
                shared = new Dictionary<AssemblyLoadContext, bool>();
                AppContext.SetData(ProcessKey, shared);
            }

            return new CrashReporters(shared);
        }
    }

    internal void Start(AssemblyLoadContext context, bool keepsUnattributedCrashes)
    {
        lock (_live)
        {
            // Starting again for the same context overwrites its keep setting instead of adding a
            // second entry.
            _live[context] = keepsUnattributedCrashes;
        }
    }

    internal void Stop(AssemblyLoadContext context)
    {
        lock (_live)
        {
            // Removing a context that was never started is a no-op.
            _live.Remove(context);
        }
    }

    /// <summary>True while a service for <paramref name="context"/> is registered.</summary>
    internal bool IsLive(AssemblyLoadContext context)
    {
        lock (_live)
        {
            return _live.ContainsKey(context);
        }
    }

    /// <summary>
    /// True when some live service other than <paramref name="context"/>'s own keeps
    /// unattributed crashes.
    /// </summary>
    internal bool HasLiveKeeperOtherThan(AssemblyLoadContext context)
    {
        lock (_live)
        {
            // The caller's own entry is excluded, so a keeper never defers to itself.
            return _live.Any(entry => entry.Value && !ReferenceEquals(entry.Key, context));
        }
    }
}
