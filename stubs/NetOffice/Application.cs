// Stand-in for NetOffice/PowerPoint: the application, its presentations and its one document window,
// all in memory. `new Application()` starts with no presentation; Presentations.Add() opens one.
using System.Collections.Generic;
using NetOffice.PowerPointApi.Enums;

namespace NetOffice.PowerPointApi
{
    public class Application : COMObject
    {
        public Application()
        {
            Presentations = new Presentations(this);
        }

        public Presentations Presentations { get; }
        public Presentation ActivePresentation { get; internal set; }
        /// <summary>Null until a presentation is open.</summary>
        public DocumentWindow ActiveWindow { get; internal set; }
        /// <summary>The slide that Slide.Copy last put on the clipboard.</summary>
        internal Slide Clipboard { get; set; }
    }

    public class Presentations : COMObject
    {
        private readonly Application _app;
        private readonly List<Presentation> _items = new List<Presentation>();

        internal Presentations(Application app) { _app = app; }

        public int Count => _items.Count;
        public Presentation this[int index] => _items[index - 1];

        /// <summary>Opens a new empty presentation in the window and makes it active.</summary>
        public Presentation Add()
        {
            var presentation = new Presentation(_app);
            _items.Add(presentation);
            _app.ActivePresentation = presentation;
            _app.ActiveWindow = new DocumentWindow(presentation);
            return presentation;
        }
    }

    public class Presentation : COMObject
    {
        internal Presentation(Application app)
        {
            Application = app;
            Slides = new Slides(this);
        }

        public Application Application { get; }
        public Slides Slides { get; }
        public PageSetup PageSetup { get; } = new PageSetup();
        public Master SlideMaster { get; } = new Master();
    }

    public class PageSetup : COMObject
    {
        /// <summary>16:9 in points.</summary>
        public float SlideWidth { get; set; } = 960f;
        public float SlideHeight { get; set; } = 540f;
    }

    public class DocumentWindow : COMObject
    {
        internal DocumentWindow(Presentation presentation)
        {
            View = new View(presentation);
            Selection = new Selection();
        }

        public View View { get; }
        public Selection Selection { get; }
    }

    public class View : COMObject
    {
        private readonly Presentation _presentation;

        internal View(Presentation presentation) { _presentation = presentation; }

        /// <summary>The slide shown; null while the presentation has none.</summary>
        public object Slide { get; internal set; }

        public void GotoSlide(int index) => Slide = _presentation.Slides[index];
    }

    public class Selection : COMObject
    {
        internal List<Shape> Shapes { get; set; } = new List<Shape>();

        /// <summary>The selected shapes that are still on their slide.</summary>
        public ShapeRange ShapeRange
        {
            get
            {
                Shapes.RemoveAll(s => !s.IsOnSlide);
                return new ShapeRange(Shapes.Count > 0 ? Shapes[0].OwnerSlide : null, Shapes);
            }
        }
    }
}
