namespace OfficePlatform.Contracts.Enums
{
    /// <summary>
    /// Line dash patterns.
    /// </summary>
    public enum DashStyle
    {
        Solid,
        Dash,
        Dot,
        DashDot,
        DashDotDot
    }
}
