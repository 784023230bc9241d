namespace Torsavan.Product.Core.DevPanel;

/// <summary>One tab of the developer panel and its entries, in the order they were added.</summary>
public sealed record DevPanelTab(string Name, IReadOnlyList<DevPanelEntry> Entries);
