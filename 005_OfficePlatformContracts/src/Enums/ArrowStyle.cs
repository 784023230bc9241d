namespace OfficePlatform.Contracts.Enums
{
    /// <summary>
    /// Arrowhead shapes a line end can carry. None draws no arrowhead.
    /// </summary>
    public enum ArrowStyle
    {
        None,
        Triangle,
        Stealth,
        Open,
        Oval,
        Diamond
    }
}
