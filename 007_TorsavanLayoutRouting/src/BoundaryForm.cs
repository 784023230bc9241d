namespace Torsavan.Layout.Routing;

/// <summary>How a fold band's lanes continue across the fold.</summary>
public enum BoundaryForm
{
    None,
    Serpentine,
    Staircase,
    Newspaper,
}
