using System;

namespace Flowcharts.Core.ZOrder;

/// <summary>
/// Pure algorithm that keeps a companion directly above its parent shape when the physical Visio
/// z-order drifts.
/// </summary>
/// <remarks>
/// The adapter supplies the live position reads and one-cell steps through
/// <see cref="ICompanionPinHost"/>.
/// <para>If the companion already sits immediately above its parent, nothing is done. If the parent
/// is the topmost shape, the companion is brought straight to the front in a single step instead
/// of walking it up the stack.</para>
/// <para>A parent that is a group member is skipped.</para>
/// </remarks>
public static class CompanionPin
{
    public static void Settle(ICompanionPinHost host)
    {
        if (host == null) throw new ArgumentNullException(nameof(host));
        if (host.ParentIsGroupMember()) return;

        int companion = host.ReadCompanionPosition();
        int target = host.ReadParentPosition();
        // Higher positions sit higher in the stack, so target + 1 is directly above the parent.
        if (companion == target + 1) return;

        if (host.ParentIsTopmost())
        {
            host.BringCompanionToFront();
            return;
        }

        // Capping each walk at the shape count ends it even if the steps never reach the parent.
        int n = host.ShapeCount;
        if (companion < target)
        {
            /* Walk up until the companion sits on the parent. */
            for (int i = 0; i < n; i++)
            {
                host.StepCompanion(up: true);
                int after = host.ReadCompanionPosition();
                if (after == companion) break; /* blocked: companion cannot move further */
                companion = after;
                // Each step swaps the companion with a neighbour, which may be the parent, so the
                // parent's position is read again after every step.
                target = host.ReadParentPosition();
                if (companion > target) break; /* overshoot guard */
            }
        }
        else
        {
            /* Walk down until the companion sits on the parent while above it. */
            for (int i = 0; i < n; i++)
            {
                if (companion == target + 1) break;
                host.StepCompanion(up: false);
                int after = host.ReadCompanionPosition();
                if (after == companion) break; /* blocked: companion cannot move further */
                companion = after;
                target = host.ReadParentPosition();
                // Stepping down past the parent leaves the companion just below it, so one step up
                // puts it back directly above.
                if (companion < target)
                {
                    host.StepCompanion(up: true);
                    break;
                }
            }
        }
    }
}
