// Stand-in for NetOffice/PowerPoint: a slide's shape collection, shape ranges (align, distribute,
// group, select) and the freeform builder, working on the in-memory shapes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using NetOffice.OfficeApi.Enums;

namespace NetOffice.PowerPointApi
{
    /// <summary>The slide's top-level shapes, 1-based, back to front.</summary>
    public class Shapes : COMObject
    {
        private readonly Slide _slide;

        internal Shapes(Slide slide) { _slide = slide; }

        public int Count => _slide.Items.Count;

        public Shape this[int index] =>
            index >= 1 && index <= _slide.Items.Count
                ? _slide.Items[index - 1]
                : throw new COMException("The index into the specified collection is out of bounds.");

        public Shape AddShape(MsoAutoShapeType type, float left, float top, float width, float height)
        {
            var shape = Add(new Shape(_slide, MsoShapeType.msoAutoShape, type.ToString().Substring("msoShape".Length), left, top, width, height));
            shape.AutoShapeType = type;
            return shape;
        }

        public Shape AddTextbox(MsoTextOrientation orientation, float left, float top, float width, float height)
        {
            var shape = Add(new Shape(_slide, MsoShapeType.msoTextBox, "TextBox", left, top, width, height));
            shape.TextFrame.Orientation = orientation;
            return shape;
        }

        public Shape AddLine(float beginX, float beginY, float endX, float endY)
        {
            var shape = Add(Shape.FromPath(_slide, MsoShapeType.msoLine, "Straight Connector",
                new List<(float X, float Y)> { (beginX, beginY), (endX, endY) }));
            if (endX < beginX) shape.HorizontalFlip = MsoTriState.msoTrue;
            if (endY < beginY) shape.VerticalFlip = MsoTriState.msoTrue;
            return shape;
        }

        /// <summary>Open freeform through the rows of an N x 2 array of slide coordinates.</summary>
        public Shape AddPolyline(float[,] safeArrayOfPoints)
        {
            var points = new List<(float X, float Y)>();
            for (int i = 0; i < safeArrayOfPoints.GetLength(0); i++)
                points.Add((safeArrayOfPoints[i, 0], safeArrayOfPoints[i, 1]));
            return Add(Shape.FromPath(_slide, MsoShapeType.msoFreeform, "Freeform", points));
        }

        public FreeformBuilder BuildFreeform(MsoEditingType editingType, float x1, float y1)
            => new FreeformBuilder(this, x1, y1);

        /// <summary>
        /// Only an array of 1-based indices is taken here; PowerPoint's Range also accepts a single
        /// index, shape names, or no argument for all shapes.
        /// </summary>
        public ShapeRange Range(int[] indices) => new ShapeRange(_slide, indices.Select(i => this[i]));

        internal Shape Add(Shape shape)
        {
            _slide.Items.Add(shape);
            return shape;
        }

        internal Slide Slide => _slide;
    }

    public class FreeformBuilder : COMObject
    {
        private readonly Shapes _shapes;
        private readonly List<(float X, float Y)> _nodes = new List<(float X, float Y)>();

        internal FreeformBuilder(Shapes shapes, float x1, float y1)
        {
            _shapes = shapes;
            _nodes.Add((x1, y1));
        }

        /// <summary>
        /// The segment and editing types are ignored and only the coordinates are kept; PowerPoint
        /// records both for each node.
        /// </summary>
        public void AddNodes(MsoSegmentType segmentType, MsoEditingType editingType, float x1, float y1)
            => _nodes.Add((x1, y1));

        /// <summary>A curve: two control points, then its end.</summary>
        public void AddNodes(MsoSegmentType segmentType, MsoEditingType editingType, float x1, float y1, float x2, float y2, float x3, float y3)
        {
            _nodes.Add((x1, y1));
            _nodes.Add((x2, y2));
            _nodes.Add((x3, y3));
        }

        public Shape ConvertToShape()
            => _shapes.Add(Shape.FromPath(_shapes.Slide, MsoShapeType.msoFreeform, "Freeform", new List<(float X, float Y)>(_nodes)));
    }

    /// <summary>A set of shapes on one slide, 1-based.</summary>
    public class ShapeRange : COMObject
    {
        private readonly Slide _slide;
        private readonly List<Shape> _items;

        internal ShapeRange(Slide slide, IEnumerable<Shape> shapes)
        {
            _slide = slide;
            _items = shapes.ToList();
        }

        public int Count => _items.Count;

        public Shape this[int index] =>
            index >= 1 && index <= _items.Count
                ? _items[index - 1]
                : throw new COMException("The index into the specified collection is out of bounds.");

        /// <summary>Makes these shapes the window's selection.</summary>
        public void Select()
        {
            // There is no Replace argument, so the selection is always replaced; PowerPoint does
            // that by default but adds to the selection when Replace is false.
            var window = _slide?.Application.ActiveWindow;
            if (window != null) window.Selection.Shapes = new List<Shape>(_items);
        }

        /// <summary>Lines the shapes up on an edge or centre of their bounds, or of the slide when relativeTo is true.</summary>
        public void Align(MsoAlignCmd alignCmd, MsoTriState relativeTo)
        {
            if (_items.Count == 0) return;
            bool toSlide = relativeTo != MsoTriState.msoFalse;
            var setup = ((Presentation)_slide.Parent).PageSetup;
            float minX = toSlide ? 0 : _items.Min(s => s.Left), maxX = toSlide ? setup.SlideWidth : _items.Max(s => s.Left + s.Width);
            float minY = toSlide ? 0 : _items.Min(s => s.Top), maxY = toSlide ? setup.SlideHeight : _items.Max(s => s.Top + s.Height);
            foreach (var s in _items)
            {
                switch (alignCmd)
                {
                    case MsoAlignCmd.msoAlignLefts: s.Left = minX; break;
                    case MsoAlignCmd.msoAlignCenters: s.Left = (minX + maxX) / 2 - s.Width / 2; break;
                    case MsoAlignCmd.msoAlignRights: s.Left = maxX - s.Width; break;
                    case MsoAlignCmd.msoAlignTops: s.Top = minY; break;
                    case MsoAlignCmd.msoAlignMiddles: s.Top = (minY + maxY) / 2 - s.Height / 2; break;
                    case MsoAlignCmd.msoAlignBottoms: s.Top = maxY - s.Height; break;
                }
            }
        }

        /// <summary>
        /// Spaces the shapes with equal gaps between the first and last (by position), or between the
        /// slide's edges when relativeTo is true.
        /// </summary>
        public void Distribute(MsoDistributeCmd distributeCmd, MsoTriState relativeTo)
        {
            if (_items.Count < 2) return;
            bool horizontal = distributeCmd == MsoDistributeCmd.msoDistributeHorizontally;
            bool toSlide = relativeTo != MsoTriState.msoFalse;
            var setup = ((Presentation)_slide.Parent).PageSetup;
            Func<Shape, float> pos = s => horizontal ? s.Left : s.Top;
            Func<Shape, float> size = s => horizontal ? s.Width : s.Height;
            var sorted = _items.OrderBy(pos).ToList();
            float start = toSlide ? 0 : pos(sorted[0]);
            float end = toSlide ? (horizontal ? setup.SlideWidth : setup.SlideHeight) : pos(sorted[^1]) + size(sorted[^1]);
            float gap = (end - start - sorted.Sum(size)) / (sorted.Count - 1);
            float at = start;
            foreach (var s in sorted)
            {
                if (horizontal) s.Left = at; else s.Top = at;
                at += size(s) + gap;
            }
        }

        /// <summary>
        /// Replaces the shapes on the slide by one group holding them, placed at the front-most
        /// member's position in the stacking order; a selection holding members then holds the group.
        /// </summary>
        public Shape Group()
        {
            if (_items.Count < 2 || _items.Any(s => s.GroupParent != null || !_slide.Items.Contains(s)))
                throw new COMException("Only two or more top-level shapes of one slide can be grouped.");
            var members = _items.OrderBy(s => _slide.Items.IndexOf(s)).ToList();
            int at = _slide.Items.IndexOf(members[^1]) - (members.Count - 1);
            foreach (var s in members) _slide.Items.Remove(s);
            var group = Shape.NewGroup(_slide, members);
            _slide.Items.Insert(at, group);
            var selection = _slide.Application.ActiveWindow?.Selection;
            if (selection != null && selection.Shapes.Intersect(members).Any()) selection.Shapes = new List<Shape> { group };
            return group;
        }
    }
}
