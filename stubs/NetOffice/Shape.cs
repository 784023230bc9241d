// Stand-in for NetOffice/PowerPoint: one shape kept in memory with its geometry, formats, text,
// tags and (for groups) its members; moving, sizing, flipping, reordering, ungrouping and deleting
// act on the slide it sits on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using NetOffice.OfficeApi;
using NetOffice.OfficeApi.Enums;
using NetOffice.PowerPointApi.Enums;

namespace NetOffice.PowerPointApi
{
    public class Shape : COMObject
    {
        private float _left, _top, _width, _height;

        internal Shape(Slide slide, MsoShapeType type, string baseName, float left, float top, float width, float height)
        {
            OwnerSlide = slide;
            Type = type;
            Id = slide.NextShapeId();
            Name = baseName + " " + Id;
            _left = left; _top = top; _width = width; _height = height;
            bool filled = type == MsoShapeType.msoAutoShape;
            Fill = new FillFormat(filled, 0xC47244);
            Line = new LineFormat(type != MsoShapeType.msoTextBox, 0x8F522F);
            HasTextFrame = type == MsoShapeType.msoAutoShape || type == MsoShapeType.msoTextBox ? MsoTriState.msoTrue : MsoTriState.msoFalse;
            TextFrame = new TextFrame(filled);
        }

        internal static Shape FromPath(Slide slide, MsoShapeType type, string baseName, List<(float X, float Y)> points)
        {
            float minX = points.Min(p => p.X), minY = points.Min(p => p.Y);
            var shape = new Shape(slide, type, baseName, minX, minY, points.Max(p => p.X) - minX, points.Max(p => p.Y) - minY);
            shape.Nodes.AddRange(points);
            return shape;
        }

        internal static Shape NewGroup(Slide slide, List<Shape> members)
        {
            var group = new Shape(slide, MsoShapeType.msoGroup, "Group", 0, 0, 0, 0);
            foreach (var m in members) m.GroupParent = group;
            group.Children.AddRange(members);
            return group;
        }

        internal Slide OwnerSlide { get; }
        internal Shape GroupParent { get; private set; }
        internal List<Shape> Children { get; } = new List<Shape>();
        /// <summary>Path points in slide coordinates, for lines and freeforms.</summary>
        internal List<(float X, float Y)> Nodes { get; } = new List<(float X, float Y)>();
        private List<Shape> Container => GroupParent?.Children ?? OwnerSlide.Items;
        internal bool IsOnSlide => Container.Contains(this) && (GroupParent == null || GroupParent.IsOnSlide);

        public int Id { get; }
        public string Name { get; set; }
        public string AlternativeText { get; set; } = string.Empty;
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;
        public MsoShapeType Type { get; }
        public MsoAutoShapeType AutoShapeType { get; internal set; }
        public Tags Tags { get; } = new Tags();
        public Adjustments Adjustments { get; } = new Adjustments();
        public FillFormat Fill { get; }
        public LineFormat Line { get; }
        public ShadowFormat Shadow { get; } = new ShadowFormat();
        public GlowFormat Glow { get; } = new GlowFormat();
        public SoftEdgeFormat SoftEdge { get; } = new SoftEdgeFormat();
        public MsoTriState HasTextFrame { get; }
        public TextFrame TextFrame { get; }
        public TextFrame2 TextFrame2 { get; } = new TextFrame2();
        public float Rotation { get; set; }
        public MsoTriState HorizontalFlip { get; internal set; } = MsoTriState.msoFalse;
        public MsoTriState VerticalFlip { get; internal set; } = MsoTriState.msoFalse;

        public MsoTriState Child => GroupParent != null ? MsoTriState.msoTrue : MsoTriState.msoFalse;
        /// <summary>Null for a shape that is not in a group.</summary>
        public Shape ParentGroup => GroupParent;
        public GroupShapes GroupItems => new GroupShapes(Children);

        /// <summary>An N x 2 array of the path's points in slide coordinates.</summary>
        public object Vertices
        {
            get
            {
                var v = new float[Nodes.Count, 2];
                for (int i = 0; i < Nodes.Count; i++) { v[i, 0] = Nodes[i].X; v[i, 1] = Nodes[i].Y; }
                return v;
            }
        }

        // A group's bounds are those of its members; moving or sizing it moves or scales them.
        public float Left { get => Type == MsoShapeType.msoGroup ? Children.Min(c => c.Left) : _left; set => Transform(Left, Top, 1, 1, value - Left, 0); }
        public float Top { get => Type == MsoShapeType.msoGroup ? Children.Min(c => c.Top) : _top; set => Transform(Left, Top, 1, 1, 0, value - Top); }
        public float Width
        {
            get => Type == MsoShapeType.msoGroup ? Children.Max(c => c.Left + c.Width) - Left : _width;
            set { if (Width == 0 && Type != MsoShapeType.msoGroup) _width = value; else Transform(Left, Top, value / Width, 1, 0, 0); }
        }
        public float Height
        {
            get => Type == MsoShapeType.msoGroup ? Children.Max(c => c.Top + c.Height) - Top : _height;
            set { if (Height == 0 && Type != MsoShapeType.msoGroup) _height = value; else Transform(Left, Top, 1, value / Height, 0, 0); }
        }

        private void Transform(float ox, float oy, float sx, float sy, float dx, float dy)
        {
            if (Type == MsoShapeType.msoGroup)
            {
                foreach (var c in Children) c.Transform(ox, oy, sx, sy, dx, dy);
                return;
            }
            _left = ox + (_left - ox) * sx + dx;
            _top = oy + (_top - oy) * sy + dy;
            _width *= sx;
            _height *= sy;
            for (int i = 0; i < Nodes.Count; i++)
                Nodes[i] = (ox + (Nodes[i].X - ox) * sx + dx, oy + (Nodes[i].Y - oy) * sy + dy);
        }

        /// <summary>Mirrors the shape within its bounds; flipping twice restores it.</summary>
        public void Flip(MsoFlipCmd flipCmd)
        {
            bool horizontal = flipCmd == MsoFlipCmd.msoFlipHorizontal;
            float l = Left, t = Top, w = Width, h = Height;
            if (horizontal) HorizontalFlip = HorizontalFlip == MsoTriState.msoTrue ? MsoTriState.msoFalse : MsoTriState.msoTrue;
            else VerticalFlip = VerticalFlip == MsoTriState.msoTrue ? MsoTriState.msoFalse : MsoTriState.msoTrue;
            for (int i = 0; i < Nodes.Count; i++)
                Nodes[i] = horizontal ? (2 * l + w - Nodes[i].X, Nodes[i].Y) : (Nodes[i].X, 2 * t + h - Nodes[i].Y);
        }

        /// <summary>Moves the shape in the stacking order of the slide or group it sits in.</summary>
        public void ZOrder(MsoZOrderCmd zOrderCmd)
        {
            var list = Container;
            int at = list.IndexOf(this);
            int to = zOrderCmd switch
            {
                MsoZOrderCmd.msoBringToFront => list.Count - 1,
                MsoZOrderCmd.msoSendToBack => 0,
                MsoZOrderCmd.msoBringForward => Math.Min(at + 1, list.Count - 1),
                MsoZOrderCmd.msoSendBackward => Math.Max(at - 1, 0),
                _ => throw new ArgumentException($"Unknown z-order command {(int)zOrderCmd}.", nameof(zOrderCmd))
            };
            list.RemoveAt(at);
            list.Insert(to, this);
        }

        /// <summary>Puts a group's members back on the slide in its place (and in the selection, if it was selected) and returns them.</summary>
        public ShapeRange Ungroup()
        {
            if (Type != MsoShapeType.msoGroup)
                throw new COMException("This shape is not a group.");
            int at = OwnerSlide.Items.IndexOf(this);
            OwnerSlide.Items.RemoveAt(at);
            OwnerSlide.Items.InsertRange(at, Children);
            foreach (var c in Children) c.GroupParent = null;
            var selection = OwnerSlide.Application.ActiveWindow?.Selection;
            if (selection != null && selection.Shapes.Remove(this)) selection.Shapes.AddRange(Children);
            return new ShapeRange(OwnerSlide, Children);
        }

        public void Delete()
        {
            if (!Container.Remove(this))
                throw new COMException("The shape has already been deleted.");
        }
    }

    /// <summary>The members of a group, 1-based.</summary>
    public class GroupShapes : COMObject
    {
        private readonly List<Shape> _items;

        internal GroupShapes(List<Shape> items) { _items = items; }

        public int Count => _items.Count;
        /// <summary>
        /// No bounds check: index 0 or past Count throws .NET's ArgumentOutOfRangeException here,
        /// where PowerPoint raises a COM error.
        /// </summary>
        public Shape this[int index] => _items[index - 1];
    }

    /// <summary>A shape's adjustment handles, 1-based; an unset handle reads 0.</summary>
    public class Adjustments : COMObject
    {
        private readonly Dictionary<int, float> _values = new Dictionary<int, float>();

        /// <summary>
        /// Any index from 1 up is accepted and an unset one reads 0; PowerPoint's Adjustments has a
        /// fixed count for each shape type and fails past it.
        /// </summary>
        public float this[int index]
        {
            get => index >= 1 ? _values.GetValueOrDefault(index) : throw new COMException("Adjustment index out of range.");
            set => _values[index >= 1 ? index : throw new COMException("Adjustment index out of range.")] = value;
        }
    }

    public class TextFrame : COMObject
    {
        internal TextFrame(bool autoShape)
        {
            TextRange = new TextRange(autoShape);
            AutoSize = autoShape ? PpAutoSize.ppAutoSizeNone : PpAutoSize.ppAutoSizeShapeToFitText;
            VerticalAnchor = autoShape ? MsoVerticalAnchor.msoAnchorMiddle : MsoVerticalAnchor.msoAnchorTop;
        }

        public TextRange TextRange { get; }
        public float MarginLeft { get; set; } = 7.2f;
        public float MarginTop { get; set; } = 3.6f;
        public float MarginRight { get; set; } = 7.2f;
        public float MarginBottom { get; set; } = 3.6f;
        public PpAutoSize AutoSize { get; set; }
        public MsoTextOrientation Orientation { get; set; } = MsoTextOrientation.msoTextOrientationHorizontal;
        public MsoVerticalAnchor VerticalAnchor { get; set; }
        public MsoTriState WordWrap { get; set; } = MsoTriState.msoTrue;
    }

    public class TextRange : COMObject
    {
        internal TextRange(bool autoShape)
        {
            Font = new Font(autoShape ? 0xFFFFFF : 0);
            ParagraphFormat = new ParagraphFormat { Alignment = autoShape ? PpParagraphAlignment.ppAlignCenter : PpParagraphAlignment.ppAlignLeft };
        }

        public string Text { get; set; } = string.Empty;
        public Font Font { get; }
        public ParagraphFormat ParagraphFormat { get; }
    }

    public class Font : COMObject
    {
        internal Font(int rgb) { Color = new ColorFormat(rgb); }

        public string Name { get; set; } = "Calibri";
        public float Size { get; set; } = 18f;
        public MsoTriState Bold { get; set; } = MsoTriState.msoFalse;
        public MsoTriState Italic { get; set; } = MsoTriState.msoFalse;
        public MsoTriState Underline { get; set; } = MsoTriState.msoFalse;
        public ColorFormat Color { get; }
    }

    public class ParagraphFormat : COMObject
    {
        public PpParagraphAlignment Alignment { get; set; }
    }
}
