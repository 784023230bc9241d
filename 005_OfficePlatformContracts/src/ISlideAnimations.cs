namespace OfficePlatform.Contracts
{
    /// <summary>
    /// Entrance effects on the slide's main animation sequence.
    /// </summary>
    public interface ISlideAnimations
    {
        /// <summary>Removes every effect and returns how many there were.</summary>
        int ClearMainSequence();
        void AddFadeOnClick(IShape shape, float durationSec);
        void AddAppearWithPrevious(IShape shape, float delaySec);
    }
}
