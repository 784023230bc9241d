using System.Collections.Generic;
using OfficePlatform.Contracts.Results;

namespace OfficePlatform.Contracts
{
    /// <summary>
    /// Deletes, reorders, groups and ungroups a slide's shapes by name.
    /// </summary>
    public interface IShapeLifecycle
    {
        bool Delete(string name);
        DeleteResult Delete(IEnumerable<string> names);
        int DeleteAllByPrefix(string prefix);
        int DeleteAll();
        ZOrderResult ApplyZOrders(Dictionary<string, int> orders);
        IShape Group(IEnumerable<string> shapeNames, string groupName);
        IReadOnlyList<IShape> Ungroup(string groupName);
    }
}
