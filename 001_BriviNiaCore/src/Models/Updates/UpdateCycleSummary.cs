using System;
using System.Collections.Generic;

namespace BriviNia.Core.Models.Updates;

/// <summary>
/// Aggregate outcome of a single Reconcile() call. <see cref="Results"/> carries one entry per
/// catalog manifest entry that was actually considered (entries filtered out by ProductFilter
/// don't appear here — they had no chance to do work).
/// </summary>
public sealed record UpdateCycleSummary(
    string                            CycleId,
    UpdateTrigger                     Trigger,
    UpdateChannel                     Channel,
    DateTimeOffset                    StartedUtc,
    DateTimeOffset                    FinishedUtc,
    long                              ElapsedMs,
    bool                              Skipped,
    string?                           SkippedReason,
    IReadOnlyList<ComponentUpdateResult> Results);
