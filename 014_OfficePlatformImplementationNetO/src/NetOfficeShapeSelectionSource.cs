/*
 * Exposes the shapes selected in PowerPoint as a range that it fetches again on every call, never
 * at construction, so each result reflects the selection at that moment. The range comes either
 * from the application's active window or from a function passed in by the caller. Counting and
 * name listing catch every failure and return 0 or a partial or empty list. Align and Distribute
 * let errors from the native calls propagate. Group returns null on failure, and UngroupAll skips
 * shapes that throw.
 */
using System;
using System.Collections.Generic;
using NetOffice.PowerPointApi;
using OfficePlatform.Contracts.Enums;
using OfficePlatform.Implementation.NetOffice.Helpers;

namespace OfficePlatform.Implementation.NetOffice
{
    internal sealed class NetOfficeShapeSelectionSource : IShapeSelectionSource, OfficePlatform.Contracts.IShapeSelection
    {
        /// <summary>
        /// Read only by GetShapeRangeFromApp; it is null when the function-based constructor is
        /// used, and that constructor never wires GetShapeRangeFromApp.
        /// </summary>
        private readonly Application _app;
        /// <summary>
        /// Invoked by each public method, and its result is not cached between calls, so a later
        /// call can see a different selection.
        /// </summary>
        private readonly Func<ShapeRange> _getShapeRange;

        internal NetOfficeShapeSelectionSource(Application app)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
            // The method group captures this instance, so every call reads the live selection of
            // _app.
            _getShapeRange = GetShapeRangeFromApp;
        }

        internal NetOfficeShapeSelectionSource(Func<ShapeRange> getShapeRange)
        {
            _app = null;
            _getShapeRange = getShapeRange ?? throw new ArgumentNullException(nameof(getShapeRange));
        }

        public int GetCount()
        {
            try
            {
                // A null range and any exception from the COM read both give 0.
                return _getShapeRange()?.Count ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        public IReadOnlyList<string> GetShapeNames()
        {
            var names = new List<string>();
            try
            {
                var shapeRange = _getShapeRange();
                if (shapeRange == null) return names;

                // Shape collections are 1-based, so the loop runs from 1 to Count inclusive; three
                // selected shapes give indices 1, 2 and 3.
                for (int i = 1; i <= shapeRange.Count; i++)
                {
                    // A shape whose Name read throws is skipped, so the list can hold fewer
                    // entries than GetCount reports.
                    try { names.Add(shapeRange[i].Name); }
                    catch { }
                }
            }
            catch { }
            return names;
        }

        public void Align(AlignCommand command, bool relativeToSlide)
        {
            var shapeRange = _getShapeRange();
            if (shapeRange == null) return;

            // The bool becomes MsoTriState: true aligns against the slide, false against the
            // selected shapes themselves.
            var relativeTo = relativeToSlide
                ? global::NetOffice.OfficeApi.Enums.MsoTriState.msoTrue
                : global::NetOffice.OfficeApi.Enums.MsoTriState.msoFalse;

            shapeRange.Align(MsoEnumMapper.ToMsoAlignCmd(command), relativeTo);
        }

        public void Distribute(DistributeCommand command, bool relativeToSlide)
        {
            var shapeRange = _getShapeRange();
            if (shapeRange == null) return;

            var relativeTo = relativeToSlide
                ? global::NetOffice.OfficeApi.Enums.MsoTriState.msoTrue
                : global::NetOffice.OfficeApi.Enums.MsoTriState.msoFalse;

            shapeRange.Distribute(MsoEnumMapper.ToMsoDistributeCmd(command), relativeTo);
        }

        public OfficePlatform.Contracts.IShape Group()
        {
            var shapeRange = _getShapeRange();
            // Grouping needs at least two shapes, so a null range or a single shape returns null
            // without calling Group.
            if (shapeRange == null || shapeRange.Count < 2) return null;

            try
            {
                // Any failure from the native Group call becomes a null result instead of an
                // exception.
                var nativeGroup = shapeRange.Group();
                return new NetOfficeShape(nativeGroup);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns how many shapes the ungrouped groups became, as IShapeSelectionSource promises;
        /// shapes that are not groups and shapes that throw are skipped without stopping the loop.
        /// </summary>
        public int UngroupAll()
        {
            var shapeRange = _getShapeRange();
            if (shapeRange == null) return 0;

            int ungrouped = 0;
            // Count is read once before the loop, so the loop bound stays fixed while groups are
            // ungrouped.
            var count = shapeRange.Count;
            for (int i = 1; i <= count; i++)
            {
                try
                {
                    var shape = shapeRange[i];
                    if (shape.Type == global::NetOffice.OfficeApi.Enums.MsoShapeType.msoGroup)
                    {
                        // Ungroup returns the group's former members; a group of 3 and a group of
                        // 2 give a total of 5.
                        ungrouped += shape.Ungroup().Count;
                    }
                }
                catch { }
            }
            return ungrouped;
        }

        private ShapeRange GetShapeRangeFromApp()
        {
            try
            {
                // The null-conditional covers a missing window, and the catch turns any COM error
                // while reading the selection into null.
                var selection = _app.ActiveWindow?.Selection;
                if (selection == null) return null;
                return selection.ShapeRange;
            }
            catch
            {
                return null;
            }
        }
    }
}
