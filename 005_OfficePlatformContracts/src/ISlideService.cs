namespace OfficePlatform.Contracts
{
    /// <summary>
    /// Entry point to the host's slides and selection.
    /// </summary>
    public interface ISlideService
    {
        ISlide ForActiveSlide();
        /// <summary>Slide by 1-based index in the active presentation.</summary>
        ISlide ForSlide(int slideIndex);
        IShapeSelection GetCurrentSelection();
    }
}
