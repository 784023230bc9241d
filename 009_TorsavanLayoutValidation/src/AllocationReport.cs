/*
 * Records one paid allocation: its site, element count, and running meter totals.
 */
namespace Torsavan.Layout.Validation;

internal readonly record struct AllocationReport(string Site, long Elements, long Reserved, long Spent);
