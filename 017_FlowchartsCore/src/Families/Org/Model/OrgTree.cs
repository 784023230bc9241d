namespace Flowcharts.Core.Families.Org.Model;

/// <summary>
/// The reports-to tree and every edit that is made to it.
///
/// A node's data is held in a record that is replaced wholesale on every edit. Anything that held on to a node
/// before the edit is holding a stale record afterwards.
/// </summary>
public sealed class OrgTree
{
    private readonly Dictionary<string, Node> _nodes = new(StringComparer.Ordinal);
    private readonly List<Node> _roots = [];

    private sealed class Node
    {
        public OrgPerson Person;
        public Node? Parent;
        public readonly List<Node> Children = [];

        public Node(OrgPerson person) => Person = person;
    }

    private OrgTree() { }

    /// <summary>
    /// Builds a tree from records as they come off the wire. An empty list builds a valid tree with no people
    /// in it.
    /// </summary>
    public static OrgTreeBuild Build(IEnumerable<OrgPerson> people)
    {
        ArgumentNullException.ThrowIfNull(people);

        var warnings = new List<string>();
        var flat = new List<OrgPerson>();
        Flatten(people, flat);

        var tree = new OrgTree();
        var created = new List<Node>();
        foreach (var person in flat)
        {
            if (string.IsNullOrEmpty(person.Id))
            {
                warnings.Add("A record with no id was skipped (" + Describe(person) + ").");
                continue;
            }

            if (tree._nodes.ContainsKey(person.Id))
            {
                // The first record with an id wins, and every later record with that id is dropped
                // along with its ManagerId.
                warnings.Add($"Two records carry the id {person.Id}; the first one, {tree._nodes[person.Id].Person.Name}, is kept.");
                continue;
            }

            // Nested Hidden lists have already been flattened above, so the node keeps none of its own.
            var node = new Node(person with { Hidden = null });
            tree._nodes.Add(person.Id, node);
            created.Add(node);
        }

        foreach (var node in created)
        {
            var managerId = node.Person.ManagerId;
            if (managerId is null)
                continue;

            if (managerId == node.Person.Id)
            {
                // The ManagerId is cleared so the saved record agrees with where the chart now
                // shows the person.
                warnings.Add(node.Person.Name + " is listed as their own manager and is shown at the top.");
                node.Person = node.Person with { ManagerId = null };
                continue;
            }

            if (!tree._nodes.TryGetValue(managerId, out var manager))
            {
                warnings.Add($"{node.Person.Name}'s manager ({managerId}) is not on the chart; {node.Person.Name} is shown at the top.");
                node.Person = node.Person with { ManagerId = null };
                continue;
            }

            node.Parent = manager;
        }

        // Loops are checked before any Children list is filled, because Walk, Depth and IsHidden
        // follow Parent or Children links and would never finish on a cycle. A loop refuses the
        // whole build instead of breaking it somewhere arbitrary.
        var loop = FindLoop(created);
        if (loop is not null)
            return new OrgTreeBuild(null, loop, warnings);

        // Nodes are placed in input order, and OrderBy is stable, so siblings with equal or
        // missing Order keep the order they arrived in.
        foreach (var node in created)
            (node.Parent?.Children ?? tree._roots).Add(node);

        SortByOrder(tree._roots);
        foreach (var node in created)
            SortByOrder(node.Children);

        // Order values from the wire may have gaps or repeats. After this step each sibling list
        // is numbered 0, 1, 2… in reading order.
        tree.Renumber();
        return new OrgTreeBuild(tree, null, warnings);
    }

    /// <summary>How many people are on the chart.</summary>
    public int Count => _nodes.Count;

    /// <summary>Who the chart shows at the top, in the order it shows them.</summary>
    public IReadOnlyList<string> Roots => _roots.Select(r => r.Person.Id).ToList();

    public bool Contains(string id) => _nodes.ContainsKey(id);

    /// <summary>Null when no one carries that id.</summary>
    public OrgPerson? Find(string id) => _nodes.TryGetValue(id, out var node) ? node.Person : null;

    /// <summary>Null when the person is at the top of the chart or is not on it.</summary>
    public string? ManagerOf(string id) => _nodes.TryGetValue(id, out var node) ? node.Parent?.Person.Id : null;

    /// <summary>The people placed straight under <paramref name="id"/>, in reading order.</summary>
    public IReadOnlyList<string> Children(string id) =>
        _nodes.TryGetValue(id, out var node) ? node.Children.Select(c => c.Person.Id).ToList() : [];

    /// <summary>Everyone under <paramref name="id"/>, not counting <paramref name="id"/> itself.</summary>
    public IEnumerable<string> Descendants(string id) =>
        _nodes.TryGetValue(id, out var node) ? Walk(node).Skip(1).Select(n => n.Person.Id) : [];

    /// <summary>0 for a top-level person, and so on. -1 when the person is not on the chart.</summary>
    public int Depth(string id)
    {
        if (!_nodes.TryGetValue(id, out var node))
            return -1;

        var depth = 0;
        for (var p = node.Parent; p is not null; p = p.Parent)
            depth++;
        return depth;
    }

    /// <summary>True when a collapsed branch is what is hiding <paramref name="id"/> from the chart.</summary>
    public bool IsHidden(string id)
    {
        if (!_nodes.TryGetValue(id, out var node))
            return false;

        for (var p = node.Parent; p is not null; p = p.Parent)
        {
            if (p.Person.Folded)
                return true;
        }

        return false;
    }

    /// <summary>How many people a collapsed branch is hiding under <paramref name="id"/>.</summary>
    public int HiddenCount(string id) =>
        _nodes.TryGetValue(id, out var node) && node.Person.Folded ? Walk(node).Count() - 1 : 0;

    /// <summary>Every record on the chart in reading order, hidden people included.</summary>
    public IReadOnlyList<OrgPerson> ToRecords() =>
        _roots.SelectMany(Walk).Select(n => n.Person).ToList();

    /// <summary>
    /// The records the chart puts in its data block: everyone who is not hidden behind a collapsed branch.
    /// </summary>
    public IReadOnlyList<OrgPerson> VisibleRecords() =>
        _roots.SelectMany(WalkVisible).Select(n => n.Person).ToList();

    /// <summary>
    /// Gives a new person a place under <paramref name="managerId"/>, after the people already reporting to them.
    /// The identity is used as given; a blank or duplicate one is refused.
    /// </summary>
    public bool AddReport(string managerId, OrgPerson person)
    {
        ArgumentNullException.ThrowIfNull(person);
        if (!_nodes.TryGetValue(managerId, out var manager) || !CanAdd(person))
            return false;

        // The manager is unfolded so the new report is visible at once, not tucked away in a
        // collapsed branch.
        if (manager.Person.Folded)
            manager.Person = manager.Person with { Folded = false };

        var node = new Node(person with { ManagerId = managerId, Hidden = null });
        node.Parent = manager;
        manager.Children.Add(node);
        _nodes.Add(node.Person.Id, node);
        Renumber(manager);
        return true;
    }

    /// <summary>
    /// Gives a new person a place straight under <paramref name="siblingId"/>'s manager, immediately after that
    /// person. A blank or duplicate id is refused.
    /// </summary>
    public OrgTreeRefusal AddPeer(string siblingId, OrgPerson person)
    {
        ArgumentNullException.ThrowIfNull(person);

        if (!_nodes.TryGetValue(siblingId, out var sibling))
            return OrgTreeRefusal.UnknownPerson;

        if (sibling.Parent is null)
            return OrgTreeRefusal.TopPersonHasNoPeers;

        if (!CanAdd(person))
            return OrgTreeRefusal.DuplicateId;

        var manager = sibling.Parent;
        if (manager.Person.Folded)
            manager.Person = manager.Person with { Folded = false };

        var node = new Node(person with { ManagerId = manager.Person.Id, Hidden = null });
        node.Parent = manager;
        // IndexOf cannot be -1 here: sibling.Parent is manager, so sibling is in manager.Children.
        manager.Children.Insert(manager.Children.IndexOf(sibling) + 1, node);
        _nodes.Add(node.Person.Id, node);
        Renumber(manager);
        return OrgTreeRefusal.None;
    }

    /// <summary>
    /// Takes a person off the chart. Their direct reports move into their place under their own manager, in
    /// reading order, so nothing below them is lost.
    /// </summary>
    public OrgRemoval? Remove(string id)
    {
        if (!_nodes.TryGetValue(id, out var node))
            return null;

        var siblings = node.Parent?.Children ?? _roots;
        var at = siblings.IndexOf(node);
        // The node is taken out of its list before its reports are spliced in at the same index.
        siblings.RemoveAt(at);

        var newManagerId = node.Parent?.Person.Id;
        foreach (var report in node.Children)
        {
            report.Parent = node.Parent;
            report.Person = report.Person with { ManagerId = newManagerId };
        }

        // The reports take the removed person's slot in order. A manager with [X, P, Y] losing P,
        // who has [a, b], ends with [X, a, b, Y].
        siblings.InsertRange(at, node.Children);
        _nodes.Remove(id);
        // Renumber(null) renumbers the top of the chart, which is where the reports go when the
        // removed person was at the top.
        Renumber(node.Parent);

        // node.Children still holds the promoted reports, because InsertRange copied them into
        // siblings without emptying this list.
        return new OrgRemoval(node.Children.Select(c => c.Person.Id).ToList(), newManagerId);
    }

    /// <summary>
    /// Puts <paramref name="id"/> under <paramref name="newManagerId"/> , or at the top of the chart when that
    /// is null, immediately before <paramref name="beforeId"/> or last when no such person is there.
    /// </summary>
    public OrgTreeRefusal Reparent(string id, string? newManagerId, string? beforeId = null)
    {
        if (!_nodes.TryGetValue(id, out var node))
            return OrgTreeRefusal.UnknownPerson;

        OrgTree.Node? newManager = null;
        if (newManagerId is not null)
        {
            if (!_nodes.TryGetValue(newManagerId, out newManager))
                return OrgTreeRefusal.UnknownPerson;

            // Putting a person under themselves or anyone in their own branch would make a loop.
            // Both checks run before anything is detached, so a refusal leaves the tree untouched.
            if (newManagerId == id || IsUnder(newManager, node))
                return OrgTreeRefusal.Loop;
        }

        var oldManager = node.Parent;
        (oldManager?.Children ?? _roots).Remove(node);

        var siblings = newManager?.Children ?? _roots;
        // A beforeId that is null, not among the new siblings, or equal to id itself gives -1, so
        // the person goes last.
        var at = beforeId is null ? -1 : siblings.FindIndex(n => n.Person.Id == beforeId);
        if (at < 0)
            siblings.Add(node);
        else
            siblings.Insert(at, node);

        node.Parent = newManager;
        node.Person = node.Person with { ManagerId = newManagerId };

        // Unfolding the new manager keeps the moved person on the chart, because otherwise the
        // move would hide them.
        if (newManager?.Person.Folded == true)
            newManager.Person = newManager.Person with { Folded = false };

        // Both lists are renumbered. When the manager is unchanged the same list is simply
        // renumbered twice.
        Renumber(oldManager);
        Renumber(newManager);
        return OrgTreeRefusal.None;
    }

    /// <summary>Puts <paramref name="id"/> immediately before <paramref name="beforeId"/> under the same manager.</summary>
    public bool Reorder(string id, string beforeId)
    {
        if (id == beforeId)
            return false;

        if (!_nodes.TryGetValue(id, out var node) || !_nodes.TryGetValue(beforeId, out var before))
            return false;

        if (!ReferenceEquals(node.Parent, before.Parent))
            return false;

        var siblings = node.Parent?.Children ?? _roots;
        siblings.Remove(node);
        // Insert after removing: with the node taken out first, before's index is where it must
        // go, whether it was earlier or later in the list. Looking the index up before the removal
        // would land one place too far when the node sat ahead of before.
        siblings.Insert(siblings.IndexOf(before), node);
        Renumber(node.Parent);
        return true;
    }

    /// <summary>Collapses a person's branch. <see cref="OrgFold.HiddenCount"/> is how many people it put out of sight.</summary>
    public OrgFold Fold(string id)
    {
        if (!_nodes.TryGetValue(id, out var node))
            return OrgFold.Unknown;

        if (node.Children.Count == 0)
            return OrgFold.NothingToFold(node.Person.Name);

        node.Person = node.Person with { Folded = true };
        // The count takes in everyone under the person, including branches that were already
        // folded below. This is the same count HiddenCount reports.
        return OrgFold.Hidden(Walk(node).Count() - 1);
    }

    /// <summary>
    /// Brings a collapsed branch back. Returns how many people it shows again; 0 when the person was not folded.
    /// </summary>
    public int Unfold(string id)
    {
        if (!_nodes.TryGetValue(id, out var node) || !node.Person.Folded)
            return 0;

        node.Person = node.Person with { Folded = false };
        // Folded branches further down stay collapsed, so only the people who can now actually be
        // seen are counted.
        return WalkVisible(node).Count() - 1;
    }

    /// <summary>
    /// Changes what is recorded about a person without moving them or changing who they are. Returns false when
    /// the person is not on the chart.
    /// </summary>
    public bool Update(string id, Func<OrgPerson, OrgPerson> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        if (!_nodes.TryGetValue(id, out var node))
            return false;

        var before = node.Person;
        var after = change(before) ?? throw new InvalidOperationException("An update returned no record.");

        // The identity is the tree's, not the caller's: an edit can change what is recorded about a person, but not
        // who they are, who they report to, or where they sit in their manager's order.
        node.Person = after with { Id = before.Id, ManagerId = before.ManagerId, Order = before.Order, Hidden = null };
        return true;
    }

    private bool CanAdd(OrgPerson person) =>
        !string.IsNullOrEmpty(person.Id) && !_nodes.ContainsKey(person.Id);

    private static bool IsUnder(Node candidate, Node ancestor)
    {
        for (var p = candidate.Parent; p is not null; p = p.Parent)
        {
            if (ReferenceEquals(p, ancestor))
                return true;
        }

        return false;
    }

    private static IEnumerable<Node> Walk(Node node)
    {
        yield return node;
        foreach (var child in node.Children)
        {
            foreach (var n in Walk(child))
                yield return n;
        }
    }

    private static IEnumerable<Node> WalkVisible(Node node)
    {
        yield return node;
        if (node.Person.Folded)
            yield break;

        foreach (var child in node.Children)
        {
            foreach (var n in WalkVisible(child))
                yield return n;
        }
    }

    /// <summary>
    /// Pulls nested <c>Hidden</c> lists out into one list so that nothing is dropped just because a record
    /// arrived with its hidden people still nested.
    /// </summary>
    private static void Flatten(IEnumerable<OrgPerson> people, List<OrgPerson> into)
    {
        foreach (var person in people)
        {
            // Null entries are skipped silently, unlike records with no id, which are reported.
            if (person is null)
                continue;

            into.Add(person);
            if (person.Hidden is { Count: > 0 } hidden)
                Flatten(hidden, into);
        }
    }

    /// <summary>The names of the people on the first reports-to loop found, or null when there is none.</summary>
    private static IReadOnlyList<string>? FindLoop(IReadOnlyList<Node> nodes)
    {
        var cleared = new HashSet<Node>();
        foreach (var start in nodes)
        {
            var path = new List<Node>();
            var onPath = new HashSet<Node>();
            var node = (Node?)start;
            // Stopping at a cleared node is what keeps this linear; a path reaching one cannot
            // lead into a loop.
            while (node is not null && !cleared.Contains(node))
            {
                // A node seen twice on this walk closes a loop. The names run from that node's
                // first sighting to the end of the path, so a chain leading into the loop is left
                // out. A→B→C→B gives B, C.
                if (!onPath.Add(node))
                    return path.Skip(path.IndexOf(node)).Select(n => n.Person.Name).ToList();

                path.Add(node);
                node = node.Parent;
            }

            // Every node on a path that ended cleanly is loop-free, so later starts stop when they
            // reach one. Each node is walked about once, not once per descendant.
            cleared.UnionWith(path);
        }

        return null;
    }

    private static void SortByOrder(List<Node> siblings)
    {
        var ordered = siblings.OrderBy(n => n.Person.Order).ToList();
        siblings.Clear();
        siblings.AddRange(ordered);
    }

    private void Renumber()
    {
        Renumber(null);
        foreach (var node in _nodes.Values)
            Renumber(node);
    }

    private void Renumber(Node? parent)
    {
        var children = parent?.Children ?? _roots;
        for (var i = 0; i < children.Count; i++)
        {
            // A record is replaced only when its number really changes, so untouched siblings keep
            // the same record instance.
            if (children[i].Person.Order != i)
                children[i].Person = children[i].Person with { Order = i };
        }
    }

    private static string Describe(OrgPerson person) =>
        string.IsNullOrEmpty(person.Name) ? "no name" : person.Name;
}

/// <summary>What <see cref="OrgTree.Build"/> produced.</summary>
public sealed record OrgTreeBuild(OrgTree? Tree, IReadOnlyList<string>? LoopNames, IReadOnlyList<string> Warnings)
{
    /// <summary>True when the chart could not be built at all, and <see cref="LoopNames"/> says why.</summary>
    public bool Refused => Tree is null;
}

/// <summary>What <see cref="OrgTree.Remove"/> did.</summary>
public sealed record OrgRemoval(IReadOnlyList<string> PromotedIds, string? NewManagerId);

/// <summary>The outcome of <see cref="OrgTree.Fold"/> and <see cref="OrgTree.Unfold"/>.</summary>
public readonly record struct OrgFold(bool Folded, int HiddenCount, string? Message)
{
    public static OrgFold Hidden(int count) => new(Folded: true, count, null);

    public static OrgFold NothingToFold(string name) => new(Folded: false, 0, name + " has nothing under them to fold.");

    public static OrgFold Unknown => new(Folded: false, 0, null);
}
