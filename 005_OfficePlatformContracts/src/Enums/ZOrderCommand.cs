namespace OfficePlatform.Contracts.Enums
{
    /// <summary>
    /// Moves a shape in the slide's stacking order.
    /// </summary>
    public enum ZOrderCommand
    {
        BringToFront,
        SendToBack,
        BringForward,
        SendBackward
    }
}
