namespace Flowcharts.Core.ZOrder
{
    /// <summary>
    /// The document operations the pin policy needs, over plain Z-positions
    /// (1 = bottom) so the policy never sees a PowerPoint shape.
    /// </summary>
    public interface ICompanionPinHost
    {
        /// <summary>Shapes on the whole slide — recursive, so members of
        /// nested groups count. A group counts as one shape.</summary>
        int ShapeCount { get; }

        /// <summary>The companion's Z-position.</summary>
        int ReadCompanionPosition();

        /// <summary>The parent's Z-position (its icon's when it is a native group).</summary>
        int ReadParentPosition();

        /// <summary>
        /// True when the parent sits inside a group, where its Z-position is counted among the
        /// group's members.
        /// </summary>
        bool ParentIsGroupMember();

        /// <summary>True when the parent is the topmost shape on the slide.</summary>
        bool ParentIsTopmost();

        /// <summary>One step: up = one up, otherwise one down.</summary>
        void StepCompanion(bool up);

        /// <summary>
        /// Moves the companion straight to the top of the slide, in one call instead of many single
        /// steps.
        /// </summary>
        void BringCompanionToFront();
    }
}
