namespace Torsavan.Layout.Routing.Model;

/// <summary>A read-only view of a (partial) assignment of routes and labels, by edge index.</summary>
internal interface IChoiceView
{
    int EdgeCount { get; }

    /// <summary>The edge's choice, or null while its route is undecided.</summary>
    EdgeChoice? Get(int edgeIndex);
}
