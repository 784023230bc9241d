using OfficePlatform.Contracts.ValueObjects;

namespace OfficePlatform.Contracts
{
    /// <summary>
    /// Facts about the slide itself.
    /// </summary>
    public interface ISlideContext
    {
        bool IsAvailable { get; }
        /// <summary>1-based position of the slide in its presentation.</summary>
        int SlideIndex { get; }
        SlideSize GetSlideSize();
    }
}
