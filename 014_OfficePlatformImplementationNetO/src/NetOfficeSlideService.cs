/*
 * Hands out slide wrappers for the active slide or for a 1-based slide index, after asking a
 * source object whether a presentation is open, and returns one shared shape-selection object. The
 * public constructor builds a COM-backed source, a factory creating NetOfficeSlide from the active
 * presentation's Slides collection, and a selection source bound to the same application. The
 * internal constructor accepts these three pieces. ComApplicationSource reads presentation
 * presence, the active slide index and the slide count from the application.
 */
using System;
using System.Collections.Generic;
using NetOffice.PowerPointApi;
using OfficePlatform.Contracts;
using OfficePlatform.Implementation.NetOffice.Diagnostics;

namespace OfficePlatform.Implementation.NetOffice
{
    public sealed class NetOfficeSlideService : ISlideService
    {
        private readonly ISlideServiceSource _source;
        /// <summary>
        /// Maps a 1-based slide index to a new ISlide; every call builds a fresh wrapper.
        /// </summary>
        private readonly Func<int, ISlide> _slideFactory;
        private readonly IShapeSelection _shapeSelection;

        public NetOfficeSlideService(Application app)
        {
            if ((global::NetOffice.COMObject)app == (global::NetOffice.COMObject)null) throw new ArgumentNullException(nameof(app));
            _source = new ComApplicationSource(app);
            // The index goes straight into Slides[], which is 1-based.
            _slideFactory = index => new NetOfficeSlide(app.ActivePresentation.Slides[index]);
            // A single selection object serves the service's whole lifetime, and it reads the live
            // selection on each call.
            _shapeSelection = new NetOfficeShapeSelectionSource(app);
        }

        /// <summary>
        /// テスト用コンストラクタ。依存を注入して NetOffice 型なしでテスト可能にする。
        /// </summary>
        internal NetOfficeSlideService(
            ISlideServiceSource source,
            Func<int, ISlide> slideFactory,
            IShapeSelection shapeSelection)
        {
            _source = source;
            _slideFactory = slideFactory;
            _shapeSelection = shapeSelection ?? throw new ArgumentNullException(nameof(shapeSelection));
        }

        public ISlide ForActiveSlide()
        {
            try
            {
                // InvalidOperationException is not an ArgumentException, so this failure is
                // reported before being rethrown.
                if (!_source.HasActivePresentation)
                    throw new InvalidOperationException("No active presentation.");
                var index = _source.ActiveSlideIndex;
                return _slideFactory(index);
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new System.Collections.Generic.Dictionary<string, string> { ["method"] = nameof(ForActiveSlide) });
                throw;
            }
        }

        public ISlide ForSlide(int slideIndex)
        {
            try
            {
                if (!_source.HasActivePresentation)
                    throw new InvalidOperationException("No active presentation.");
                var count = _source.SlideCount;
                // With 5 slides, indices 1 to 5 pass while 0 and 6 throw.
                // ArgumentOutOfRangeException is an ArgumentException, so the filter lets it
                // through unreported.
                if (slideIndex < 1 || slideIndex > count)
                    throw new ArgumentOutOfRangeException(nameof(slideIndex));
                return _slideFactory(slideIndex);
            }
            catch (Exception ex) when (!(ex is ArgumentNullException) && !(ex is ArgumentException))
            {
                ErrorCapture.Report(ex, new System.Collections.Generic.Dictionary<string, string> { ["method"] = nameof(ForSlide) });
                throw;
            }
        }

        /// <summary>
        /// Returns the same instance on every call.
        /// </summary>
        public IShapeSelection GetCurrentSelection() => _shapeSelection;
    }

    internal sealed class ComApplicationSource : ISlideServiceSource
    {
        private readonly Application _app;

        public ComApplicationSource(Application app)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
        }

        public bool HasActivePresentation
        {
            get
            {
                try
                {
                    // Any exception while reading ActivePresentation counts as no presentation.
                    return (global::NetOffice.COMObject)_app.ActivePresentation != (global::NetOffice.COMObject)null;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public int ActiveSlideIndex
        {
            get
            {
                // No guard here: a null ActiveWindow raises NullReferenceException, which
                // ForActiveSlide reports and rethrows.
                var view = _app.ActiveWindow.View;
                return ((global::NetOffice.PowerPointApi.Slide)view.Slide).SlideIndex;
            }
        }

        /// <summary>
        /// Serves as the upper bound for ForSlide's range check.
        /// </summary>
        public int SlideCount => _app.ActivePresentation.Slides.Count;
    }
}
