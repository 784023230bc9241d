/*
 * Contracts the core layer relies on for installing products, updating components, closing and
 * relaunching the host process, analytics, diagnostics and stored state. The file also holds a few
 * small concrete types shared by these contracts. Among them are a navigation event payload, a
 * do-nothing registration undo and a disposable wrapper that pairs a package stream with its
 * expected SHA-256. It also defines an exception raised when COM registration fails and the
 * earlier registry state could not be fully put back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BriviNia.Core.Models;
using BriviNia.Core.Models.Install;
using BriviNia.Core.Models.Products;
using BriviNia.Core.Models.Updates;

namespace BriviNia.Core.Interfaces;

public interface IInstalledComponentVersionReader
{
    /// <summary>
    /// The return is nullable, so callers must handle the case where no version is read for the
    /// entry.
    /// </summary>
    string? TryRead(UpdateComponentEntry entry);
}

/// <summary>
/// Immutable: PageTag is set once in the constructor and has no setter.
/// </summary>
public sealed class NavigationRequestedEventArgs : EventArgs
{
    public NavigationRequestedEventArgs(string pageTag)
    {
        PageTag = pageTag;
    }

    public string PageTag { get; }
}

public interface IInstallEventLogger
{
    void Append(InstallEvent evt);
    IReadOnlyList<string> SnapshotFiles();
}

public interface IEnvironmentBroadcaster
{
    bool BroadcastEnvironmentChange(int timeoutMs);
}

public interface IFileSystemProbe
{
    IReadOnlyList<string> GetDirectories(string path, string searchPattern);
    bool FileExists(string path);
}

public interface IAssemblyIdentityReader
{
    AssemblyIdentity Read(string assemblyPath);
}

public interface IHostProcessGate
{
    /// <summary>
    /// Takes an optional progress sink for reporting while it waits. The token defaults to none, so
    /// a caller that omits it cannot cancel the wait.
    /// </summary>
    Task<bool> EnsureClosedAsync(
        string processName,
        TimeSpan timeout,
        IProgress<InstallProgress>? progress,
        CancellationToken ct = default);
    bool IsRunning(string processName);
    Task<bool> TerminateAsync(string processName, CancellationToken ct = default);
}

public sealed class NoOpRegistrationUndo : IRegistrationUndo
{
    /// <summary>
    /// One shared instance, and the private constructor keeps it the only one. UndoAsync always
    /// completes with true and does nothing, so callers can await an undo even when there is
    /// nothing to roll back.
    /// </summary>
    public static readonly IRegistrationUndo Instance = new NoOpRegistrationUndo();
    private NoOpRegistrationUndo() { }
    public Task<bool> UndoAsync() => Task.FromResult(true);
}

/// <summary>
/// Disposing the record disposes the wrapped Stream, so the record owns the stream and callers
/// should dispose only one of the two. As a record, its equality compares the stream reference,
/// hash string and length.
/// </summary>
public sealed record ProductPackageStream(
    Stream Stream,
    string ExpectedSha256,
    long? ContentLength) : IDisposable
{
    public void Dispose() => Stream.Dispose();
}

public sealed class RegistrationNotRestoredException : InvalidOperationException
{
    /// <summary>
    /// Puts productId into the message and keeps the original failure as InnerException, so a log
    /// shows which product's registration failed and why.
    /// </summary>
    public RegistrationNotRestoredException(string productId, Exception innerException)
        : base($"COM registration failed for {productId} and the previous registry state could not be fully restored", innerException)
    {
    }
}

public interface IInstallerService
{
    Task<ProductInstallResult> InstallAsync(string productId, CancellationToken ct = default);
    void OnFirstRun(string version);
    void OnAfterInstall(string version);
    void OnAfterUpdate(string version);
    void OnBeforeUpdate(string version);
    void OnBeforeUninstall(string version);
}

public interface IFeaturedContentService
{
    Task<FeaturedContent> GetFeaturedContentAsync(CancellationToken ct = default);
}

public interface IHomeStateStore
{
    Task<bool> IsMoreAppsCollapsedAsync(CancellationToken ct = default);
    Task SetMoreAppsCollapsedAsync(bool collapsed, CancellationToken ct = default);
}

public interface IAnalyticsForwarder
{
    void Track(string eventName, IReadOnlyDictionary<string, object?>? properties = null);
    void Identify(string userId, IReadOnlyDictionary<string, object?>? properties = null);
    void SetUserProperties(IReadOnlyDictionary<string, object?> properties);
    void Reset();

    /// <summary>
    /// The bridge is a delegate that takes a string and an optional payload and returns a task.
    /// DetachBridge is the matching call that removes it.
    /// </summary>
    Task AttachBridgeAsync(Func<string, object?, Task> sendMessage);
    void DetachBridge();
    int PendingCount { get; }
}

public interface IBetaKillSwitchService
{
    Task<bool> IsExpiredAsync(CancellationToken ct = default);
    Task EnforceAsync(CancellationToken ct = default);
}

public interface IDiagnosticsService
{
    Task<string> CreateBundleAsync(string? outputDirectory = null, CancellationToken ct = default);
}

public interface IComponentUpdater
{
    string ComponentId { get; }
    UpdateComponentKind Kind { get; }
    bool IsInstalledAndManageable { get; }
    Task<ComponentUpdateState> ProbeAsync(CancellationToken ct = default);
    /// <summary>
    /// Progress is reported as an int through the optional IProgress; pass null to skip reporting.
    /// </summary>
    Task<ComponentUpdateResult> ApplyAsync(IProgress<int>? percent, CancellationToken ct = default);
}

public interface IActivationStateStore
{
    ActivationSnapshot CurrentSnapshot { get; }
    Task<ActivationSnapshot> ReadAsync(CancellationToken ct = default);
    Task WriteAsync(ActivationSnapshot snapshot, CancellationToken ct = default);
    Task LoadAsync(CancellationToken ct = default);
}

public interface IHostRelauncher
{
    bool Relaunch(string hostProcessName);
}

public interface IHostExecutableResolver
{
    string? ResolveExecutablePath(string executableName);
}

/// <summary>
/// Extends both IDisposable and IAsyncDisposable, so implementations must support synchronous and
/// asynchronous cleanup, and callers may use either using or await using.
/// </summary>
public interface IHostExitWatcher : IDisposable, IAsyncDisposable
{
    void MarkRetryPending();
    void CancelPendingRetry();
    void ScheduleApplyAndRelaunch();
    bool IsRelaunchArmed { get; }
    bool IsRetryPending { get; }
    Task StartAsync(CancellationToken ct = default);
}
