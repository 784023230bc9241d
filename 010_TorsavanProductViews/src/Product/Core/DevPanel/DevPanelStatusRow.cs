namespace Torsavan.Product.Core.DevPanel;

public enum DevPanelStatusStyle
{
    Normal,
    /// <summary>Starts a group; its key is the group's title.</summary>
    Header,
    Good,
    Warn,
    /// <summary>A long value shown collapsed until expanded.</summary>
    Multiline,
}

/// <summary>Where a tab's status rows sit: above its entries, or at the bottom.</summary>
public enum DevPanelStatusPlacement
{
    Above,
    Bottom,
}

/// <summary>One read-only status line: a key (empty for a bare value), its value and its style.</summary>
public sealed record DevPanelStatusRow(string Key, string Value, DevPanelStatusStyle Style = DevPanelStatusStyle.Normal)
{
    /// <summary>
    /// Plain text of the rows for the clipboard: "key: value" per line, a bare value alone,
    /// and a group header as "[title]" after a blank line.
    /// </summary>
    public static string BuildCopyText(IEnumerable<DevPanelStatusRow> rows)
    {
        var lines = new List<string>();
        foreach (var row in rows)
        {
            if (row.Style == DevPanelStatusStyle.Header)
            {
                if (lines.Count > 0)
                    lines.Add(string.Empty);
                lines.Add("[" + row.Key + "]");
            }
            else
            {
                lines.Add(string.IsNullOrEmpty(row.Key) ? row.Value : row.Key + ": " + row.Value);
            }
        }
        return string.Join(Environment.NewLine, lines);
    }
}
