namespace OfficePlatform.Implementation.NetOffice
{
    /// <summary>
    /// Seam over a <c>PowerPointApi.Presentation</c> COM instance providing the presentation-level
    /// state reads and method calls that <see cref="Handlers.PresentationHandler" /> makes directly
    /// on the COM object — distinct from property reads routed through the generic
    /// <c>IPresentation&lt;object&gt;</c> interface, which stays on the live instance.
    /// <para>
    /// The only production implementation lives in
    /// <c>PowerPointClientSource/PresentationHandler.cs</c>; the abstraction exists purely to let
    /// the handler be driven by a test fake without a live PowerPoint COM session.
    /// </para>
    /// </summary>
    internal interface IPresentationComSource
    {
        /// <summary>Whether <c>Application.ActivePresentation</c> is non-null.</summary>
        bool HasActivePresentation { get; }

        /// <summary>Read-only <c>Presentation.Name</c> of the active presentation.</summary>
        string GetActiveFileName();

        /// <summary>
        /// Read-only <c>Presentation.Slides.Count</c> of the active presentation.
        /// </summary>
        int GetActiveSlideCount();

        /// <summary>
        /// Calls <c>Presentation.Slides.AddSlide(insertAfterIndex + 1, layout)</c> where
        /// <c>layout</c> is the presentation's slide master's layout at index <c>0</c>. Returns the
        /// 1-based index of the slide PowerPoint placed the new slide at.
        /// </summary>
        int AddBlankSlide(int insertAfterIndex);

        /// <summary>Calls <c>Application.ActiveWindow.View.GotoSlide(slideIndex)</c>.</summary>
        void GotoSlide(int slideIndex);

        /// <summary>Calls <c>Presentation.SaveCopyAs(tempPath, ppSaveAsOpenXMLPresentation)</c>.</summary>
        void SaveActivePresentationCopyAs(string tempPath);

        /// <summary>Calls <c>Application.Presentations.Open(tempPath, untitled, withWindow: false)</c>; returns the opened presentation as an opaque handle.</summary>
        object OpenPresentation(string tempPath);

        /// <summary>Calls <c>Application.Presentations.Add(ppPresentationUntitled)</c>; returns the new presentation as an opaque handle.</summary>
        object AddPresentation();

        /// <summary>
        /// Paste-inserts every slide from the presentation handle previously returned by
        /// <see cref="OpenPresentation"/>. Calls <c>PasteInsert(index: 0)</c> on the receiver
        /// presentation's <c>Slides</c> collection, passing the opaque source handle.
        /// </summary>
        void PasteSlides(object presentation);

        /// <summary>Calls <c>Presentation.SaveAs(path, ppSaveAsOpenXMLPresentation)</c>.</summary>
        void SavePresentationAs(object presentation, string path);

        /// <summary>Calls <c>Presentation.SaveAs(path, ppSaveAsPDF)</c>.</summary>
        void SavePresentationAsPdf(object presentation, string path);

        /// <summary>Calls <c>Presentation.Close()</c>.</summary>
        void ClosePresentation(object presentation);
    }
}
