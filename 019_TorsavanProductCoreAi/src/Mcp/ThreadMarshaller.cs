using System.Threading;
using System.Threading.Tasks;
using Torsavan.Product.Core.Ai.Mcp;

namespace Torsavan.Product.Core.Ai.Mcp;

/// <summary>
/// Dispatches MCP work items onto the host's UI thread. The
/// document stores and override writer touched by tool calls are
/// thread-affine, so their work must run on the thread that
/// registered the server.
///
/// The marshaller captures a <see cref="SynchronizationContext"/>
/// (normally <see cref="SynchronizationContext.Current"/> on the
/// host's main thread during registration) and uses
/// <see cref="SynchronizationContext.Post"/> to run work on that
/// context. When no context was captured the work is invoked
/// inline on the calling thread.
///
/// Two surface options are exposed:
/// 1. <see cref="RunAsync(System.Func{Task}, CancellationToken)"/> —
///    asynchronous dispatch returning a <see cref="Task"/>.
/// 2. <see cref="RunAsync{T}(System.Func{Task{T}}, CancellationToken)"/> —
///    asynchronous dispatch returning a typed result.
/// </summary>
public sealed class ThreadMarshaller
{
    /// <summary>
    /// Null means work runs inline on whichever thread calls RunAsync.
    /// </summary>
    private readonly System.Threading.SynchronizationContext? _context;

    /// <summary>
    /// Creates a marshaller for an explicit context (or none).
    /// Use <see cref="CaptureCurrent"/> from production code so
    /// the captured context matches the calling thread.
    /// </summary>
    public ThreadMarshaller(System.Threading.SynchronizationContext? context)
    {
        _context = context;
    }

    /// <summary>
    /// Capture the calling thread's synchronization context.
    /// Call this once during composition-root registration —
    /// every subsequent work item is then dispatched to the
    /// captured context, regardless of which thread invokes
    /// <see cref="RunAsync(System.Func{Task}, CancellationToken)"/>.
    ///
    /// If <see cref="SynchronizationContext.Current"/> is null
    /// at the time of the call, the marshaller falls back to
    /// inline invocation.
    /// </summary>
    public static ThreadMarshaller CaptureCurrent()
        => new ThreadMarshaller(System.Threading.SynchronizationContext.Current);

    /// <summary>
    /// True when the marshaller captured a synchronization
    /// context; false when it runs work inline.
    /// </summary>
    public bool HasContext => _context is not null;

    /// <summary>
    /// Dispatch <paramref name="work"/> onto the captured UI
    /// thread and await its terminal task.
    ///
    /// If the captured context is null this method invokes
    /// <paramref name="work"/> inline and returns its task.
    /// Otherwise the call is a
    /// <see cref="SynchronizationContext.Post"/> round-trip; if
    /// <paramref name="cancellationToken"/> is cancelled before
    /// the posted work starts, the returned task is cancelled.
    /// </summary>
    public Task RunAsync(System.Func<Task> work, System.Threading.CancellationToken cancellationToken = default)
    {
        if (work is null) throw new System.ArgumentNullException(nameof(work));
        // The inline path ignores cancellationToken and lets exceptions thrown synchronously by
        // work escape to the caller directly.
        if (_context is null) return work();
        // RunContinuationsAsynchronously keeps continuations of
        // the returned task off the posted-callback stack.
        var tcs = new System.Threading.Tasks.TaskCompletionSource<object?>(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        // Post does not block, so this method returns before work starts; the async lambda is an
        // async void delegate, so all failures must be routed into tcs.
        _context.Post(async _ =>
        {
            try
            {
                // Checked only once when the posted callback starts; cancellation after work
                // begins is left to work itself.
                if (cancellationToken.IsCancellationRequested)
                {
                    tcs.TrySetCanceled(cancellationToken);
                    return;
                }
                // ConfigureAwait(true) keeps the rest of work's continuation on the captured
                // context, which the thread-affine store requires.
                await work().ConfigureAwait(true);
                tcs.TrySetResult(null);
            }
            catch (System.OperationCanceledException ocex)
            {
                // Reports the exception's own token, which may differ from cancellationToken if
                // work observed another one.
                tcs.TrySetCanceled(ocex.CancellationToken);
            }
            catch (System.Exception ex)
            {
                // TrySet is used throughout so a task already completed by an earlier branch is
                // left as it was.
                tcs.TrySetException(ex);
            }
        }, null);
        return tcs.Task;
    }

    /// <summary>
    /// Typed-result variant of <see cref="RunAsync(System.Func{Task}, CancellationToken)"/>.
    /// Same dispatch and cancellation semantics.
    /// </summary>
    public Task<T> RunAsync<T>(System.Func<Task<T>> work, System.Threading.CancellationToken cancellationToken = default)
    {
        if (work is null) throw new System.ArgumentNullException(nameof(work));
        // As in the untyped overload, the inline path skips the cancellation check and returns
        // work's own task.
        if (_context is null) return work();
        var tcs = new System.Threading.Tasks.TaskCompletionSource<T>(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        _context.Post(async _ =>
        {
            try
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    tcs.TrySetCanceled(cancellationToken);
                    return;
                }
                // The result is read on the captured context before being handed to the awaiting
                // caller on another thread.
                var result = await work().ConfigureAwait(true);
                tcs.TrySetResult(result);
            }
            catch (System.OperationCanceledException ocex)
            {
                tcs.TrySetCanceled(ocex.CancellationToken);
            }
            catch (System.Exception ex)
            {
                tcs.TrySetException(ex);
            }
        }, null);
        return tcs.Task;
    }

    /// <summary>
    /// Shared marshaller that runs work inline. Equivalent to
    /// <c>new ThreadMarshaller(null)</c>: every dispatch runs
    /// on the calling thread.
    /// </summary>
    public static ThreadMarshaller None { get; } = new ThreadMarshaller(null);
}
