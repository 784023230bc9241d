using OpContracts = OfficePlatform.Contracts;

namespace OfficePlatform.Implementation.NetOffice
{
    /// <summary>
    /// Seam over the COM plumbing that <see cref="Handlers.ShapeSelectionHandler"/> normally drives
    /// via <c>Application.get_Selection()</c>: the selection's <c>ShapeRange</c> and the underlying
    /// mutation calls.
    /// <para>
    /// The only production implementation lives in
    /// <c>PowerPointClientSource/ShapeSelectionHandler.cs</c>; the abstraction exists purely to let
    /// the handler's non-COM logic (error message assembly, context derivation) be unit tested with
    /// a hand-written fake — no live PowerPoint instance required.
    /// </para>
    /// </summary>
    internal interface IShapeSelectionSource
    {
        /// <summary>Number of shapes in the selection (<c>ShapeRange.Count</c>).</summary>
        int GetCount();

        /// <summary>Names of the shapes in the selection, in range order (<c>ShapeRange</c> item <c>Name</c>).</summary>
        System.Collections.Generic.IReadOnlyList<string> GetShapeNames();

        /// <summary>Calls <c>ShapeRange.Align(command, relativeToSlide ? true : false)</c>.</summary>
        void Align(OpContracts.Enums.AlignCommand command, bool relativeToSlide);

        /// <summary>Calls <c>ShapeRange.Distribute(command, relativeToSlide ? true : false)</c>.</summary>
        void Distribute(OpContracts.Enums.DistributeCommand command, bool relativeToSlide);

        /// <summary>
        /// Calls <c>ShapeRange.Group()</c>, then builds the <see cref="OpContracts.IShape"/> for the
        /// resulting group handle's <c>Shapes.Item(1)</c>. Relies on the caller querying
        /// <see cref="GetCount"/> first so the group result is non-null.
        /// </summary>
        OpContracts.IShape Group();

        /// <summary>
        /// Calls <c>ShapeRange.Ungroup()</c> and returns the resulting <c>ShapeRange.Count</c>.
        /// Returns <c>0</c> without calling <c>Ungroup</c> when, after parent-group deduplication,
        /// no groups are selected.
        /// </summary>
        int UngroupAll();
    }
}
