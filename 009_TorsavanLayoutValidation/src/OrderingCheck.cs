using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

/// <summary>
/// The ordering audit, answered on the drawn boxes and never refusing an entry: every request ordering entry gets a met
/// flag. The drawing's brokenOrdering must name exactly the entries the geometry breaks, in entry order with the same
/// target, relation, anchor, weight and reason, else the mismatch is recorded as a violation.
/// </summary>
internal static class OrderingCheck
{
    public static ImmutableArray<OrderingVerdict> Rule(
        AdmittedContext context, FinalDrawing drawing, ValidationMeter meter, GrowthList<Violation> violations)
    {
        var record = drawing.BrokenOrdering;
        // Without a brokenOrdering record the drawing makes no claim, so nothing is audited and
        // the accepted text carries no counter.
        if (record is null)
        {
            return ImmutableArray<OrderingVerdict>.Empty;
        }

        var verdicts = Count(context.Request.Ordering, drawing, meter, record);
        if (verdicts.IsDefault)
        {
            // The default array stops the audit without a violation; an unknown node is left for
            // other rules to report.
            return ImmutableArray<OrderingVerdict>.Empty; // A target or anchor names no drawn node.
        }

        var mismatch = Mismatch(verdicts, record, meter);
        if (mismatch is not null)
        {
            violations.Add(new Violation(ValidationRule.OrderingRecordMismatch, ImmutableArray<string>.Empty, mismatch));
        }

        return verdicts;
    }

    /// <summary>
    /// The per-entry met flags on the drawn boxes, in entry order; <see cref="ImmutableArray{T}"/>'s default where
    /// a target or anchor is not among the drawn nodes. Met and not met are both audit answers, never refusals.
    /// </summary>
    public static ImmutableArray<OrderingVerdict> Count(
        ImmutableArray<OrderingEntry> entries, FinalDrawing drawing, ValidationMeter meter, DrawnOrderingRecord? record = null)
    {
        if (entries.IsEmpty)
        {
            return ImmutableArray<OrderingVerdict>.Empty;
        }

        // Node ids go in with PutNew, so the map holds one node for each id.
        var nodes = InputSized.Map<DrawnNode>(meter, drawing.Nodes.Length, "OrderingCheck.nodes");
        foreach (var node in drawing.Nodes)
        {
            meter.Read();
            InputSized.PutNew(nodes, node.Id, node);
        }

        var verdicts = InputSized.Builder<OrderingVerdict>(meter, entries.Length, "OrderingCheck.verdicts");
        var broken = 0;
        foreach (var entry in entries)
        {
            meter.Read();
            if (!nodes.TryGetValue(entry.Target.Value, out var target) || !nodes.TryGetValue(entry.Anchor.Value, out var anchor))
            {
                // A single unresolved entry drops every verdict already built; callers test
                // IsDefault, not IsEmpty.
                return default;
            }

            var met = Met(entry.Relation, target, anchor);
            var reason = met ? null : entry.Reason ?? "notHonoured";
            // Each broken entry takes the next record entry in order, so the record is read as a
            // parallel list of broken entries, never searched.
            if (!met && record is not null && broken < record.Entries.Length)
            {
                meter.Read();
                var entryBroken = record.Entries[broken++];
                // The record may upgrade a reasonless broken entry to conflictsWithOrdering only
                // when its target, relation and anchor agree; a reason the request gives is never
                // overridden.
                if (entry.Reason is null && string.Equals(entryBroken.Reason, "conflictsWithOrdering", StringComparison.Ordinal)
                    && string.Equals(entryBroken.Target, entry.Target.Value, StringComparison.Ordinal)
                    && string.Equals(entryBroken.Relation, entry.RelationName, StringComparison.Ordinal)
                    && string.Equals(entryBroken.Anchor, entry.Anchor.Value, StringComparison.Ordinal))
                {
                    reason = "conflictsWithOrdering";
                }
            }

            InputSized.Append(verdicts, new OrderingVerdict(entry, met, reason));
        }

        return InputSized.Freeze(verdicts);
    }

    /// <summary>The verdict on one drawn pair, compared on the exact box edges.</summary>
    internal static bool Met(OrderingRelation relation, DrawnNode target, DrawnNode anchor)
    {
        // Edges are converted to exact values before adding, so touching boxes compare equal
        // rather than off by float rounding.
        var left1 = X.F(target.X);
        var top1 = X.F(target.Y);
        var right1 = X.Add(left1, X.F(target.Width));
        var bottom1 = X.Add(top1, X.F(target.Height));
        var left2 = X.F(anchor.X);
        var top2 = X.F(anchor.Y);
        var right2 = X.Add(left2, X.F(anchor.Width));
        var bottom2 = X.Add(top2, X.F(anchor.Height));
        return relation switch
        {
            OrderingRelation.Above => bottom1 <= top2,
            OrderingRelation.Below => top1 >= bottom2,
            OrderingRelation.LeftOf => right1 <= left2,
            OrderingRelation.RightOf => left1 >= right2,
            OrderingRelation.SameRow => X.Abs(X.Sub(X.Add(top1, bottom1), X.Add(top2, bottom2))) <= X.Of(1L),
            OrderingRelation.SameColumn => X.Abs(X.Sub(X.Add(left1, right1), X.Add(left2, right2))) <= X.Of(1L),
            _ => false,
        };
    }

    /// <summary>
    /// The mismatch text, or <see langword="null"/> where the drawing's brokenOrdering names exactly the entries those
    /// verdicts break, in entry order; the text names the earliest disagreement.
    /// </summary>
    public static string? Mismatch(
        ImmutableArray<OrderingVerdict> verdicts, DrawnOrderingRecord record, ValidationMeter meter)
    {
        var recordIndex = 0;
        foreach (var verdict in verdicts)
        {
            meter.Charge(1L);
            if (verdict.Met)
            {
                continue;
            }

            if (recordIndex >= record.Entries.Length)
            {
                return "the drawing's brokenOrdering names " + record.Entries.Length.ToString()
                    + " entries; the geometry breaks more, first entry " + verdict.Turn.ToString() + " ('" + verdict.Target + "' "
                    + verdict.Relation + " '" + verdict.Anchor + "')";
            }

            var entry = record.Entries[recordIndex++];
            if (!string.Equals(entry.Target, verdict.Target, StringComparison.Ordinal)
                || !string.Equals(entry.Relation, verdict.Relation, StringComparison.Ordinal)
                || !string.Equals(entry.Anchor, verdict.Anchor, StringComparison.Ordinal)
                || X.F(entry.Weight) != verdict.Entry.Weight
                || !string.Equals(entry.Reason, verdict.Reason, StringComparison.Ordinal))
            {
                return "brokenOrdering entry " + (recordIndex - 1).ToString() + " names '" + entry.Target + "' " + entry.Relation
                    + " '" + entry.Anchor + "' (" + entry.Reason + "); the geometry breaks entry " + verdict.Turn.ToString()
                    + " '" + verdict.Target + "' " + verdict.Relation + " '" + verdict.Anchor + "' (" + verdict.Reason + ") next";
            }
        }

        // This final charge lets a request with no verdicts still spend one step.
        meter.Charge(1L);
        // A record longer than the broken entries is reported only here, after every verdict
        // agreed.
        return recordIndex == record.Entries.Length
            ? null
            : "the drawing's brokenOrdering names " + record.Entries.Length.ToString() + " entries; the geometry breaks " + recordIndex.ToString();
    }

    /// <summary>The agreement counter appended to the accepted text; empty where the request carries no ordering.</summary>
    public static string Text(ImmutableArray<OrderingVerdict> verdicts)
    {
        if (verdicts.IsDefaultOrEmpty)
        {
            return "";
        }

        var met = 0;
        foreach (var verdict in verdicts)
        {
            if (verdict.Met)
            {
                met++;
            }
        }

        return "; ordering-constraints/1: " + met.ToString() + " of " + verdicts.Length.ToString()
            + " met on the drawn boxes, never refused; brokenOrdering compared with the geometry";
    }
}

/// <summary>One drawn brokenOrdering entry: the target node, the relation, the anchor node, the weight and the reason the drawing records.</summary>
public sealed class DrawnBrokenOrdering
{
    public DrawnBrokenOrdering(string target, string relation, string anchor, float weight, string reason)
    {
        Target = target;
        Relation = relation;
        Anchor = anchor;
        Weight = weight;
        Reason = reason;
    }

    public string Target { get; }

    public string Relation { get; }

    public string Anchor { get; }

    public float Weight { get; }

    public string Reason { get; }
}

/// <summary>The drawing's brokenOrdering record, compared entry by entry with the geometry.</summary>
public sealed class DrawnOrderingRecord
{
    public DrawnOrderingRecord(ImmutableArray<DrawnBrokenOrdering> entries)
    {
        Entries = entries;
    }

    public ImmutableArray<DrawnBrokenOrdering> Entries { get; }
}

/// <summary>One request ordering's verdict on the drawn boxes: never a refusal, only a met flag and a reason.</summary>
public sealed class OrderingVerdict
{
    public OrderingVerdict(OrderingEntry entry, bool met, string? reason)
    {
        Entry = entry;
        Met = met;
        Reason = reason;
    }

    public OrderingEntry Entry { get; }

    public int Turn => Entry.Turn;

    public string Target => Entry.Target.Value;

    public string Relation => Entry.RelationName;

    public string Anchor => Entry.Anchor.Value;

    public float Weight => Entry.WeightBinary32;

    public string Kind => Entry.KindName;

    public bool Met { get; }

    /// <summary>The reason the drawing would record the entry broken, or <see langword="null"/> where the entry is met.</summary>
    public string? Reason { get; }
}
