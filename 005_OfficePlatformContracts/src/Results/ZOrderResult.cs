using System.Collections.Generic;

namespace OfficePlatform.Contracts.Results
{
    /// <summary>
    /// Outcome of reordering shapes by name: how many orders were applied and which names matched
    /// no shape.
    /// </summary>
    public sealed class ZOrderResult
    {
        public ZOrderResult(int appliedCount, IReadOnlyList<string> missing)
        {
            AppliedCount = appliedCount;
            Missing = missing;
        }

        public int AppliedCount { get; }
        public IReadOnlyList<string> Missing { get; }
    }
}
