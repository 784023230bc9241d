using System.Collections.Generic;
using OfficePlatform.Contracts.Enums;

namespace OfficePlatform.Contracts
{
    /// <summary>
    /// The shapes the user has selected, read live on every call.
    /// </summary>
    public interface IShapeSelection
    {
        int GetCount();
        IReadOnlyList<string> GetShapeNames();
        void Align(AlignCommand command, bool relativeToSlide);
        void Distribute(DistributeCommand command, bool relativeToSlide);
        /// <summary>Groups the selected shapes; null when fewer than two are selected.</summary>
        IShape Group();
        /// <summary>Ungroups every selected group and returns how many shapes they became.</summary>
        int UngroupAll();
    }
}
