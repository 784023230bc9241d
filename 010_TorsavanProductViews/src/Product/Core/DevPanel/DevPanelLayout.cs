namespace Torsavan.Product.Core.DevPanel;

/// <summary>Groups the panel's entries into tabs.</summary>
public static class DevPanelLayout
{
    /// <summary>
    /// Each tab entry starts (or, when its title repeats, continues) a tab; the entries before the
    /// first tab go under <paramref name="defaultTab"/>, which is left out when it gets none.
    /// Tabs keep the order they first appear in.
    /// </summary>
    public static IReadOnlyList<DevPanelTab> Group(IReadOnlyList<DevPanelEntry> entries, string defaultTab)
    {
        var order = new List<string> { defaultTab };
        var byName = new Dictionary<string, List<DevPanelEntry>>(StringComparer.Ordinal) { [defaultTab] = new() };
        var current = byName[defaultTab];
        foreach (var entry in entries)
        {
            if (entry.Kind != DevPanelEntryKind.Tab)
            {
                current.Add(entry);
                continue;
            }
            var title = entry.Label();
            if (!byName.TryGetValue(title, out current!))
            {
                byName[title] = current = new List<DevPanelEntry>();
                order.Add(title);
            }
        }
        return order
            .Where(name => name != defaultTab || byName[name].Count > 0)
            .Select(name => new DevPanelTab(name, byName[name]))
            .ToList();
    }
}
