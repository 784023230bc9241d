/*
 * Holds the records a layout search reports with and the arithmetic that divides a work budget
 * among search units. SizeDescriptor, UnitRow and CoverageRecord carry per-unit results and
 * coverage totals, with numbers formatted in the invariant culture. WorkSlices turns a remaining
 * budget into per-unit slices and replays earlier units when unspent credit exceeds their recorded
 * slice.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Evaluation;
using Torsavan.Layout.Measurement;
using Torsavan.Layout.Model;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

public sealed record SizeDescriptor(int Split, int Level)
{
    /// <summary>
    /// Renders Split 3, Level 1 as "(3, 1)" whatever the current culture.
    /// </summary>
    public override string ToString() =>
        "(" + Split.ToString(CultureInfo.InvariantCulture) + ", "
        + Level.ToString(CultureInfo.InvariantCulture) + ")";
}

public sealed record UnitRow(
    string Stage, int Index, SizeDescriptor Descriptor, UnitOutcome Outcome, long Slice, long Spent,
    int Proposals, string Detail);

internal sealed record HeldCandidate(
    ProposalRow Row, TotalKey Key, MaterializedDrawing Drawing, ValidatedDrawing Certificate,
    ProposalEnvelope Envelope, AdmittedContext Context)
{
    public const string Version = "held-candidate-probe/1";
}

public sealed record CoverageRecord(
    ImmutableSortedDictionary<string, int> Counts, string FirstNotReached,
    int ArrangementChoicesBeyondCut, bool SizeSearchTruncated,
    int DescriptorsReached, int DescriptorsUnreached)
{
    public string? BeyondCut { get; init; }

    public string? PairWave { get; init; }

    public string? TreeWaves { get; init; }

    public string? Schedule { get; init; }

    public string? FamilyPhases { get; init; }

    public string? Attachments { get; init; }

    public string? Router { get; init; }

    /// <summary>
    /// Adds the Counts entries, the five fixed members and one for each optional string that is
    /// set, so two counts with BeyondCut and Router set give 2 + 5 + 2 = 9.
    /// </summary>
    public int Values => Counts.Count + 5 + (BeyondCut is null ? 0 : 1) + (PairWave is null ? 0 : 1)
        + (TreeWaves is null ? 0 : 1) + (Schedule is null ? 0 : 1) + (FamilyPhases is null ? 0 : 1)
        + (Attachments is null ? 0 : 1) + (Router is null ? 0 : 1);

    /// <summary>
    /// Zero counts are left out, each optional string appears only when non-null, and the reached
    /// and unreached totals appear only when SizeSearchTruncated is true.
    /// </summary>
    public override string ToString() =>
        string.Join(", ", Counts.Where(kv => kv.Value > 0).Select(kv =>
            kv.Key + " " + kv.Value.ToString(CultureInfo.InvariantCulture)))
        + "; first not reached " + FirstNotReached + "; arrangement choices beyond the cut "
        + ArrangementChoicesBeyondCut.ToString(CultureInfo.InvariantCulture)
        + (BeyondCut is null ? "" : " (" + BeyondCut + ")")
        + (PairWave is null ? "" : "; " + PairWave)
        + (TreeWaves is null ? "" : "; " + TreeWaves)
        + (Schedule is null ? "" : "; " + Schedule)
        + (FamilyPhases is null ? "" : "; " + FamilyPhases)
        + (Attachments is null ? "" : "; " + Attachments)
        + (Router is null ? "" : "; " + Router)
        + (SizeSearchTruncated
            ? "; SizeSearchTruncated, " + DescriptorsReached.ToString(CultureInfo.InvariantCulture)
                + " descriptors reached and " + DescriptorsUnreached.ToString(CultureInfo.InvariantCulture)
                + " unreached"
            : "");
}

public static class WorkSlices
{
    /// <summary>
    /// Both take a sixteenth by integer division, so w = 1000 gives 62.
    /// </summary>
    public static long Prepass(long w) => w / 16;
    public static long SealingReserve(long w) => w / 16;
    public static long FirstStage(long share) => share / 2;

    /// <summary>
    /// Even share by integer division: 100 among 3 gives 33, and no offered units or nothing
    /// remaining gives 0.
    /// </summary>
    public static long Unit(long remaining, int offeredRemaining) =>
        offeredRemaining > 0 && remaining > 0 ? remaining / offeredRemaining : 0;

    /// <summary>
    /// The last offered unit receives everything left, otherwise half, so 100 with 2 offered gives
    /// 50.
    /// </summary>
    public static long Half(long remaining, int offeredRemaining) =>
        offeredRemaining > 0 && remaining > 0
            ? (offeredRemaining == 1 ? remaining : remaining / 2)
            : 0;

    public static long Replay(
        long credit, IReadOnlyList<long> cutSlices,
        Func<int, bool> eligible, Func<int, long, long> run)
    {
        ArgumentNullException.ThrowIfNull(cutSlices);
        ArgumentNullException.ThrowIfNull(eligible);
        ArgumentNullException.ThrowIfNull(run);
        // A unit is offered the credit not yet spent, only when that exceeds its slice and it is
        // eligible: with credit 100 and slices [30, 80], a first run spending 40 leaves 60, which
        // is not above 80, so 40 is returned.
        var used = 0L;
        for (var i = 0; i < cutSlices.Count; i++)
        {
            var give = credit - used;
            if (give <= cutSlices[i] || !eligible(i))
                continue;
            var spent = run(i, give);
            // Spending outside zero to the offer would corrupt the running total, so it throws.
            if (spent < 0 || spent > give)
                throw new InvalidOperationException(
                    "a replayed unit spent " + spent.ToString(CultureInfo.InvariantCulture)
                    + " units of a slice of " + give.ToString(CultureInfo.InvariantCulture));
            used += spent;
        }
        return used;
    }
}
