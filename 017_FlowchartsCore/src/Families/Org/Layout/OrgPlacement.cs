/*
 * Turns the model tree into the tree that gets laid out: starting at each root, it walks
 * depth-first, giving each person a node whose level is its depth, and stops below folded people.
 * OrgArrangement reads Roots to place cards and All to size its ladder.
 */
using Flowcharts.Core.Families.Org.Model;

namespace Flowcharts.Core.Families.Org.Layout;

/// <summary>One person in the visible tree, with the level it sits at and its shown reports.</summary>
public sealed class OrgVisibleNode
{
    public OrgVisibleNode(OrgPerson person, int level)
    {
        Person = person;
        Level = level;
    }

    public OrgPerson Person { get; }
    public string Id => Person.Id;
    public int Level { get; }
    public List<OrgVisibleNode> Children { get; } = [];
}

/// <summary>The visible tree -- the model under this view's folds -- ready to arrange.</summary>
public sealed class OrgVisibleTree
{
    private OrgVisibleTree(IReadOnlyList<OrgVisibleNode> roots, IReadOnlyList<OrgVisibleNode> all)
    {
        Roots = roots;
        All = all;
    }

    public IReadOnlyList<OrgVisibleNode> Roots { get; }
    public IReadOnlyList<OrgVisibleNode> All { get; }

    public static OrgVisibleTree From(OrgTree tree)
    {
        ArgumentNullException.ThrowIfNull(tree);
        var all = new List<OrgVisibleNode>();

        // ToList runs Build for every root before the tree is built, so All is complete and lists
        // parents before their children.
        return new OrgVisibleTree(tree.Roots.Select(id => Build(id, 0)).ToList(), all);

        OrgVisibleNode Build(string id, int level)
        {
            var person = tree.Find(id);
            var node = new OrgVisibleNode(person, level);
            all.Add(node);

            // A folded person still gets a node, but none of its descendants do, so it lays out as
            // a leaf.
            if (!person.Folded)
            {
                foreach (var child in tree.Children(id))
                    node.Children.Add(Build(child, level + 1));
            }

            return node;
        }
    }
}
