using System.Collections.Generic;

namespace OfficePlatform.Contracts.Results
{
    /// <summary>
    /// Outcome of deleting shapes by name: how many were deleted and which names matched no shape.
    /// </summary>
    public sealed class DeleteResult
    {
        public DeleteResult(int deletedCount, IReadOnlyList<string> notFound)
        {
            DeletedCount = deletedCount;
            NotFound = notFound;
        }

        public int DeletedCount { get; }
        public IReadOnlyList<string> NotFound { get; }
    }
}
