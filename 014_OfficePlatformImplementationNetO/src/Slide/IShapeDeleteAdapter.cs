using OfficePlatform.Contracts.Results;

namespace OfficePlatform.Implementation.NetOffice.Slide;

/// <summary>
/// Name-based delete, reorder, group and ungroup on one slide.
/// </summary>
internal interface IShapeDeleteAdapter
{
    /// <summary>Deletes the first shape with the name; false when none has it.</summary>
    bool Delete(string name);
    DeleteResult Delete(IEnumerable<string> names);
    int DeleteAllByPrefix(string prefix);
    int DeleteAll();
    /// <summary>Each value is an MsoZOrderCmd code.</summary>
    ZOrderResult ApplyZOrders(Dictionary<string, int> orders);
    IShapeLifecycleGroupEntry Group(IEnumerable<string> names, string groupName);
    IReadOnlyList<IShapeLifecycleEntry> Ungroup(string groupName);
}
