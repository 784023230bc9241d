/*
 * Tests SentryCrashOwnership, which decides for a crash reporter whether to keep a Sentry event.
 * It bases this on the AssemblyLoadContext that owns the code that threw. A second copy of this
 * test assembly, loaded into its own context, plays the plugin. PluginCrash calls that copy's Fail
 * method through reflection, so the exception comes from plugin code. CrashReporters records each
 * started context and whether it keeps crashes with no live owner. Apply returns the event when it
 * is kept and null when it is dropped.
 */
using System.Reflection;
using System.Runtime.Loader;
using Sentry;
using Sentry.Protocol;
using Torsavan.Product.Core.Observability;
using Xunit;

namespace Torsavan.Tests.ProductCoreObservability;

public class SentryCrashOwnershipTests
{
    // This test assembly loaded a second time, into a context of its own: a plugin host.
    private static readonly AssemblyLoadContext Plugin = LoadPlugin();

    private static AssemblyLoadContext LoadPlugin()
    {
        var context = new AssemblyLoadContext("plugin");
        // Loading this assembly's own file into a new context gives a separate copy, whose types
        // are distinct from the default context's.
        context.LoadFromAssemblyPath(typeof(PluginCode).Assembly.Location);
        return context;
    }

    /// <summary>An unhandled crash thrown by code running in the plugin context.</summary>
    private static SentryEvent PluginCrash(bool handled = false)
    {
        // The method is looked up by name in the plugin copy. Calling PluginCode.Fail directly
        // would throw from the default context's copy.
        var thrower = Plugin.Assemblies.Single().GetType(typeof(PluginCode).FullName!)!.GetMethod(nameof(PluginCode.Fail))!;
        try
        {
            thrower.Invoke(null, null);
            // Guards against Fail returning, so the test cannot go on without a crash.
            throw new InvalidOperationException("not thrown");
        }
        catch (TargetInvocationException e)
        {
            // The handled flag is stored in the exception's Data under Sentry's handled key, and
            // the event is then built from the exception that reflection unwrapped.
            e.InnerException!.Data[Mechanism.HandledKey] = handled;
            return new SentryEvent(e.InnerException);
        }
    }

    [Fact]
    public void CrashFromAnotherLoadContextIsDroppedAndKeptByItsOwner()
    {
        var reporters = new CrashReporters();
        reporters.Start(AssemblyLoadContext.Default, keepsUnattributedCrashes: true);
        reporters.Start(Plugin, keepsUnattributedCrashes: false);

        // The default context's reporter drops a crash owned by the live plugin reporter, and the
        // plugin reporter keeps it.
        Assert.Null(SentryCrashOwnership.Apply(PluginCrash(), AssemblyLoadContext.Default, true, reporters));

        Assert.NotNull(SentryCrashOwnership.Apply(PluginCrash(), Plugin, false, reporters));
    }

    // The plugin's service is stopped, so its crash has no owner: it goes to the one service that keeps such crashes.
    [Theory]
    [InlineData(false, true, false)]
    [InlineData(true, true, true)]
    [InlineData(false, false, true)]
    public void UnattributedCrashIsLeftToTheKeeper(bool keeps, bool otherKeeperLive, bool expectKept)
    {
        var reporters = new CrashReporters();
        reporters.Start(AssemblyLoadContext.Default, keeps);
        // The plugin context is never started here, so the crash has no live owner. From the rows:
        // a reporter that keeps such crashes keeps it. A reporter that does not keep them drops it
        // when another live reporter does, but keeps it when no live reporter keeps them.
        reporters.Start(new AssemblyLoadContext("other"), otherKeeperLive);

        var result = SentryCrashOwnership.Apply(PluginCrash(), AssemblyLoadContext.Default, keeps, reporters);

        Assert.Equal(expectKept, result is not null);
    }

    [Fact]
    public void HandledEventPassesWhoeverOwnsIt()
    {
        var reporters = new CrashReporters();
        reporters.Start(Plugin, false);

        // A handled event passes even for a reporter that neither owns it nor keeps ownerless
        // crashes.
        Assert.NotNull(SentryCrashOwnership.Apply(PluginCrash(handled: true), AssemblyLoadContext.Default, false, reporters));
    }

    [Fact]
    public void OwnerIsFoundInsideAnAggregate()
    {
        var reporters = new CrashReporters();
        reporters.Start(Plugin, false);

        // The first inner exception was never thrown and has no stack. The owner has to be found
        // from the second, which is the plugin's crash.
        var aggregate = new AggregateException(new InvalidOperationException(), PluginCrash().Exception!);

        Assert.Same(Plugin, SentryCrashOwnership.FindOwner(aggregate, reporters));
    }
}

/// <summary>Code run from the plugin context's copy of this assembly.</summary>
public static class PluginCode
{
    /// <summary>
    /// Throws from whichever copy of the assembly the method is called through. PluginCrash calls
    /// it through the plugin context's copy.
    /// </summary>
    public static void Fail() => throw new InvalidOperationException("plugin failed");
}
