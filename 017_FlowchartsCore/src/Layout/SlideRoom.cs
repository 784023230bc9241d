/*
 * Immutable record holding a slide's size, an inner rectangle and a list of shape bounds named
 * obstacles, compared by value.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using Flowcharts.Core.Models;

namespace Flowcharts.Core.Layout;

[ExcludeFromCodeCoverage(Justification = "Synthesized record operator equality is non-deterministic between coverage compile passes, producing phantom uncovered regions. Covered by tests at runtime.")]
public sealed record SlideRoom(SizeF Slide, RectangleF Inner, IReadOnlyList<SlideShapeBounds> Obstacles);
