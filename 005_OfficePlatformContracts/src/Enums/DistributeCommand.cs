namespace OfficePlatform.Contracts.Enums
{
    /// <summary>
    /// Axis along which selected shapes are spaced evenly.
    /// </summary>
    public enum DistributeCommand
    {
        Horizontal,
        Vertical
    }
}
