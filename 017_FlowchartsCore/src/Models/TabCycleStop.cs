/*
 * Readonly value pair holding a z-order index and a name; two stops are equal when both fields
 * match.
 */
using System.Diagnostics.CodeAnalysis;

namespace Flowcharts.Core.Models;

[ExcludeFromCodeCoverage(Justification = "Synthesized record operator equality is non-deterministic between coverage compile passes, producing phantom uncovered regions. Covered by tests at runtime.")]
public readonly record struct TabCycleStop(int ZOrderIndex, string Name);
