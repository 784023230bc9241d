/*
 * Builds a developer window in code from caller-supplied tabs, version rows and status rows, and
 * keeps enough of it around for a status block to be swapped in while the window is open. The
 * constructor stacks five grid rows: the header, the version table, an optional global status, the
 * body and a Close button. BuildBody shows nothing, a single scrolling column or a tab strip,
 * depending on the tab count. TabContent builds each column and records it in _tabSlots and
 * _statusBlocks, which ReplaceTabStatus later uses to remove and re-add a tab's status block.
 * Choice clicks raise RequestRefresh after calling the choice, and copy buttons copy text on click
 * and briefly show a check mark.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Torsavan.Product.Core.DevPanel;
using Serilog;

namespace Torsavan.Product.Views.Views;

/// <summary>
/// Developer window grouping everything meant to be driven by a developer:
/// versions, status values, system actions and danger-zone resets.
/// Closes on Escape.
/// </summary>
public sealed class DevPanelWindow : Window
{
    /// <summary>
    /// Set only when BuildBody builds a TabControl, which needs two or more tabs. With zero or one
    /// tab it stays null, so SelectedTabName returns null and SelectTab does nothing.
    /// </summary>
    private TabControl? _tabs;

    private const string CopyGlyph = "\uE8C8";   // Segoe Fluent Icons: Copy
    private const string CopiedGlyph = "\uE73E";  // Segoe Fluent Icons: CheckMark

    // How much of a multi-line status value shows before the "Show all" toggle.
    private const double CollapsedHeight = 48;

    // Flat template for the copy buttons: transparent until hovered.
    private readonly ControlTemplate _iconTemplate = BuildIconTemplate();

    // Live-update bookkeeping: each tab's value stack and status block, so
    // ReplaceTabStatus can splice fresh rows in without rebuilding the window.
    // Slot keeps the ordering the block was created with (status above or below
    // the entries) so an update lands on the same side.
    private readonly Dictionary<string, (StackPanel Column, bool Below)> _tabSlots =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the status block each tab currently shows, keyed by tab name. A tab with no shown
    /// block has no entry. Tabs with the same name share a key, so the last one built overwrites
    /// the earlier entry here and in _tabSlots.
    /// </summary>
    private readonly Dictionary<string, UIElement> _statusBlocks = new(StringComparer.Ordinal);

    /// <summary>
    /// tabStatus and statusPlacement are looked up by tab name. A tab missing from tabStatus, or
    /// mapped to an empty list, gets no status block. A tab missing from statusPlacement gets the
    /// top placement.
    /// </summary>
    public DevPanelWindow(
        IReadOnlyList<DevPanelTab> tabs,
        IReadOnlyList<DevPanelVersionRow> versions,
        string? globalStatus,
        IReadOnlyDictionary<string, IReadOnlyList<DevPanelStatusRow>> tabStatus,
        IReadOnlyDictionary<string, DevPanelStatusPlacement> statusPlacement,
        string chordLabel)
    {
        Title = "Torsavan — Dev Panel";
        Width = 600;
        Height = 680;
        MinWidth = 360;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.CanResize;
        Background = PanelBg;
        var root = new Grid { Margin = new Thickness(16) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // header
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // version details
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // global status
        // Row 3 is the only star row, so the body takes the height the auto rows leave and scrolls
        // inside it. The header, versions, global status and Close button stay in place.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // close

        // Column 0 holds the title + subtitle, column 1 the "Copy versions"
        // button at the far right of the header line.
        var header = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleStack = new StackPanel();
        titleStack.Children.Add(new TextBlock
        {
            Text = "Developer Panel",
            Foreground = TitleFg,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 2),
        });
        titleStack.Children.Add(new TextBlock
        {
            Text = $"Internal tooling, not for end users  ·  {chordLabel}",
            Foreground = SubtleFg,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
        });
        Grid.SetColumn(titleStack, 0);
        header.Children.Add(titleStack);

        // Without version rows there is no button, and the auto-sized column 1 collapses to zero
        // width.
        if (versions.Count > 0)
        {
            var copyVersions = new Button
            {
                Content = "Copy versions",
                Padding = new Thickness(10, 4, 10, 4),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(8, 0, 0, 0),
            };
            // The copy text is built at click time from the versions list passed to the
            // constructor.
            copyVersions.Click += (_, _) =>
                CopyToClipboard(DevPanelVersionRow.BuildCopyText(versions), "versions");
            Grid.SetColumn(copyVersions, 1);
            header.Children.Add(copyVersions);
        }

        Grid.SetRow(header, 0);
        root.Children.Add(header);

        // Version details sit pinned under the header.
        var versionHeader = VersionHeader(versions);
        Grid.SetRow(versionHeader, 1);
        root.Children.Add(versionHeader);

        // When globalStatus is null or empty, row 2 stays empty and its auto height is zero.
        if (!string.IsNullOrEmpty(globalStatus))
        {
            // A single keyless row: StatusBlock spreads its value over the key and value columns.
            // It gets no copy-all button, because that needs more than three rows.
            var status = StatusBlock([new DevPanelStatusRow(string.Empty, globalStatus)]);
            Grid.SetRow(status, 2);
            root.Children.Add(status);
        }

        var body = BuildBody(tabs, tabStatus, statusPlacement);
        Grid.SetRow(body, 3);
        root.Children.Add(body);

        var close = new Button
        {
            Content = "Close",
            Padding = new Thickness(10, 6, 10, 6),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0),
        };
        close.Click += (_, _) => Close();
        Grid.SetRow(close, 4);
        root.Children.Add(close);

        Content = root;
        // Handled on the window, so an Escape press bubbling up from any focused child closes the
        // panel, unless a child marks the key as handled first.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
                Close();
        };
    }

    /// <summary>
    /// The active tab's header, or null when the panel shows no tab strip.
    /// </summary>
    public string? SelectedTabName => (_tabs?.SelectedItem as TabItem)?.Header as string;

    /// <summary>
    /// Refresh requests raised by in-panel controls (choice switches), so
    /// selection-dependent entries can be re-read while the window is open.
    /// </summary>
    public Action? RequestRefresh { get; set; }

    /// <summary>
    /// Selects the tab with the given header, if the panel has a tab strip
    /// and such a tab exists.
    /// </summary>
    public void SelectTab(string name)
    {
        // Without a tab strip (zero or one tab), or with an empty name, the selection is left
        // unchanged.
        if (_tabs == null || string.IsNullOrEmpty(name))
            return;

        foreach (var item in _tabs.Items)
        {
            // Headers are compared ordinally. If two tabs share a name, the first one in strip
            // order is selected.
            if (item is TabItem tabItem
                && string.Equals(tabItem.Header as string, name, StringComparison.Ordinal))
            {
                _tabs.SelectedItem = tabItem;
                return;
            }
        }
    }

    /// <summary>
    /// Swaps a tab's status block in place - the live-update path: the fresh
    /// rows are spliced into this tab's existing column on the side the block
    /// was first placed. Empty rows just remove the tab's current block.
    /// </summary>
    public void ReplaceTabStatus(string tabName, IReadOnlyList<DevPanelStatusRow> rows)
    {
        // Names that were never built into this window are ignored.
        if (!_tabSlots.TryGetValue(tabName, out var slot))
            return;

        // The old block is removed before the new one is added. The original block sat first or
        // last in the column, so inserting at index 0 or appending puts the new block back on the
        // same side.
        if (_statusBlocks.Remove(tabName, out var old))
            slot.Column.Children.Remove(old);

        // The tab then has no block and no _statusBlocks entry. A later call with rows adds a
        // block again on the remembered side.
        if (rows.Count == 0)
            return;

        var block = StatusBlock(rows);
        if (slot.Below)
            slot.Column.Children.Add(block);
        else
            slot.Column.Children.Insert(0, block);
        // Recorded so that the next call can find this block and remove it.
        _statusBlocks[tabName] = block;
    }

    private UIElement VersionHeader(IReadOnlyList<DevPanelVersionRow> versions)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        // With no versions there is only the placeholder line, without the divider that follows a
        // filled table.
        if (versions.Count == 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "No version information available.",
                Foreground = SubtleFg,
                FontSize = 11,
            });
            return stack;
        }

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // One auto-height grid row per version, with the name in the auto column and the value in
        // the star column. For example, three versions fill rows 0, 1 and 2.
        for (int i = 0; i < versions.Count; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var name = new TextBlock
            {
                Text = versions[i].Name,
                Foreground = SubtleFg,
                FontSize = 11,
                Margin = new Thickness(0, 0, 10, 2),
            };
            Grid.SetRow(name, i);
            Grid.SetColumn(name, 0);
            grid.Children.Add(name);

            // Read-only text box so the value can be selected.
            var value = new TextBox
            {
                Text = string.IsNullOrWhiteSpace(versions[i].Value) ? "(unknown)" : versions[i].Value,
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = TitleFg,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 0, 2),
            };
            Grid.SetRow(value, i);
            Grid.SetColumn(value, 1);
            grid.Children.Add(value);
        }

        stack.Children.Add(grid);
        // One-pixel divider drawn with the unselected-tab brush, separating the table from what
        // follows.
        stack.Children.Add(new Border
        {
            Height = 1,
            Background = TabBgUnselected,
            Margin = new Thickness(0, 10, 0, 0),
        });
        return stack;
    }

    /// <summary>
    /// Clipboard.SetText can throw, for example when another process holds the clipboard open. The
    /// failure is only logged. CopyIcon still shows its check mark, because no exception reaches
    /// it.
    /// </summary>
    private static void CopyToClipboard(string text, string what)
    {
        try
        {
            Clipboard.SetText(text);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[DevPanel] copy {What} to clipboard failed", what);
        }
    }

    private UIElement BuildBody(
        IReadOnlyList<DevPanelTab> tabs,
        IReadOnlyDictionary<string, IReadOnlyList<DevPanelStatusRow>> tabStatus,
        IReadOnlyDictionary<string, DevPanelStatusPlacement> statusPlacement)
    {
        // No tabs: an empty panel fills the body row.
        if (tabs.Count == 0)
        {
            return new StackPanel();
        }

        // One tab: no tab strip, so the tab's name is never shown, and _tabs stays null.
        if (tabs.Count == 1)
        {
            var only = new ScrollViewer { Content = TabContent(tabs[0], tabStatus, statusPlacement) };
            only.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            only.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            return only;
        }

        // One style instance is shared by every TabItem in the strip.
        var tabStyle = BuildTabItemStyle();
        var tabControl = new TabControl
        {
            Background = PanelBg,
            BorderThickness = new Thickness(0),
        };
        foreach (var tab in tabs)
        {
            var header = new TabItem { Header = tab.Name, Style = tabStyle };
            // Each tab gets its own ScrollViewer. Scrolling is vertical only, so wide values wrap
            // instead of scrolling sideways. The top padding separates the content from the strip.
            var scroller = new ScrollViewer
            {
                Content = TabContent(tab, tabStatus, statusPlacement),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0, 10, 0, 0),
            };
            header.Content = scroller;
            tabControl.Items.Add(header);
        }
        _tabs = tabControl;
        return tabControl;
    }

    /// <summary>
    /// One tab's panel: status, danger warning, entries. The tab's column and
    /// status side are remembered so ReplaceTabStatus can splice a refreshed
    /// status block in place; an empty status block is left out.
    /// </summary>
    private StackPanel TabContent(
        DevPanelTab tab,
        IReadOnlyDictionary<string, IReadOnlyList<DevPanelStatusRow>> tabStatus,
        IReadOnlyDictionary<string, DevPanelStatusPlacement> statusPlacement)
    {
        // The right margin leaves a 10-unit gap between the entries and the vertical scroll bar of
        // the enclosing ScrollViewer.
        var column = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };

        // False when the tab has no entry in tabStatus or its list is empty. No block is built in
        // that case.
        var hasStatus = tabStatus.TryGetValue(tab.Name, out var rows) && rows.Count > 0;
        // Only an explicit Bottom placement puts the block below the entries. Every other value,
        // and a missing entry, means top.
        var below = statusPlacement.TryGetValue(tab.Name, out var placement)
            && placement == DevPanelStatusPlacement.Bottom;
        // Recorded even when the tab has no status yet, so ReplaceTabStatus can still add a block
        // to it later.
        _tabSlots[tab.Name] = (column, below);

        // Appends the block and records it in _statusBlocks in one step. It runs before the entry
        // loop for top placement and after it for bottom. It is only called when hasStatus is
        // true, so rows is set.
        void AddStatus()
            => column.Children.Add(_statusBlocks[tab.Name] = StatusBlock(rows!));

        // Values above entries (the default) or below (Bottom placement;
        // entries start right under the tab header).
        if (hasStatus && !below)
            AddStatus();

        // The danger header is added once, just before the first Danger entry. Danger entries that
        // come after other kinds get no second header.
        var dangerHeaderShown = false;
        foreach (var entry in tab.Entries)
        {
            switch (entry.Kind)
            {
                case DevPanelEntryKind.Danger:
                    if (!dangerHeaderShown)
                    {
                        column.Children.Add(DangerZoneHeader());
                        dangerHeaderShown = true;
                    }
                    column.Children.Add(ActionButton(entry.Label(), entry.Invoke, destructive: true));
                    break;
                // Choice and List entries are built from their Choice or Selector payload. Every
                // other kind falls through to a plain, non-destructive action button.
                case DevPanelEntryKind.Choice:
                    column.Children.Add(ChoiceRow(entry.Choice!));
                    break;
                case DevPanelEntryKind.List:
                    column.Children.Add(SelectorList(entry.Selector!));
                    break;
                default:
                    column.Children.Add(ActionButton(entry.Label(), entry.Invoke, destructive: false));
                    break;
            }
        }

        if (hasStatus && below)
            AddStatus();

        return column;
    }

    private UIElement DangerZoneHeader()
    {
        var stack = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
        stack.Children.Add(new Border
        {
            Height = 1,
            Background = DangerBorder,
            Margin = new Thickness(0, 0, 0, 6),
        });
        stack.Children.Add(new TextBlock
        {
            Text = "Danger zone: these destroy local state",
            Foreground = DangerFg,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
        });
        return stack;
    }

    /// <summary>
    /// Three columns: key (auto width, at least 120), value (star) and copy button (auto). line is
    /// the next grid row to fill. It runs one ahead of i when a copy-all row sits on top.
    /// </summary>
    private UIElement StatusBlock(IReadOnlyList<DevPanelStatusRow> rows)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 120 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        int line = 0;
        void Span(UIElement element, int column, int span = 1)
        {
            Grid.SetRow(element, line);
            Grid.SetColumn(element, column);
            Grid.SetColumnSpan(element, span);
            grid.Children.Add(element);
        }

        // Whole-block copy button, only for blocks of more than three rows.
        if (rows.Count > 3)
        {
            // Extra top row for the copy-all button, spanning all three columns. The copy text is
            // built from the whole rows list at click time.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var copyAll = CopyIcon(() => DevPanelStatusRow.BuildCopyText(rows), "status block", "Copy all", "Copy all");
            copyAll.HorizontalAlignment = HorizontalAlignment.Right;
            copyAll.Margin = new Thickness(0, 0, 0, 6);
            Span(copyAll, 0, span: 3);
            line++;
        }

        for (int i = 0; i < rows.Count; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var row = rows[i];

            // Header rows take the key as the section title, uppercased with the invariant
            // culture. Their Value is not displayed.
            if (row.Style == DevPanelStatusStyle.Header)
            {
                // Group header: section label with a divider below, plus a
                // per-group copy button covering the rows below it.
                const double headerGap = 12;
                // The first row gets no top gap, so the block starts flush. A header at i == 0
                // uses 0, and later headers use 12 to separate groups.
                var topGap = i == 0 ? 0 : headerGap;

                var label = new Border
                {
                    BorderBrush = DividerBrush,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Margin = new Thickness(0, topGap, 0, 6),
                    Padding = new Thickness(0, 0, 0, 3),
                    Child = new TextBlock
                    {
                        Text = row.Key.ToUpperInvariant(),
                        Foreground = TitleFg,
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                    },
                };
                // The label spans the key and value columns, leaving column 2 for the section's
                // copy button.
                Span(label, 0, span: 2);

                // Takes this header plus the rows after it, up to the next header. n == 0 keeps
                // the header itself, because TakeWhile would otherwise stop at once. For example,
                // with rows [H:a, x, y, H:b, z], i = 0 gives [H:a, x, y] and i = 3 gives [H:b, z].
                var section = rows
                    .Skip(i)
                    .TakeWhile((r, n) => n == 0 || r.Style != DevPanelStatusStyle.Header)
                    .ToList();
                // The key serves as the log label and in the tooltip. The section list is computed
                // once here, when the block is built.
                var copySection = CopyIcon(
                    () => DevPanelStatusRow.BuildCopyText(section),
                    row.Key,
                    $"Copy {row.Key}");
                // The button uses the same top gap as the label so they line up, and bottom
                // alignment sets it on the divider line.
                copySection.Margin = new Thickness(6, topGap, 0, 6);
                copySection.VerticalAlignment = VerticalAlignment.Bottom;
                Span(copySection, 2);
            }
            else
            {
                // Key, value and copy button each take their own column, so the
                // button never collides with a wrapped value.
                var hasKey = !string.IsNullOrEmpty(row.Key);
                // Keyless rows leave column 0 empty, and their value spans columns 0 and 1
                // instead.
                if (hasKey)
                    Span(new TextBlock
                    {
                        Text = row.Key,
                        Foreground = SubtleFg,
                        FontSize = 12,
                        Margin = new Thickness(0, 0, 12, 4),
                    }, 0);

                var value = new TextBlock
                {
                    Text = row.Value,
                    Foreground = row.Style switch
                    {
                        DevPanelStatusStyle.Good => GoodFg,
                        DevPanelStatusStyle.Warn => WarnFg,
                        _ => StatusFg,
                    },
                    FontWeight = row.Style is DevPanelStatusStyle.Good or DevPanelStatusStyle.Warn
                        ? FontWeights.SemiBold
                        : FontWeights.Normal,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 4),
                };

                // For most rows the TextBlock is the cell. Multiline rows wrap it in a stack
                // together with a toggle link.
                UIElement valueCell = value;
                if (row.Style == DevPanelStatusStyle.Multiline)
                {
                    // Collapsed on open; the toggle expands and collapses it.
                    value.MaxHeight = CollapsedHeight;
                    value.TextTrimming = TextTrimming.CharacterEllipsis;
                    var toggle = new TextBlock
                    {
                        Text = "Show all",
                        Foreground = SubtleFg,
                        FontSize = 11,
                        Cursor = Cursors.Hand,
                        TextDecorations = TextDecorations.Underline,
                        Margin = new Thickness(0, 0, 0, 4),
                    };
                    toggle.MouseLeftButtonUp += (_, _) =>
                    {
                        // When MaxHeight is infinity (text fully shown), a click sets it back to
                        // 48 and shows "Show all". Otherwise it sets infinity and shows "Show
                        // less". The ellipsis trimming stays set and only has an effect while the
                        // height is capped.
                        var collapsed = double.IsPositiveInfinity(value.MaxHeight);
                        value.MaxHeight = collapsed ? CollapsedHeight : double.PositiveInfinity;
                        toggle.Text = collapsed ? "Show all" : "Show less";
                    };
                    var toggleCell = new StackPanel();
                    toggleCell.Children.Add(value);
                    toggleCell.Children.Add(toggle);
                    valueCell = toggleCell;
                }
                // Keyed rows put the value in column 1. Keyless rows start it at column 0 and span
                // two columns.
                var spanCells = hasKey ? 1 : 2;
                Span(valueCell, hasKey ? 1 : 0, spanCells);

                // Per-row copy button, named after the key when there is one.
                var captured = row.Value;
                // The copy button always goes in column 2. The lambda returns the value captured
                // when the block was built.
                Span(
                    CopyIcon(
                        () => captured,
                        hasKey ? row.Key : "status",
                        hasKey ? $"Copy {row.Key}" : "Copy"),
                    2);
            }

            // Advances once per input row, header or not, so each row lands on the grid row just
            // added for it.
            line++;
        }

        return grid;
    }

    /// <summary>
    /// text is called only on click. what goes only to the failure log. The optional label is what
    /// gives the copy-all button its visible name.
    /// </summary>
    private Button CopyIcon(Func<string> text, string what, string tooltip, string? label = null)
    {
        var glyph = new TextBlock
        {
            Text = CopyGlyph,
            FontFamily = IconFont,
            FontSize = 12,
            Foreground = SubtleFg,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Optional label to the glyph's right (the copy-all button names itself).
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(glyph);
        if (label != null)
            content.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = SubtleFg,
                FontSize = 11,
                Margin = new Thickness(5, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });

        // Not focusable, so clicking a copy button leaves keyboard focus where it was.
        var button = new Button
        {
            Content = content,
            ToolTip = tooltip,
            Template = _iconTemplate,
            Cursor = Cursors.Hand,
            Focusable = false,
            Padding = new Thickness(5, 3, 5, 3),
            Margin = new Thickness(6, 0, 0, 4),
            VerticalAlignment = VerticalAlignment.Top,
        };
        button.Click += (_, _) =>
        {
            CopyToClipboard(text(), what);

            // Swap to a check mark briefly as the in-panel copy confirmation.
            glyph.Text = CopiedGlyph;
            glyph.Foreground = GoodFg;
            // Each click starts its own timer, which ticks once after 1.2 s and stops. Rapid
            // clicks start several timers, and each one restores the copy glyph on its own tick.
            var back = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
            back.Tick += (_, _) =>
            {
                back.Stop();
                glyph.Text = CopyGlyph;
                glyph.Foreground = SubtleFg;
            };
            back.Start();
        };
        return button;
    }

    /// <summary>
    /// Minimal button template: a transparent rounded border with a centred presenter and no
    /// pressed or focus visuals. It is built once per window through the field initializer.
    /// </summary>
    private static ControlTemplate BuildIconTemplate()
    {
        var root = new FrameworkElementFactory(typeof(Border), "Bd");
        root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        root.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        // Binds the border's padding to the button's own Padding, so the values set in CopyIcon
        // take effect.
        root.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        root.AppendChild(presenter);

        var template = new ControlTemplate(typeof(Button)) { VisualTree = root };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // On hover, the setter targets the border named "Bd" and fills it with the selected-tab
        // brush.
        hover.Setters.Add(new Setter(Border.BackgroundProperty, TabBgSelected, "Bd"));
        template.Triggers.Add(hover);
        return template;
    }

    private UIElement ChoiceRow(DevPanelChoice choice)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8),
        };
        row.Children.Add(new TextBlock
        {
            Text = choice.Name,
            Foreground = SubtleFg,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        });

        string selected;
        // If the getter throws, the error is logged and the selection counts as empty. No option
        // is then highlighted, and the trailing label shows "(unknown)".
        try
        {
            selected = choice.GetSelected();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[DevPanel] choice '{Name}' selection read threw", choice.Name);
            selected = string.Empty;
        }
        // Ordinal match against the options. A value that matches none of them gets the trailing
        // "live:" label, so the real value stays visible.
        var knownSelection = choice.Options.Any(o => string.Equals(o, selected, StringComparison.Ordinal));

        foreach (var option in choice.Options)
        {
            var isSelected = string.Equals(option, selected, StringComparison.Ordinal);
            var button = new Button
            {
                Content = option,
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 4, 0),
                FontWeight = isSelected ? FontWeights.SemiBold : FontWeights.Normal,
                Background = isSelected ? ChoiceOnBg : TabBgUnselected,
                Foreground = isSelected ? TitleFg : SubtleFg,
                BorderThickness = new Thickness(0),
            };
            var captured = option;
            // The row is not restyled here. The highlight changes only if the owner rebuilds the
            // view when RequestRefresh fires. RequestRefresh fires even when Select threw.
            button.Click += (_, _) =>
            {
                try
                {
                    choice.Select(captured);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[DevPanel] choice '{Name}' set '{Option}' threw", choice.Name, captured);
                }
                RequestRefresh?.Invoke();
            };
            row.Children.Add(button);
        }

        if (!knownSelection)
            row.Children.Add(new TextBlock
            {
                Text = "live: " + (string.IsNullOrEmpty(selected) ? "(unknown)" : selected),
                Foreground = SubtleFg,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
            });

        return row;
    }

    private UIElement SelectorList(DevPanelSelector selector)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        stack.Children.Add(new TextBlock
        {
            Text = selector.Name,
            Foreground = SubtleFg,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 4),
        });
        var list = new ListBox
        {
            MaxHeight = 160,
            Background = TabBgUnselected,
            Foreground = TitleFg,
            BorderThickness = new Thickness(0),
            FontSize = 12,
        };
        foreach (var item in selector.Items)
            list.Items.Add(item);
        // The initial selection is set before SelectionChanged is subscribed, so building the list
        // never calls OnSelected.
        list.SelectedItem = selector.Selected;
        list.SelectionChanged += (_, _) =>
        {
            // Items that are not strings, or a cleared selection, store null in Selected.
            selector.Selected = list.SelectedItem as string;
            try
            {
                selector.OnSelected(selector.Selected);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[DevPanel] selector '{Name}' change handler threw", selector.Name);
            }
        };
        stack.Children.Add(list);
        return stack;
    }

    private Button ActionButton(string label, Action invoke, bool destructive)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap },
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(10, 6, 10, 6),
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        if (destructive)
        {
            button.Foreground = DangerFg;
            button.BorderBrush = DangerBorder;
            button.BorderThickness = new Thickness(1);
        }
        var captured = invoke;
        var capturedLabel = label;
        button.Click += (_, _) =>
        {
            if (destructive)
            {
                // Cancel is the default button. Any answer other than OK, including closing the
                // dialog, skips the action.
                var answer = MessageBox.Show(
                    this,
                    $"{capturedLabel}\n\nThis destroys local state and cannot be undone. Continue?",
                    "Torsavan Dev Panel",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning,
                    MessageBoxResult.Cancel);
                if (answer != MessageBoxResult.OK)
                    return;
            }

            // An exception from the action is logged and the window stays open.
            try
            {
                captured();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[DevPanel] action '{Label}' threw", capturedLabel);
            }
        };
        return button;
    }

    /// <summary>
    /// Rounded tabs with a fill-only selection state. The fill is drawn on the
    /// template's own border, so it stays tab height and strictly within the
    /// selected tab's bounds.
    /// </summary>
    private static Style BuildTabItemStyle()
    {
        // The border is named "Bd" so that the selection trigger's setters can target it.
        var border = new FrameworkElementFactory(typeof(Border), "Bd");
        border.SetValue(Border.BackgroundProperty, TabBgUnselected);
        border.SetValue(Border.PaddingProperty, new Thickness(12, 6, 12, 6));
        border.SetValue(Border.MarginProperty, new Thickness(0, 0, 4, 0));
        // Only the top corners are rounded, so each tab sits flat on the content below.
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(5, 5, 0, 0));
        // Foreground and font size are set as inherited text properties on the border. The header
        // text inside the presenter picks them up, and the trigger can override them on "Bd".
        border.SetValue(TextElement.ForegroundProperty, SubtleFg);
        border.SetValue(TextElement.FontSizeProperty, 12d);
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        // The presenter shows the TabItem's Header. Without ContentSource it would look for
        // Content and show the tab body in the strip.
        presenter.SetValue(ContentPresenter.ContentSourceProperty, "Header");
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);

        var template = new ControlTemplate(typeof(TabItem)) { VisualTree = border };
        var selected = new Trigger { Property = TabItem.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(Border.BackgroundProperty, TabBgSelected, "Bd"));
        selected.Setters.Add(new Setter(TextElement.ForegroundProperty, TitleFg, "Bd"));
        selected.Setters.Add(new Setter(TextElement.FontWeightProperty, FontWeights.SemiBold, "Bd"));
        template.Triggers.Add(selected);

        var style = new Style(typeof(TabItem));
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        return style;
    }

    // Built once and frozen, so they can be shared by every element of every
    // window the panel opens.
    private static Brush Frozen(byte r, byte g, byte b)
    {
        // Freezing makes the brush immutable, which is what allows a single instance to be shared
        // across elements.
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private static readonly Brush PanelBg = Frozen(27, 27, 31);
    private static readonly Brush TitleFg = Brushes.White;
    private static readonly Brush SubtleFg = Frozen(170, 166, 162);
    private static readonly Brush StatusFg = Frozen(156, 196, 255);
    private static readonly Brush TabBgUnselected = Frozen(38, 38, 43);
    private static readonly Brush TabBgSelected = Frozen(52, 52, 60);
    private static readonly Brush DangerFg = Frozen(255, 138, 128);
    private static readonly Brush DangerBorder = Frozen(122, 46, 46);
    private static readonly Brush ChoiceOnBg = Frozen(58, 77, 107);
    private static readonly Brush GoodFg = Frozen(126, 224, 154);
    private static readonly Brush WarnFg = Frozen(255, 200, 107);
    private static readonly Brush DividerBrush = Frozen(58, 58, 66);

    /// <summary>
    /// WPF uses the first family in the comma-separated list that it finds installed, then falls
    /// back to the next.
    /// </summary>
    private static readonly FontFamily IconFont
        = new("Segoe Fluent Icons, Segoe MDL2 Assets");
}
