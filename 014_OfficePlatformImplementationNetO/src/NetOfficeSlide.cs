/*
 * Presents a single PowerPoint slide behind several interfaces and passes each one to a dedicated
 * helper: context reading, shape creation, lookup, lifecycle (delete, z-order, grouping), slide
 * metadata, render and batch cycles, animations and export. The public constructor builds every
 * helper from the native slide. It gives one lookup source to both the locator and the factory,
 * and one snapshot store to both the shape wrapper and the render controller. The internal
 * constructor accepts ready-made helpers and leaves NativeSlide null. Native shapes coming back
 * from helpers are turned into IShape through _wrapShape before they leave the class. Animations
 * and export are built lazily unless injected.
 */
using System;
using System.Collections.Generic;
using NetOffice.PowerPointApi;
using OfficePlatform.Contracts;
using OfficePlatform.Contracts.Results;
using OfficePlatform.Contracts.Specs;
using OfficePlatform.Contracts.ValueObjects;
using OfficePlatform.Implementation.NetOffice.Helpers;
using OfficePlatform.Implementation.NetOffice.Diagnostics;
using OfficePlatform.Implementation.NetOffice.Slide;

namespace OfficePlatform.Implementation.NetOffice
{
    public sealed class NetOfficeSlide : ISlide, ISlideContext, IShapeFactory, IShapeLookup, IShapeLifecycle, ISlideMetadata, IRenderCycle, ISlideAnimations, ISlideExport
    {
        private readonly SlideContextReader _context;
        private readonly ShapeManager _factory;
        private readonly ShapeLocator _lookup;
        private readonly ShapeLifecycleManager _lifecycle;
        private readonly SlideMetadataStore _metadata;
        /// <summary>
        /// Turns a native shape into IShape; in the public constructor every wrapped shape gets the
        /// same snapshot store that _renderCycle holds.
        /// </summary>
        private readonly Func<global::NetOffice.PowerPointApi.Shape, IShape> _wrapShape;
        private readonly RenderCycleController _renderCycle;

        /// <summary>
        /// Null when the internal constructor was used.
        /// </summary>
        public global::NetOffice.PowerPointApi.Slide NativeSlide { get; }

        public NetOfficeSlide(global::NetOffice.PowerPointApi.Slide slide)
        {
            // A null slide is rejected before any helper is built.
            if ((global::NetOffice.COMObject)slide == (global::NetOffice.COMObject)null) throw new ArgumentNullException(nameof(slide));
            NativeSlide = slide;
            _context = new SlideContextReader(slide);
            // One store, shared between the wrapper lambda and the render controller, so both work
            // against the same snapshots.
            var snapshotStore = new SlideSnapshotStore();
            _wrapShape = s => new NetOfficeShape(s, snapshotStore);
            // One lookup source feeds both ShapeLocator and ShapeManager, so finding shapes and
            // creating shapes see the slide through the same adapter.
            var lookupSource = new ComShapeLookupSource(slide);
            _lookup = new ShapeLocator(lookupSource);
            // Created before _factory because ShapeManager takes the lifecycle manager as an
            // argument.
            _lifecycle = new ShapeLifecycleManager(slide);
            _factory = new ShapeManager(new ComShapeCollectionAdapter(slide), new NetOfficeFreeformSessionFactory(slide), lookupSource, _lifecycle, _wrapShape);
            _metadata = new SlideMetadataStore(slide);
            // The first argument is an empty action; GetAll is passed so the controller can
            // enumerate the slide's current shapes as wrapped IShape objects.
            _renderCycle = new RenderCycleController(
                _ => { },
                snapshotStore,
                GetAll);
        }

        /// <summary>
        /// Takes every helper as given, without null checks. When animations or export are left
        /// null, the lazy properties later build defaults from NativeSlide, which this constructor
        /// sets to null.
        /// </summary>
        internal NetOfficeSlide(
            SlideContextReader context,
            ShapeManager factory,
            ShapeLocator lookup,
            ShapeLifecycleManager lifecycle,
            SlideMetadataStore metadata,
            RenderCycleController renderCycle,
            Func<global::NetOffice.PowerPointApi.Shape, IShape> wrapShape,
            ISlideAnimations animations = null,
            ISlideExport export = null)
        {
            NativeSlide = null;
            _context = context;
            _factory = factory;
            _lookup = lookup;
            _lifecycle = lifecycle;
            _metadata = metadata;
            _renderCycle = renderCycle;
            _wrapShape = wrapShape;
            _animations = animations;
            _export = export;
        }

        public bool IsAvailable => _context.IsAvailable;
        public int SlideIndex => _context.GetSlideIndex();

        public SlideSize GetSlideSize() => _context.GetSlideSize();

        /// <summary>
        /// The factory creates the native shape, which is then wrapped and styled in a fixed order:
        /// fill, line, text, then metadata tag. Each null part of the spec is skipped. If an Apply
        /// step throws, the exception is reported and rethrown with the shape already added to the
        /// slide.
        /// </summary>
        public IShape AddAutoShape(AutoShapeSpec spec)
        {
            try
            {
                var shape = _wrapShape(_factory.AddAutoShape(spec));
                if (spec.Fill != null) shape.ApplyFill(spec.Fill);
                if (spec.Line != null) shape.ApplyLine(spec.Line);
                if (spec.Text != null) shape.ApplyText(spec.Text);
                if (spec.MetadataTag != null) shape.MetadataTag = spec.MetadataTag;
                return shape;
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new Dictionary<string, string> { ["method"] = nameof(AddAutoShape) });
                throw;
            }
        }

        /// <summary>
        /// Text boxes take only text and a metadata tag after creation; there is no fill or line
        /// step here.
        /// </summary>
        public IShape AddTextBox(TextBoxSpec spec)
        {
            try
            {
                var shape = _wrapShape(_factory.AddTextBox(spec));
                if (spec.Text != null) shape.ApplyText(spec.Text);
                if (spec.MetadataTag != null) shape.MetadataTag = spec.MetadataTag;
                return shape;
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new Dictionary<string, string> { ["method"] = nameof(AddTextBox) });
                throw;
            }
        }

        /// <summary>
        /// Polylines, Beziers and lines only get line formatting and a tag; no fill or text is
        /// applied.
        /// </summary>
        public IShape AddPolyline(PolylineSpec spec)
        {
            try
            {
                var shape = _wrapShape(_factory.AddPolyline(spec));
                if (spec.Line != null) shape.ApplyLine(spec.Line);
                if (spec.MetadataTag != null) shape.MetadataTag = spec.MetadataTag;
                return shape;
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new Dictionary<string, string> { ["method"] = nameof(AddPolyline) });
                throw;
            }
        }

        public IShape AddBezier(BezierSpec spec)
        {
            try
            {
                var shape = _wrapShape(_factory.AddBezier(spec));
                if (spec.Line != null) shape.ApplyLine(spec.Line);
                if (spec.MetadataTag != null) shape.MetadataTag = spec.MetadataTag;
                return shape;
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new Dictionary<string, string> { ["method"] = nameof(AddBezier) });
                throw;
            }
        }


        public IShape AddLine(LineShapeSpec spec)
        {
            try
            {
                var shape = _wrapShape(_factory.AddLine(spec));
                if (spec.Line != null) shape.ApplyLine(spec.Line);
                if (spec.MetadataTag != null) shape.MetadataTag = spec.MetadataTag;
                return shape;
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new Dictionary<string, string> { ["method"] = nameof(AddLine) });
                throw;
            }
        }

        /// <summary>
        /// Returns null when the locator finds no entry; with the public constructor's wrapper,
        /// each call makes a new NetOfficeShape, so two calls give two distinct objects for the
        /// same shape.
        /// </summary>
        public IShape FindByName(string name)
        {
            try
            {
                var entry = _lookup.FindByName(name);
                return entry == null ? null : _wrapShape(entry.NativeShape);
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new Dictionary<string, string> { ["method"] = nameof(FindByName) });
                throw;
            }
        }

        /// <summary>
        /// The locator decides which match counts as first; this method only wraps that entry or
        /// returns null.
        /// </summary>
        public IShape FindFirstByPrefix(string prefix)
        {
            try
            {
                var entry = _lookup.FindFirstByPrefix(prefix);
                return entry == null ? null : _wrapShape(entry.NativeShape);
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new Dictionary<string, string> { ["method"] = nameof(FindFirstByPrefix) });
                throw;
            }
        }

        /// <summary>
        /// The list is sized from the entry count and keeps the locator's order; no matches give an
        /// empty list, not null.
        /// </summary>
        public IReadOnlyList<IShape> FindAllByPrefix(string prefix)
        {
            try
            {
                var entries = _lookup.FindAllByPrefix(prefix);
                var shapes = new List<IShape>(entries.Count);
                foreach (var entry in entries)
                {
                    shapes.Add(_wrapShape(entry.NativeShape));
                }
                return shapes;
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new Dictionary<string, string> { ["method"] = nameof(FindAllByPrefix) });
                throw;
            }
        }

        /// <summary>
        /// Also serves as the shape source handed to RenderCycleController, so failures here are
        /// reported whether the caller or the controller triggered them.
        /// </summary>
        public IReadOnlyList<IShape> GetAll()
        {
            try
            {
                var entries = _lookup.GetAll();
                var shapes = new List<IShape>(entries.Count);
                foreach (var entry in entries)
                {
                    shapes.Add(_wrapShape(entry.NativeShape));
                }
                return shapes;
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new Dictionary<string, string> { ["method"] = nameof(GetAll) });
                throw;
            }
        }

        /// <summary>
        /// Answers from the locator without wrapping any shape.
        /// </summary>
        public bool Exists(string name)
        {
            try
            {
                return _lookup.Exists(name);
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new Dictionary<string, string> { ["method"] = nameof(Exists) });
                throw;
            }
        }

        /// <summary>
        /// Single-name delete returns the lifecycle manager's bool; the overload below returns a
        /// DeleteResult for several names.
        /// </summary>
        public bool Delete(string name)
        {
            try
            {
                return _lifecycle.Delete(name);
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new Dictionary<string, string> { ["method"] = nameof(Delete) });
                throw;
            }
        }

        public DeleteResult Delete(IEnumerable<string> names)
        {
            try
            {
                return _lifecycle.Delete(names);
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new Dictionary<string, string> { ["method"] = nameof(Delete) });
                throw;
            }
        }

        /// <summary>
        /// Returns the count the lifecycle manager reports for shapes removed by prefix.
        /// </summary>
        public int DeleteAllByPrefix(string prefix)
        {
            try
            {
                return _lifecycle.DeleteAllByPrefix(prefix);
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new Dictionary<string, string> { ["method"] = nameof(DeleteAllByPrefix) });
                throw;
            }
        }

        public int DeleteAll()
        {
            try
            {
                return _lifecycle.DeleteAll();
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new Dictionary<string, string> { ["method"] = nameof(DeleteAll) });
                throw;
            }
        }

        /// <summary>
        /// The name-to-order dictionary is passed unchanged to the lifecycle manager, which
        /// produces the ZOrderResult.
        /// </summary>
        public ZOrderResult ApplyZOrders(Dictionary<string, int> orders)
        {
            try
            {
                return _lifecycle.ApplyZOrders(orders);
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new Dictionary<string, string> { ["method"] = nameof(ApplyZOrders) });
                throw;
            }
        }

        /// <summary>
        /// Groups shapes on the slide by name, unlike selection grouping; the lifecycle manager
        /// returns an entry whose native shape is wrapped here.
        /// </summary>
        public IShape Group(IEnumerable<string> shapeNames, string groupName)
        {
            try
            {
                var nativeGroup = _lifecycle.Group(shapeNames, groupName);
                return _wrapShape(nativeGroup.NativeShape);
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new Dictionary<string, string> { ["method"] = nameof(Group) });
                throw;
            }
        }

        /// <summary>
        /// Each shape released from the group is wrapped in the order the lifecycle manager returns
        /// them.
        /// </summary>
        public IReadOnlyList<IShape> Ungroup(string groupName)
        {
            try
            {
                var nativeShapes = _lifecycle.Ungroup(groupName);
                var shapes = new List<IShape>(nativeShapes.Count);
                foreach (var entry in nativeShapes)
                {
                    shapes.Add(_wrapShape(entry.NativeShape));
                }
                return shapes;
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new Dictionary<string, string> { ["method"] = nameof(Ungroup) });
                throw;
            }
        }

        /// <summary>
        /// The four property methods are thin pass-throughs to SlideMetadataStore, with only error
        /// reporting added.
        /// </summary>
        public void SetProperty(string key, string value)
        {
            try
            {
                _metadata.SetProperty(key, value);
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new Dictionary<string, string> { ["method"] = nameof(SetProperty) });
                throw;
            }
        }

        public string GetProperty(string key)
        {
            try
            {
                return _metadata.GetProperty(key);
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new Dictionary<string, string> { ["method"] = nameof(GetProperty) });
                throw;
            }
        }

        public void DeleteProperty(string key)
        {
            try
            {
                _metadata.DeleteProperty(key);
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new Dictionary<string, string> { ["method"] = nameof(DeleteProperty) });
                throw;
            }
        }

        public int DeletePropertiesByPrefix(string prefix)
        {
            try
            {
                return _metadata.DeletePropertiesByPrefix(prefix);
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new Dictionary<string, string> { ["method"] = nameof(DeletePropertiesByPrefix) });
                throw;
            }
        }

        /// <summary>
        /// Batch and render-cycle calls go straight to RenderCycleController, which tracks any
        /// begin/commit or begin/end pairing.
        /// </summary>
        public void BeginBatch()
        {
            try
            {
                _renderCycle.BeginBatch();
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new Dictionary<string, string> { ["method"] = nameof(BeginBatch) });
                throw;
            }
        }

        public void CommitBatch()
        {
            try
            {
                _renderCycle.CommitBatch();
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new Dictionary<string, string> { ["method"] = nameof(CommitBatch) });
                throw;
            }
        }

        public void BeginRenderCycle()
        {
            try
            {
                _renderCycle.BeginRenderCycle();
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new Dictionary<string, string> { ["method"] = nameof(BeginRenderCycle) });
                throw;
            }
        }

        public void EndRenderCycle()
        {
            try
            {
                _renderCycle.EndRenderCycle();
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new Dictionary<string, string> { ["method"] = nameof(EndRenderCycle) });
                throw;
            }
        }

        #region Animations

        /// <summary>
        /// Injected by the internal constructor or left null for lazy creation.
        /// </summary>
        private ISlideAnimations _animations;
        /// <summary>
        /// The ?? assignment builds the controller on first access and reuses it on later calls.
        /// </summary>
        private ISlideAnimations Animations => _animations ?? (_animations = new AnimationController(NativeSlide));

        /// <summary>
        /// Animation and export members have no ErrorCapture wrapper, so their exceptions propagate
        /// without being reported.
        /// </summary>
        public int ClearMainSequence()
        {
            return Animations.ClearMainSequence();
        }

        public void AddFadeOnClick(IShape shape, float durationSec)
        {
            Animations.AddFadeOnClick(shape, durationSec);
        }

        public void AddAppearWithPrevious(IShape shape, float delaySec)
        {
            Animations.AddAppearWithPrevious(shape, delaySec);
        }

        #endregion

        #region Export

        private ISlideExport _export;
        /// <summary>
        /// Same lazy pattern as Animations: built from NativeSlide on first use unless injected.
        /// </summary>
        private ISlideExport Export => _export ?? (_export = new SlideExporter(NativeSlide));

        /// <summary>
        /// Path, format and pixel dimensions are forwarded unchanged.
        /// </summary>
        public void ExportAs(string filePath, string format, int width, int height)
        {
            Export.ExportAs(filePath, format, width, height);
        }

        public void CopyToNativeClipboard()
        {
            Export.CopyToNativeClipboard();
        }

        #endregion

    }
}
