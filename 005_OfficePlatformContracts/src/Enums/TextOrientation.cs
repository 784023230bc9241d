namespace OfficePlatform.Contracts.Enums
{
    /// <summary>
    /// Direction the text runs in its frame.
    /// </summary>
    public enum TextOrientation
    {
        Horizontal,
        Vertical,
        Vertical90,
        Vertical270
    }
}
