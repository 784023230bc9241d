/*
 * Immutable pair of a required canvas and theme.
 */
namespace Torsavan.Product.Core.Ai.Models.Document;

public sealed record Envelope(Canvas Canvas, Theme Theme);
