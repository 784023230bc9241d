/*
 * Holds a plan computed elsewhere from matching a people list against the chart, and turns it into
 * counts, sentences and a new chart. The chart, the updated people keyed by id and the newcomers
 * stay private; only Apply uses them. The caller reads Leavers, picks which ones leave, and passes
 * those same ids to Summary, Lines and Apply. ListMatchTexts supplies each sentence that a change
 * line or problem carries.
 */
using Flowcharts.Core.Families.Org.Model;

namespace Flowcharts.Core.Families.Org.Import;

/// <summary>
/// Everything planned from matching a people list against the chart, before any change is applied.
/// </summary>
public sealed class ListMatch
{
    /// <summary>
    /// The chart as it stood before the list; Apply starts from this order.
    /// </summary>
    private readonly IReadOnlyList<OrgPerson> _chart;
    /// <summary>
    /// Keyed by person id, so Apply swaps each chart person whose Id has an entry for the updated
    /// record.
    /// </summary>
    private readonly IReadOnlyDictionary<string, OrgPerson> _updates;
    /// <summary>
    /// People absent from the chart, appended after the chart people when Apply builds the tree.
    /// </summary>
    private readonly IReadOnlyList<OrgPerson> _joins;

    /// <summary>
    /// Stores each list as given; nothing is copied or checked here.
    /// </summary>
    internal ListMatch(
        IReadOnlyList<OrgPerson> chart,
        IReadOnlyDictionary<string, OrgPerson> updates,
        IReadOnlyList<OrgPerson> joins,
        IReadOnlyList<ListChange> changes,
        IReadOnlyList<OrgPerson> leavers,
        IReadOnlyList<string> recorded,
        IReadOnlyList<ListMatchProblem> problems,
        IReadOnlyList<string> loopNames)
    {
        _chart = chart;
        _updates = updates;
        _joins = joins;
        Changes = changes;
        Leavers = leavers;
        Recorded = recorded;
        Problems = problems;
        LoopNames = loopNames;
    }

    /// <summary>The list would make a reporting loop; there is nothing to plan or apply.</summary>
    internal static ListMatch RefusedWith(
        IReadOnlyList<OrgPerson> chart, IReadOnlyList<string> loopNames, IReadOnlyList<ListMatchProblem> problems) =>
        new(chart, new Dictionary<string, OrgPerson>(), [], [], [], [], problems, loopNames);

    /// <summary>Every change the list would make, in list order.</summary>
    public IReadOnlyList<ListChange> Changes { get; }
    /// <summary>
    /// Both filters keep list order; Summary counts them by walking Changes again on each call.
    /// </summary>
    public IEnumerable<ListChange> Joined => Changes.Where(c => c.Kind == ListChangeKind.Joined);
    public IEnumerable<ListChange> Moved => Changes.Where(c => c.Kind == ListChangeKind.Moved);

    /// <summary>Ids of the people whose details would change.</summary>
    public IEnumerable<string> ChangedIds =>
        Changes.Where(c => c.Kind == ListChangeKind.Changed).Select(c => c.PersonId!).Distinct();

    /// <summary>
    /// The people with no row in the list, in chart order. Whether any of them leave is the user's
    /// decision; pass the chosen ids to <see cref="Lines"/>, <see cref="Summary"/>, and <see cref="Apply"/>.
    /// </summary>
    public IReadOnlyList<OrgPerson> Leavers { get; }

    public IReadOnlyList<string> Recorded { get; }

    public IReadOnlyList<ListMatchProblem> Problems { get; }

    /// <summary>The list would make a reporting loop; the people named would report on one another.</summary>
    public IReadOnlyList<string>? LoopNames { get; }
    /// <summary>
    /// RefusedWith is the path that passes loop names with an otherwise empty plan, which makes
    /// this true.
    /// </summary>
    public bool Refused => LoopNames is not null;
    /// <summary>
    /// One problem whose StopsApply is true blocks Apply even when there is no loop; other problems
    /// only inform.
    /// </summary>
    public bool CanApply => !Refused && !Problems.Any(p => p.StopsApply);

    // leaverIds marks which leavers are chosen; null counts none.
    public string Summary(IReadOnlyCollection<string>? leaverIds = null)
    {
        // Counts Leavers, not leaverIds, so ids that are not leavers or appear twice add nothing:
        // leavers A and B with ids {B, Z} give 1 left.
        var left = leaverIds is null
            ? 0
            : Leavers.Count(l => leaverIds.Contains(l.Id));
        // ChangedIds is distinct, so a person with a new title and a new location adds one to
        // changed, not two.
        return $"{Joined.Count()} joined, {left} left, {Moved.Count()} moved, {ChangedIds.Count()} changed";
    }

    public IReadOnlyList<string> Lines(IReadOnlyCollection<string>? leaverIds = null)
    {
        // Change lines come first in list order; the chosen leavers' lines follow in chart order.
        var lines = Changes.Select(c => c.Line).ToList();
        if (leaverIds is not null)
        {
            lines.AddRange(Leavers.Where(l => leaverIds.Contains(l.Id))
                .Select(l => ListMatchTexts.Left(l.Name)));
        }
        return lines;
    }

    /// <summary>The chart after applying, without the chosen leavers.</summary>
    public IReadOnlyList<OrgPerson> Apply(IReadOnlyCollection<string>? leaverIds = null)
    {
        // Guarding here means a refused or blocked plan never reaches the tree build.
        if (!CanApply)
        {
            throw new InvalidOperationException("The list has problems that stop it from being applied.");
        }
        // Updated people keep their chart position and joiners go last; a null Tree from the build
        // raises the loop error.
        var tree = OrgTree.Build(_chart.Select(c =>
            _updates.TryGetValue(c.Id, out var updated) ? updated : c)
            .Concat(_joins).ToList()).Tree
            ?? throw new InvalidOperationException("The list would make a reporting loop.");
        if (leaverIds is not null)
        {
            foreach (var leaver in Leavers.Where(l => leaverIds.Contains(l.Id)))
            {
                // Leavers are removed only after the full tree exists, and only those that are
                // both in Leavers and chosen.
                tree.Remove(leaver.Id);
            }
        }
        // The result is whatever the tree gives back after removals, not the original records.
        return tree.ToRecords();
    }
}

/// <summary>
/// The sentences that describe a list match.
/// </summary>
public static class ListMatchTexts
{
    public static string Joined(string name, string manager) => $"{name} joined, reporting to {manager}";

    public static string JoinedAtTop(string name) => $"{name} joined at the top";

    public static string Moved(string name, string manager) => $"{name} now reports to {manager}";

    public static string MovedToTop(string name) => $"{name} is now at the top";

    public static string Left(string name) => $"{name} left";

    /// <summary>
    /// The row number is used as passed; callers choose how rows are numbered.
    /// </summary>
    public static string NoName(int row)
        => $"Row {row} has no name; give it one to apply the list.";

    public static string ManagerNotFound(string name, string manager)
        => $"{name}'s manager \"{manager}\" is not in the list or on the chart; {name} is shown at the top.";

    // currentManager is null when they are at the top of the chart.
    public static string ManagerNotFoundKept(string name, string manager, string? currentManager) =>
        currentManager is null
            ? $"{name}'s manager \"{manager}\" is not in the list or on the chart; {name} stays at the top."
            : $"{name}'s manager \"{manager}\" is not in the list or on the chart; {name} stays under {currentManager}.";

    public static string IdAndEmailDisagree(string name, string idOwner, string emailOwner)
        => $"{name}'s employee ID is {idOwner}'s on the chart and the email is {emailOwner}'s; "
            + "the row is not applied.";

    public static string EmailWithAnotherId(string name, string emailOwner, string chartId, string rowId)
        => $"{name}'s email is {emailOwner}'s on the chart, whose employee ID is {chartId}, not "
            + $"{rowId}; the row is not applied.";

    public static string SharedEmail(string name, string email)
        => $"{name}'s email {email} belongs to more than one person in the list or on the chart, "
            + "so the row cannot be matched; it is not applied. Give each person their own email "
            + "or an employee ID.";

    /// <summary>
    /// Shares the stay wording with SelfManagerKept through Stays, then appends the shared advice
    /// on telling managers apart.
    /// </summary>
    public static string AmbiguousManagerKept(string name, string manager, string? currentManager) =>
        $"{name}'s manager \"{manager}\" matches more than one person in the list; {name} "
            + $"{Stays(currentManager)}. {PeopleListTexts.TellManagersApart}";

    public static string SelfManagerKept(string name, string? currentManager) =>
        $"{name} is listed as their own manager; {name} {Stays(currentManager)}.";

    /// <summary>
    /// Returns a clause without a subject or final period, so callers supply both.
    /// </summary>
    private static string Stays(string? currentManager) =>
        currentManager is null ? "stays at the top" : $"stays under {currentManager}";

    public static string AmbiguousName(string name) =>
        $"Two people are called {name}; add an Employee ID or email column to tell them apart.";

    /// <summary>
    /// The first row wins, which is why it is the one named as applied.
    /// </summary>
    public static string SamePersonTwice(string name, int firstRow, int secondRow)
        => $"Rows {firstRow} and {secondRow} are both {name}; only row {firstRow} is applied.";

    // The attributes that differ between the two.
    public static IEnumerable<string> ChangeLines(OrgPerson before, OrgPerson after)
    {
        // Later lines use after.Name, so a renamed person who also changed title yields "A is now
        // called B" then "B is now …".
        if (before.Name != after.Name)
        {
            yield return $"{before.Name} is now called {after.Name}";
        }
        if (before.Title != after.Title)
        {
            yield return $"{after.Name} is now {after.Title}";
        }
        if (before.Department != after.Department)
        {
            yield return $"{after.Name} is now in {after.Department}";
        }
        if (before.Location != after.Location)
        {
            yield return $"{after.Name} is now at {after.Location}";
        }
        // The description text itself is not quoted, only that it differs.
        if (before.Description != after.Description)
        {
            yield return $"{after.Name}'s description changed";
        }
        if (before.OpenRole != after.OpenRole)
        {
            // The direction comes from after.OpenRole, since the two values are known to differ
            // here.
            yield return after.OpenRole
                ? $"{after.Name} is now an open role"
                : $"{after.Name} is no longer an open role";
        }
    }
}
