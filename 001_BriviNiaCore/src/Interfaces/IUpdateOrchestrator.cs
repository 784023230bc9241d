/*
 * Runs update cycles tagged with a trigger, either across all components or for one component id.
 * It also exposes per-component status, recent cycle history, a running flag and state-change
 * events, and it is disposed asynchronously.
 */
using BriviNia.Core.Models.Updates;

namespace BriviNia.Core.Interfaces;

public interface IUpdateOrchestrator : IAsyncDisposable
{
    Task StartAsync(CancellationToken ct = default);

    Task<UpdateCycleSummary> RunCycleAsync(UpdateTrigger trigger, CancellationToken ct = default);

    Task<UpdateCycleSummary> RunSingleAsync(string componentId, UpdateTrigger trigger, CancellationToken ct = default);

    Task<IReadOnlyList<ComponentUpdateState>> GetStatusAsync(CancellationToken ct = default);

    bool IsCycleRunning { get; }

    /// <summary>
    /// max defaults to ten summaries.
    /// </summary>
    IReadOnlyList<UpdateCycleSummary> GetRecentHistory(int max = 10);

    event EventHandler<ComponentUpdateStateChangedEventArgs>? ComponentStateChanged;
}
