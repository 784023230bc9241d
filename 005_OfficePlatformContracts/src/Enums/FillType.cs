namespace OfficePlatform.Contracts.Enums
{
    /// <summary>
    /// Which kind of fill a FillSpec describes.
    /// </summary>
    public enum FillType
    {
        None,
        Solid,
        Gradient
    }
}
