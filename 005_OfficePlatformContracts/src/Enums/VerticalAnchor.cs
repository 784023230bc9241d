namespace OfficePlatform.Contracts.Enums
{
    /// <summary>
    /// Vertical placement of text in its frame.
    /// </summary>
    public enum VerticalAnchor
    {
        Top,
        Middle,
        Bottom
    }
}
