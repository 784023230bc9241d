namespace OfficePlatform.Contracts.Enums
{
    /// <summary>
    /// How text and its shape adapt to each other.
    /// </summary>
    public enum TextAutoSize
    {
        None,
        ShapeToFitText,
        TextToFitShape
    }
}
