using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Loader;
using Sentry;
using Sentry.Protocol;
using Serilog;

namespace Torsavan.Product.Core.Observability;

/// <summary>
/// Attributes an unhandled exception to the AssemblyLoadContext that owns it and
/// decides which host's capture service should report it.
/// </summary>
/// <remarks>
/// Every call either returns the event (this context owns it, or nobody does and this host
/// may keep unattributed crashes) or drops it. An unhandled crash is therefore reported by
/// one live service instead of by every host that captured it.
///
/// Ownership is taken from the first stack frame, starting at the frame that threw, whose
/// assembly lives in a context other than the default one.
/// </remarks>
internal static class SentryCrashOwnership
{
    /// <summary>Tag applied to events that are kept by a host outside the default context.</summary>
    internal const string OwnerTag = "crash.owner";
    /// <summary>
    /// Value stored under OwnerTag; it marks that the keeping host is not in the default context,
    /// not which context that is.
    /// </summary>
    internal const string ForeignOwner = "foreign";

    /// <summary>
    /// Decides whether <paramref name="sentryEvent"/> belongs to <paramref name="ownContext"/>.
    ///
    /// <para>
    /// Handled events pass through unchanged. An owned crash is dropped unless its owner is
    /// exactly this context. An unattributed crash is dropped when this service does not keep
    /// unattributed crashes and another live service does.
    /// </para>
    ///
    /// <para>Kept events on a host outside the default context are tagged with
    /// <see cref="OwnerTag"/>.</para>
    /// </summary>
    internal static SentryEvent Apply(
        SentryEvent sentryEvent,
        AssemblyLoadContext ownContext,
        bool keepsUnattributedCrashes,
        CrashReporters reporters)
    {
        if (!IsUnhandled(sentryEvent))
        {
            return sentryEvent;
        }

        // An event with no Exception object cannot be attributed and is treated the same as an
        // unattributed crash.
        var owner = sentryEvent.Exception is { } exception ? FindOwner(exception, reporters) : null;
        // Reference equality because contexts are compared by identity; two distinct contexts may
        // share a name.
        if (ReferenceEquals(owner, ownContext))
        {
            return sentryEvent;
        }

        // Another live context owns this crash and will deliver its own copy, so this copy is
        // dropped.
        if (owner is not null)
        {
            Log.Debug(
                "[Observability] Dropped unhandled {Mechanism} event: owned by {Owner}, this host is {Host}",
                MechanismOf(sentryEvent),
                owner.ToString(),
                ownContext.ToString());
            return null;
        }

        // Unattributed: left to another live service that keeps such crashes, if there is one.
        if (!keepsUnattributedCrashes && reporters.HasLiveKeeperOtherThan(ownContext))
        {
            Log.Debug(
                "[Observability] Dropped unhandled {Mechanism} event: no owning host, left to the host that keeps unattributed crashes; this host is {Host}",
                MechanismOf(sentryEvent),
                ownContext.ToString());
            return null;
        }

        // Tagging happens only after the keep decisions, so dropped events are never tagged.
        if (!ReferenceEquals(ownContext, AssemblyLoadContext.Default))
        {
            sentryEvent.SetTag(OwnerTag, ForeignOwner);
        }

        return sentryEvent;
    }

    /// <summary>
    /// The non-default context of the first frame that has one, searching the exception and
    /// then its inner exceptions, or null when no such frame exists or its context is no
    /// longer live.
    /// </summary>
    internal static AssemblyLoadContext FindOwner(Exception exception, CrashReporters reporters)
    {
        foreach (var diagnosed in SelfAndInner(exception))
        {
            // Frames come from the exception object itself, starting at the throwing frame, so
            // ownership follows where it was thrown rather than where it was captured.
            foreach (var frame in new StackTrace(diagnosed, false).GetFrames())
            {
                // Frames without a method, such as some native frames, carry no assembly and are
                // skipped.
                var assembly = frame.GetMethod()?.Module.Assembly;
                if (assembly is null)
                {
                    continue;
                }

                // Dynamic or collectible assemblies may have no load context, which is why null is
                // checked next.
                var context = AssemblyLoadContext.GetLoadContext(assembly);
                if (context is null || ReferenceEquals(context, AssemblyLoadContext.Default))
                {
                    // Shared code path: keep looking for a frame in a plugin context.
                    continue;
                }

                // A context whose service has stopped counts as no owner.
                return reporters.IsLive(context) ? context : null;
            }
        }

        // Reached when every frame of every nested exception ran in the default context or had no
        // assembly.
        return null;
    }

    /// <summary>
    /// The exception itself and every nested exception reachable from it.
    /// </summary>
    private static IEnumerable<Exception> SelfAndInner(Exception exception)
    {
        // The outer exception is searched before any inner one, so its frames take precedence in
        // FindOwner.
        yield return exception;

        // An aggregate's members are walked instead of its single InnerException; anything
        // else continues down the InnerException chain.
        var inner = exception is AggregateException aggregate
            ? aggregate.InnerExceptions
            : exception?.InnerException is { } single
                ? [single]
                : [];
        // Depth-first: each child's whole subtree is searched before its next sibling.
        foreach (var child in inner)
        {
            foreach (var candidate in SelfAndInner(child))
            {
                yield return candidate;
            }
        }
    }

    /// <summary>
    /// True when the exception's data marks it as not handled, or when any of the event's
    /// Sentry exceptions carries a mechanism with handled set to false.
    /// </summary>
    private static bool IsUnhandled(SentryEvent sentryEvent)
    {
        // Data is keyed by the Sentry mechanism key; a missing key or a non-bool value does not
        // count as unhandled.
        var asException = sentryEvent.Exception?.Data[Mechanism.HandledKey];
        if (asException is bool handled && !handled)
        {
            return true;
        }

        var exceptions = sentryEvent.SentryExceptions;
        // A mechanism with Handled left unset is not treated as unhandled.
        return exceptions is not null
            && exceptions.Any(e => e.Mechanism is not null
                && e.Mechanism.Handled.HasValue
                && !e.Mechanism.Handled.Value);
    }

    /// <summary>
    /// Only used for log text; the exception's data wins over the first Sentry exception with a
    /// mechanism type.
    /// </summary>
    private static string MechanismOf(SentryEvent sentryEvent)
    {
        var asData = sentryEvent.Exception?.Data[Mechanism.MechanismKey] as string;
        if (asData is not null)
        {
            return asData;
        }

        var exceptions = sentryEvent.SentryExceptions;
        var asCarrier = exceptions is null
            ? null
            : exceptions.Select(e => e.Mechanism?.Type).FirstOrDefault(t => t is not null);
        return asCarrier ?? "unknown";
    }
}
