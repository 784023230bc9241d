using System.Drawing;
using Flowcharts.Core.Families.Org.Model;

namespace Flowcharts.Core.Families.Org.Layout;

/// <summary>One rung of the tightness ladder.</summary>
/// <param name="Name">Shown in the canvas badge.</param>
/// <param name="StackFrom">Smallest leaf group drawn as a stack.</param>
/// <param name="ColumnsFromLevel">Chains at and below this level become columns.</param>
public sealed record OrgRung(string Name, int StackFrom, int ColumnsFromLevel);

/// <summary>
/// One card, laid out: which person, which level, and where its top-left corner is.
/// Level rides along so the paint can scale the card's font without looking it up again.
/// </summary>
public readonly record struct OrgCardPlace(string Id, int Level, float X, float Y);

/// <summary>The whole chart laid out, ready to paint.</summary>
public sealed record OrgPlacement(
    OrgRung Rung,
    IReadOnlyList<OrgCardPlace> Cards,
    IReadOnlyList<OrgLine> Lines,
    SizeF Size);

/// <summary>
/// Tree placement with a staircase fallback. Branchier, deeper, bushier forms
/// stack or column instead of running off the page.
/// </summary>
public static class OrgArrangement
{
    /// <summary>
    /// Three rungs, then one column rung per level, deepest first. Always ends in
    /// columns from the top level, so the canvas can always show something.
    /// </summary>
    public static IReadOnlyList<OrgRung> Ladder(OrgVisibleTree tree)
    {
        ArgumentNullException.ThrowIfNull(tree);

        // Only nodes with reports count, so a chart of lone cards or an empty tree yields 0 and
        // gets just the one "columns-from-0" column rung.
        var deepest = tree.All.Where(n => n.Children.Count > 0)
                          .Select(n => n.Level)
                          .DefaultIfEmpty()
                          .Max();

        return
        [
            new OrgRung("tree", int.MaxValue, int.MaxValue),
            new OrgRung("stack-large", OrgLayoutConstants.StackFrom, int.MaxValue),
            new OrgRung("stack-all", 2, int.MaxValue),
            .. Enumerable.Range(0, deepest + 1).Reverse().Select(level => new OrgRung($"columns-from-{level}", 2, level))
        ];
    }

    // --- Geometry -----------------------------------------------------------

    /// <summary>A laid-out piece of the tree: card positions plus a bounding box.</summary>
    private sealed class Sub
    {
        public readonly List<OrgCardPlace> Cards = [];
        public readonly List<OrgLine> Lines = [];
        public float Width { get; private set; }
        public float Height { get; private set; }

        /// <summary>Left edge of this node's own card -- where a parent drops its line.</summary>
        public float NodeLeft { get; private set; }

        public void Put(OrgVisibleNode node, OrgLevelSize size, float x, float y)
        {
            // The first card put is the node's own, so NodeLeft records it; later Puts are
            // descendants and leave it alone.
            if (Cards.Count == 0)
                NodeLeft = x;

            Cards.Add(new OrgCardPlace(node.Id, node.Level, x, y));
            Width = Math.Max(Width, x + size.Width);
            Height = Math.Max(Height, y + size.Height);
        }

        public void Add(Sub other, float dx, float dy)
        {
            foreach (var card in other.Cards)
                Cards.Add(card with { X = card.X + dx, Y = card.Y + dy });

            // Lines hold ids, not coordinates, so they are copied without the offset.
            Lines.AddRange(other.Lines);
            // Width and Height are extents measured from this Sub's origin, so a piece added at dx
            // reaches dx + its width.
            Width = Math.Max(Width, dx + other.Width);
            Height = Math.Max(Height, dy + other.Height);
        }
    }

    /// <summary>A child's slice of a parent's report row. Anchor is where its line hangs from.</summary>
    private sealed record Item(Sub Sub, float Anchor, string? ChildId, bool Block = false);

    /// <summary>
    /// Lay a tree out under one rung. Roots sit side by side, in tree order,
    /// with nothing joining them.
    /// </summary>
    public static OrgPlacement Arrange(OrgVisibleTree tree, IReadOnlyDictionary<int, OrgLevelSize> sizes, OrgRung rung)
    {
        ArgumentNullException.ThrowIfNull(tree);
        ArgumentNullException.ThrowIfNull(sizes);
        ArgumentNullException.ThrowIfNull(rung);

        var whole = new Sub();
        var left = 0f;

        foreach (var root in tree.Roots)
        {
            var sub = Place(root, sizes, rung);
            whole.Add(sub, left, 0);
            // Roots get double the sibling gap, so separate trees read apart from siblings under
            // one manager.
            left += sub.Width + (2 * OrgLayoutConstants.SiblingGap);
        }

        return new OrgPlacement(rung, whole.Cards, whole.Lines, new SizeF(whole.Width, whole.Height));
    }

    /// <summary>Place one node and the part of its subtree this rung allows.</summary>
    private static Sub Place(OrgVisibleNode node, IReadOnlyDictionary<int, OrgLevelSize> sizes, OrgRung rung)
    {
        var size = sizes[node.Level];

        // A leaf is just its card; its parent decides how to draw it.
        if (node.Children.Count == 0)
        {
            var leaf = new Sub();
            leaf.Put(node, size, 0, 0);
            return leaf;
        }

        // Too deep for this rung: the subtree becomes a column under the card,
        // each descendant below it, indented by its depth.
        if (node.Level >= rung.ColumnsFromLevel)
            return Column(node, sizes);

        var leaves = node.Children.Where(c => c.Children.Count == 0).ToList();
        // int.MaxValue on the first rung means no group is ever big enough to stack.
        var stacked = leaves.Count >= rung.StackFrom;
        var items = new List<Item>();
        var grouped = false;

        foreach (var child in node.Children)
        {
            if (stacked && child.Children.Count == 0)
            {
                // All stacked leaves become one block, placed where the first leaf child sits in
                // order; later leaves are skipped.
                if (!grouped)
                {
                    grouped = true;
                    items.Add(StackBlock(node, leaves, sizes, leaves.Count >= OrgLayoutConstants.TwoSidedFrom));
                }

                continue;
            }

            var sub = Place(child, sizes, rung);
            // A child's anchor is the centre of its own card, not of its whole subtree.
            items.Add(new Item(sub, sub.NodeLeft + (sizes[child.Level].Width / 2), child.Id));
        }

        // Every child sits one level down, so the next level's card width sets the straightening
        // tolerance.
        return Hang(node, size, sizes[node.Level + 1].Width, items);
    }

    /// <summary>Leaf reports as a stack under a "Reports (n)" line, one side or both.</summary>
    private static Item StackBlock(OrgVisibleNode node, IReadOnlyList<OrgVisibleNode> reports,
        IReadOnlyDictionary<int, OrgLevelSize> sizes, bool twoSided)
    {
        var sub = new Sub();
        // Half an indent leaves room left of the stack for the side line to run down.
        var dx = OrgLayoutConstants.Indent / 2;

        if (!twoSided)
        {
            var y = 0f;

            foreach (var report in reports)
            {
                var size = sizes[report.Level];
                sub.Put(report, size, dx, y);
                sub.Lines.Add(new OrgLine(node.Id, report.Id, OrgSide.Left));
                y += size.Height + OrgLayoutConstants.StackGap;
            }

            // With no child id, the block gets no top line; its anchor sits under the parent
            // card's centre.
            return new Item(sub, sizes[node.Level].Width / 2, null, Block: true);
        }

        // Two columns: the first half of the reports on the left, the rest on the right.
        var rows = (reports.Count + 1) / 2;
        // rightEdge is the spine between the halves: left cards end dx before it, right cards
        // start dx after it.
        var rightEdge = reports.Max(r => sizes[r.Level].Width) + dx;
        var row = 0f;

        for (var i = 0; i < rows; i++)
        {
            var left = reports[i];
            var leftSize = sizes[left.Level];
            sub.Put(left, leftSize, rightEdge - dx - leftSize.Width, row);
            sub.Lines.Add(new OrgLine(node.Id, left.Id, OrgSide.Right));
            var rowHeight = leftSize.Height;

            if (rows + i < reports.Count)
            {
                var right = reports[rows + i];
                var rightSize = sizes[right.Level];
                sub.Put(right, rightSize, rightEdge + dx, row);
                sub.Lines.Add(new OrgLine(node.Id, right.Id, OrgSide.Left));
                rowHeight = Math.Max(rowHeight, rightSize.Height);
            }

            row += rowHeight + OrgLayoutConstants.StackGap;
        }

        // The block hangs from the spine so the parent's drop line falls between the two halves.
        return new Item(sub, rightEdge, null, Block: true);
    }

    /// <summary>
    /// A node card and a report row under it. Items are centred under the card,
    /// then nudged so the child line nearest the centre falls straight when it
    /// lies within the tolerance, and everything is kept at or right of zero.
    /// </summary>
    private static Sub Hang(OrgVisibleNode node, OrgLevelSize size, float reportWidth, IReadOnlyList<Item> items)
    {
        var wrap = new Sub();
        // A row of only stacked blocks gets half the level gap, since the stack lines start at the
        // card side, not over card tops.
        var drop = size.Height + (items.All(i => i.Block) ? OrgLayoutConstants.LevelGap / 2 : OrgLayoutConstants.LevelGap);

        if (items.Count == 1)
        {
            // One child: its line hangs straight. If it would reach past the
            // card's right edge, the card moves instead.
            var only = items[0];
            var cardInset = size.Width / 2;
            // Whichever of card and child is further right is shifted; the other stays at 0. E.g.
            // anchor 30, inset 50: card at 0, child at 20.
            wrap.Put(node, size, Math.Max(0, only.Anchor - cardInset), 0);
            wrap.Add(only.Sub, Math.Max(0, cardInset - only.Anchor), drop);
        }
        else
        {
            var rowWidth = items.Sum(i => i.Sub.Width) + (OrgLayoutConstants.SiblingGap * (items.Count - 1));

            // Centres the card over the row, then shifts it onto a nearby child line; only the
            // card moves, the row stays put.
            var x = ((rowWidth - size.Width) / 2)
                + StraightenOffset(items, rowWidth / 2, OrgLayoutConstants.StraightLineTolerance * reportWidth);

            // A negative x means the card would overhang the left edge; lead pushes both card and
            // row right by the same amount.
            var lead = Math.Max(0, -x);
            wrap.Put(node, size, x + lead, 0);
            var cx = lead;

            foreach (var item in items)
            {
                wrap.Add(item.Sub, cx, drop);
                cx += item.Sub.Width + OrgLayoutConstants.SiblingGap;
            }
        }

        // Lines after every item is in, so the nudge has moved everything.
        foreach (var item in items.Where(i => i.ChildId is not null))
            wrap.Lines.Add(new OrgLine(node.Id, item.ChildId!, OrgSide.Top));

        return wrap;
    }

    /// <summary>
    /// Offset that brings the nearest report line within tolerance of the card's
    /// centre line -- zero when none is that close. Positive shifts them right.
    /// </summary>
    private static float StraightenOffset(IReadOnlyList<Item> items, float rowCentre, float tolerance)
    {
        var best = 0f;
        var bestDistance = float.MaxValue;
        var cx = 0f;

        foreach (var item in items)
        {
            if (item.ChildId is not null)
            {
                var offset = cx + item.Anchor - rowCentre;

                // Ties keep the earlier child, since only a strictly closer one replaces it.
                if (Math.Abs(offset) <= tolerance && Math.Abs(offset) < bestDistance)
                {
                    bestDistance = Math.Abs(offset);
                    best = offset;
                }
            }

            // Block items still advance cx, so positions match the row Hang lays out.
            cx += item.Sub.Width + OrgLayoutConstants.SiblingGap;
        }

        return best;
    }

    /// <summary>A node over a stack of its children, each with the same block under it.</summary>
    private static Sub Column(OrgVisibleNode node, IReadOnlyDictionary<int, OrgLevelSize> sizes)
    {
        var size = sizes[node.Level];
        var col = new Sub();
        col.Put(node, size, 0, 0);
        // Half a level gap, as in the stack blocks: column children hang off the side, not the
        // top.
        var y = size.Height + (OrgLayoutConstants.LevelGap / 2);

        void Rows(OrgVisibleNode parent, int depth)
        {
            foreach (var child in parent.Children)
            {
                var childSize = sizes[child.Level];
                // Each depth indents one more step, so the nesting shows by indent alone, all in
                // one vertical run.
                col.Put(child, childSize, OrgLayoutConstants.Indent * depth, y);
                col.Lines.Add(new OrgLine(parent.Id, child.Id, OrgSide.Left));
                y += childSize.Height + OrgLayoutConstants.StackGap;
                // Depth-first recursion keeps each child's descendants directly below it, before
                // its next sibling.
                Rows(child, depth + 1);
            }
        }

        Rows(node, 1);
        return col;
    }
}
