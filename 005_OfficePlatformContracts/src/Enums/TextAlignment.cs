namespace OfficePlatform.Contracts.Enums
{
    /// <summary>
    /// Horizontal paragraph alignment.
    /// </summary>
    public enum TextAlignment
    {
        Left,
        Center,
        Right,
        Justify
    }
}
