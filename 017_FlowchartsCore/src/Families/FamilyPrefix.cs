using System.Diagnostics.CodeAnalysis;

namespace Flowcharts.Core.Families;

/// <summary>
/// A family-qualified shape-name prefix a profile registers with
/// <see cref="DiagramFamilyRegistry"/>. The name-match branch for every
/// non-flowchart family happens in exactly one place — the registry's
/// dispatch — driven by these declarations; adding a family adds data here
/// rather than a parallel match statement.
/// </summary>
[ExcludeFromCodeCoverage(Justification = "Synthesized record operator equality is non-deterministic between coverage compile passes, producing phantom uncovered regions. Covered by tests at runtime.")]
public readonly record struct FamilyPrefix(string Prefix, ShapeRoles Roles, bool RegisterNatively = true);
