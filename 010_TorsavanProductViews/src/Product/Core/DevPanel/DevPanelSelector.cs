namespace Torsavan.Product.Core.DevPanel;

/// <summary>
/// A named list to pick one item from. The caller keeps the returned selector to read
/// <see cref="Selected"/>; OnSelected runs after each change (with null on deselection).
/// </summary>
public sealed class DevPanelSelector(string name, IReadOnlyList<string> items, Action<string> onSelected)
{
    public string Name { get; } = name;

    public IReadOnlyList<string> Items { get; } = items;

    public string? Selected { get; set; }

    public Action<string> OnSelected { get; } = onSelected;
}
