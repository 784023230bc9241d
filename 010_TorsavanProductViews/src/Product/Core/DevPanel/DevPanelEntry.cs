namespace Torsavan.Product.Core.DevPanel;

public enum DevPanelEntryKind
{
    Action,
    /// <summary>An action that destroys local state; the panel asks before running it.</summary>
    Danger,
    Choice,
    List,
    /// <summary>Starts a new tab; the entries after it belong to that tab.</summary>
    Tab,
}

/// <summary>One line of the developer panel: an action, a choice, a list selector or a tab start.</summary>
public sealed class DevPanelEntry
{
    private DevPanelEntry(DevPanelEntryKind kind, Func<string> label, Action invoke, DevPanelChoice? choice = null, DevPanelSelector? selector = null)
    {
        Kind = kind;
        Label = label;
        Invoke = invoke;
        Choice = choice;
        Selector = selector;
    }

    public DevPanelEntryKind Kind { get; }

    /// <summary>Read each time the panel is built, so a label can show live state.</summary>
    public Func<string> Label { get; }

    public Action Invoke { get; }

    public DevPanelChoice? Choice { get; }

    public DevPanelSelector? Selector { get; }

    public static DevPanelEntry ForAction(Func<string> label, Action invoke, bool destructive = false) =>
        new(destructive ? DevPanelEntryKind.Danger : DevPanelEntryKind.Action, label, invoke);

    public static DevPanelEntry ForChoice(DevPanelChoice choice) =>
        new(DevPanelEntryKind.Choice, () => choice.Name, () => { }, choice: choice);

    public static DevPanelEntry ForSelector(DevPanelSelector selector) =>
        new(DevPanelEntryKind.List, () => selector.Name, () => { }, selector: selector);

    public static DevPanelEntry ForTab(string title) =>
        new(DevPanelEntryKind.Tab, () => title, () => { });
}
