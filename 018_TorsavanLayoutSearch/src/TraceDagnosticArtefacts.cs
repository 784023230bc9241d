using System.Collections.Immutable;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Evaluation;
using Torsavan.Layout.Model;
using Torsavan.Layout.Search;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

/// <summary>One Phase E proposal attempt.</summary>
/// <param name="PhaseEOutcome">The optimiser outcome.</param>
/// <param name="PhaseEKey">The optimiser record key, independently sorted.</param>
/// <param name="PhaseEGeometry">The declared fixed-point geometry.</param>
/// <param name="PhaseEWork">The declared optimiser work.</param>
/// <param name="Transferred">The work retained from scan.</param>
/// <param name="NewWork">The Phase E work not transferred.</param>
/// <param name="Line">The stable proposal outcome token.</param>
public sealed record FamilyPhaseRecord(
    StructuralSearchOutcome PhaseEOutcome,
    string PhaseEKey,
    string PhaseEGeometry,
    long PhaseEWork,
    long Transferred,
    long NewWork,
    string Line
) {
    /// <summary>Gets Phase E estimate.</summary>
    public TotalKey PhaseETotal { get; init; }

    /// <summary>Gets Phase E + FUSS final.</summary>
    public TotalKey FinalTotal { get; init; }
}

/// <summary>Bounded derivation proposal ledger row.</summary>
/// <param name="Order">Stable transcript order.</param>
/// <param name="Slot">Grammar slot.</param>
/// <param name="Stage">Named stage.</param>
/// <param name="Outcome">Stable outcome token.</param>
/// <param name="Detail">Concise bounded detail.</param>
/// <param name="Crossings">Crossing count or -1 when none.</param>
/// <param name="Eligible">Whether obligations was eligible.</param>
/// <param name="Diagnostics">Ordinal-sorted explanatory data.</param>
/// <param name="Spent">Work for this row.</param>
public sealed record ProposalRow(
    int Order,
    ProposalSlot Slot,
    string Stage,
    string Outcome,
    string Detail,
    int Crossings,
    bool Eligible,
    ImmutableSortedDictionary<string, string> Diagnostics,
    long Spent
);

/// <summary>One structural evaluation-artefact record.</summary>
/// <param name="Stage">The measuring stage.</param>
/// <param name="Descriptor">The descriptor-table row.</param>
/// <param name="SlotText">The descriptor slot label.</param>
/// <param name="EffectiveSlot">The effective measurement slot.</param>
/// <param name="Labels">The declared effective labels.</param>
/// <param name="Outcome">The measurement outcome.</param>
/// <param name="Detail">The measurement outcome detail.</param>
/// <param name="RegionReach">The declared region-reach text.</param>
/// <param name="KeyText">The archived canonical key text.</param>
/// <param name="Key">The canonical total key.</param>
/// <param name="Findings">The findings in sorted order.</param>
/// <param name="GeometryJson">The canonical fixed-point grid text.</param>
/// <param name="DepartureLength">The accumulated departure length.</param>
/// <param name="Checker">The admission-checker identity.</param>
/// <param name="Context">The declared admitted context.</param>
/// <param name="Work">The declared work of this record.</param>
public sealed record DiagnosticSlotRecord(
    string Stage,
    int Descriptor,
    string SlotText,
    ProposalSlot EffectiveSlot,
    ImmutableArray<string> Labels,
    string Outcome,
    string Detail,
    string RegionReach,
    string KeyText,
    TotalKey Key,
    ImmutableArray<string> Findings,
    string GeometryJson,
    float? DepartureLength,
    string Checker,
    AdmittedContext Context,
    long Work
);
