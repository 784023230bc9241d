namespace OfficePlatform.Contracts
{
    /// <summary>
    /// Brackets a run of slide changes so the host redraws once at the end.
    /// </summary>
    public interface IRenderCycle
    {
        void BeginBatch();
        void CommitBatch();
        void BeginRenderCycle();
        void EndRenderCycle();
    }
}
