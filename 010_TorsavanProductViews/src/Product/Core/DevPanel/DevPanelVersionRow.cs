namespace Torsavan.Product.Core.DevPanel;

/// <summary>One component's version in the panel header.</summary>
public sealed record DevPanelVersionRow(string Name, string Value)
{
    /// <summary>"name: value" per line; an empty value copies as "(unknown)", as the panel shows it.</summary>
    public static string BuildCopyText(IEnumerable<DevPanelVersionRow> rows) =>
        string.Join(Environment.NewLine, rows.Select(r => r.Name + ": " + (string.IsNullOrWhiteSpace(r.Value) ? "(unknown)" : r.Value)));
}
