namespace Torsavan.Product.Core.DevPanel;

/// <summary>A named setting with a fixed set of options, read and written through its delegates.</summary>
public sealed class DevPanelChoice(string name, IReadOnlyList<string> options, Func<string?> get, Action<string> set)
{
    public string Name { get; } = name;

    public IReadOnlyList<string> Options { get; } = options;

    /// <summary>The live value; null reads as empty.</summary>
    public string GetSelected() => get() ?? string.Empty;

    public void Select(string option) => set(option);
}
