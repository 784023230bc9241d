namespace OfficePlatform.Contracts.Enums
{
    /// <summary>
    /// Direction of a two-colour gradient.
    /// </summary>
    public enum GradientDirection
    {
        Horizontal,
        Vertical,
        Diagonal,
        Radial,
        FromCenter
    }
}
