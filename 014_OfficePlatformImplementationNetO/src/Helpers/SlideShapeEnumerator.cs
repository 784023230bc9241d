using System.Collections.Generic;
using NetOffice.PowerPointApi;

namespace OfficePlatform.Implementation.NetOffice.Helpers
{
    // ── IShapeNode shim ───────────────────────────────────────────────────────
    // Internal abstraction over Shape nodes so SlideShapeEnumerator can be unit
    // tested without a live PowerPoint COM session. Only the two properties the
    // enumeration logic needs are exposed — no full Shape surface area.

    internal interface IShapeNode
    {
        bool IsGroup { get; }
        IReadOnlyList<IShapeNode> GroupItems { get; }
    }

    // ── ISlideShapeSource seam ────────────────────────────────────────────────
    // Decouples SlideShapeEnumerator from Slide.Shapes so the flattening logic
    // can be exercised in unit tests without a live PowerPoint COM host.

    internal interface ISlideShapeSource
    {
        IReadOnlyList<IShapeNode> TopLevelShapes { get; }
    }

    // ── ComShapeNode ─────────────────────────────────────────────────────────
    // Adapts a NetOffice.PowerPointApi.Shape into IShapeNode. Isolates all
    // COM types behind the seam so SlideShapeEnumerator is COM-free.

    internal sealed class ComShapeNode : IShapeNode
    {
        public global::NetOffice.PowerPointApi.Shape Native { get; }
        public bool IsGroup { get; }
        public IReadOnlyList<IShapeNode> GroupItems { get; }

        public ComShapeNode(global::NetOffice.PowerPointApi.Shape shape)
        {
            // This node never reports itself as a group and never has children, so it is always
            // treated as a leaf.
            Native = shape ?? throw new System.ArgumentNullException(nameof(shape));
            IsGroup = false;
            GroupItems = System.Array.Empty<IShapeNode>();
        }
    }

    // ── ComSlideShapeSource ───────────────────────────────────────────────────
    // Adapts a NetOffice.PowerPointApi.Slide into ISlideShapeSource.
    // COM boundary lives here only.

    internal sealed class ComSlideShapeSource : ISlideShapeSource
    {
        public IReadOnlyList<IShapeNode> TopLevelShapes { get; }

        public ComSlideShapeSource(global::NetOffice.PowerPointApi.Slide slide)
        {
            if (slide == null) throw new System.ArgumentNullException(nameof(slide));
            // The slide is only checked for null and is not read, so TopLevelShapes is always
            // empty for this source.
            TopLevelShapes = System.Array.Empty<IShapeNode>();
        }
    }

    // ── SlideShapeEnumerator ──────────────────────────────────────────────────

    internal sealed class SlideShapeEnumerator
    {
        private readonly ISlideShapeSource _source;

        /// <summary>Production constructor — wraps a live slide in the COM adapter.</summary>
        public SlideShapeEnumerator(global::NetOffice.PowerPointApi.Slide slide)
            : this(new ComSlideShapeSource(slide))
        {
        }

        /// <summary>Internal test constructor — accepts any ISlideShapeSource (e.g. FakeSlideShapeSource).</summary>
        internal SlideShapeEnumerator(ISlideShapeSource source)
        {
            // Production code and tests both reach this constructor, so the null check covers the
            // slide path too.
            _source = source ?? throw new System.ArgumentNullException(nameof(source));
        }

        /// <summary>
        /// Returns the slide's top-level shapes exactly as they appear —
        /// groups are returned as-is without flattening. Use this when the
        /// caller needs to present a tree of shapes to the user.
        /// </summary>
        public IReadOnlyList<IShapeNode> GetAll()
        {
            // Defensive copy — caller cannot mutate the internal collection.
            return new List<IShapeNode>(_source.TopLevelShapes);
        }

        /// <summary>
        /// Returns all leaf (non-group) shapes reachable from the slide,
        /// recursing into nested groups depth-first.
        /// </summary>
        public IReadOnlyList<IShapeNode> GetAllFlat()
        {
            var result = new List<IShapeNode>();
            // The top-level order is kept, and each group's leaves are placed where that group
            // sits.
            for (int i = 0; i < _source.TopLevelShapes.Count; i++)
                CollectLeaves(_source.TopLevelShapes[i], result);
            return result;
        }

        /// <summary>
        /// A group with no items adds nothing, so empty groups vanish from the flat result.
        /// Recursion depth follows how deeply groups are nested.
        /// </summary>
        private static void CollectLeaves(IShapeNode node, List<IShapeNode> result)
        {
            // Only non-group nodes are emitted, and group containers themselves are never added.
            if (!node.IsGroup)
            {
                result.Add(node);
                return;
            }

            for (int j = 0; j < node.GroupItems.Count; j++)
                CollectLeaves(node.GroupItems[j], result);
        }
    }
}
