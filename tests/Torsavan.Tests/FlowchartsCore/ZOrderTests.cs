/*
 * Tests the z-order helpers. CompanionPin moves a companion shape one swap at a time until it sits
 * directly above its parent, working only through an ICompanionPinHost. ZStackModel classifies
 * shapes by name prefix to find the floor, rebase positions after removing a shape, reconcile
 * floor marks between two snapshots, and order shapes for push-to-back and container sweeps.
 */
using Flowcharts.Core.ZOrder;
using Xunit;

namespace Torsavan.Tests.FlowchartsCore;

public class ZOrderTests
{
    /// <summary>
    /// Four prefix groups are used to classify shapes by name; the last group lists two container
    /// kinds.
    /// </summary>
    private static readonly ZStackPrefixes Prefixes = new(["fc_"], ["fcpeer_"], ["fclbl_"], ["fcsub_", "fclane_"]);

    /// <summary>A slide's stack, bottom first, that the pin steps through one swap at a time.</summary>
    private sealed class Stack(params string[] bottomUp) : ICompanionPinHost
    {
        /// <summary>
        /// Index 0 is the bottom of the stack.
        /// </summary>
        public readonly List<string> Names = [.. bottomUp];
        /// <summary>
        /// Counts every step call, including ones that cannot move.
        /// </summary>
        public int Steps;
        public int ShapeCount => Names.Count;
        /// <summary>
        /// Positions are reported 1-based; an absent name reads as 0.
        /// </summary>
        public int ReadCompanionPosition() => Names.IndexOf("companion") + 1;
        public int ReadParentPosition() => Names.IndexOf("parent") + 1;
        public bool ParentIsGroupMember() => false;
        /// <summary>
        /// The parent is topmost when it is the last entry.
        /// </summary>
        public bool ParentIsTopmost() => Names[^1] == "parent";
        public void BringCompanionToFront() { Names.Remove("companion"); Names.Add("companion"); }

        /// <summary>
        /// One call swaps the companion with its neighbour above or below.
        /// </summary>
        public void StepCompanion(bool up)
        {
            Steps++;
            var i = Names.IndexOf("companion");
            var j = up ? i + 1 : i - 1;
            // At either end of the stack there is no neighbour, so nothing moves, but the call
            // still counts as a step.
            if (j < 0 || j >= Names.Count) return;
            (Names[i], Names[j]) = (Names[j], Names[i]);
        }
    }

    [Theory]
    [InlineData("companion x parent y")]
    [InlineData("x parent y z companion")]
    [InlineData("companion x parent")]
    public void CompanionPin_SettlesTheCompanionDirectlyAboveItsParent(string bottomUp)
    {
        var stack = new Stack(bottomUp.Split(' '));

        CompanionPin.Settle(stack);

        Assert.Equal(stack.Names.IndexOf("parent") + 1, stack.Names.IndexOf("companion"));
    }

    [Fact]
    public void CompanionPin_LeavesASettledCompanionAlone()
    {
        // The companion already sits right above its parent, so Settle must take no step at all.
        var stack = new Stack("parent", "companion", "x");

        CompanionPin.Settle(stack);

        Assert.Equal(0, stack.Steps);
    }

    [Fact]
    public void FloorWalk_StopsAtTheFirstOwnedUnmarkedShape()
    {
        // Entries are (position, name, marked). photo is not owned, fclbl_1 is skipped, fc_a is
        // marked, and fcpeer_b is the first owned unmarked shape, so the floor is 4.
        ZShapeEntry[] entries = [new(1, "photo", false), new(2, "fclbl_1", false), new(3, "fc_a", true), new(4, "fcpeer_b", false), new(5, "fc_c", false)];

        Assert.Equal(4, ZStackModel.ComputeFloorIndex(entries, Prefixes));
        // With no owned shape, the floor is one past the top: 3.
        Assert.Equal(3, ZStackModel.ComputeFloorIndex([new(1, "photo", false), new(2, "x", false)], Prefixes));
        // Removing position 2 renumbers the shapes above it, so fc_a drops from 3 to 2.
        Assert.Equal([new ZShapeEntry(1, "photo", false), new ZShapeEntry(2, "fc_a", true)],
            ZStackModel.RebaseWithoutMover([new(1, "photo", false), new(2, "fclbl_1", false), new(3, "fc_a", true)], 2));
    }

    [Fact]
    public void ReconcileMarks_MarksPushedDownAndClearsRaised_OrAbandonsOnAnyMismatch()
    {
        // Each shape is (name, id, position); a moves from 3 to 1, b from 2 to 4, and c stays at
        // 4.
        var baseline = new SelectionZOrderSnapshot(5, 1, [new("a", 10, 3), new("b", 11, 2), new("c", 12, 4)]);
        var current = baseline with { Shapes = [new("a", 10, 1), new("b", 11, 4), new("c", 12, 4)] };

        // a was pushed down and is marked, b was raised and is cleared, and the unchanged c gets
        // no write.
        Assert.Equal([new FloorMarkWrite("a", true), new FloorMarkWrite("b", false)], ZStackModel.ReconcileMarks(baseline, current));
        // A different self-reorder stamp or a changed shape id abandons the whole reconcile.
        Assert.Empty(ZStackModel.ReconcileMarks(baseline, current with { SelfReorderStamp = 2 }));
        Assert.Empty(ZStackModel.ReconcileMarks(baseline, current with { Shapes = [new("a", 99, 1), new("b", 11, 4), new("c", 12, 4)] }));
    }

    [Fact]
    public void Ordering_PushesHighestFirstAndDrainsRootContainersFirst()
    {
        // The highest position is pushed first: b at 5, then c at 3, then a at 1.
        Assert.Equal(["b", "c", "a"], ZStackModel.OrderForPushToBack([new("a", 1), new("b", 5), new("c", 3)]));
        // Lanes drain before sub containers, and the higher lane (position 3) goes first.
        Assert.Equal(["fclane_2", "fclane_1", "fcsub_1"],
            ZStackModel.OrderContainersForSweep([new(1, "fclane_1", false), new(2, "fcsub_1", false), new(3, "fclane_2", false)], Prefixes));
    }
}
