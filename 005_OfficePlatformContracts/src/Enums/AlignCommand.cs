namespace OfficePlatform.Contracts.Enums
{
    /// <summary>
    /// Edge or centre line that selected shapes are aligned on.
    /// </summary>
    public enum AlignCommand
    {
        Left,
        Center,
        Right,
        Top,
        Middle,
        Bottom
    }
}
