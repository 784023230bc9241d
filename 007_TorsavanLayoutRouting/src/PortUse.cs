namespace Torsavan.Layout.Routing;

/// <summary>Whether an occupied port is the edge's from-end (exit) or to-end (entry).</summary>
public enum PortUse
{
    Exit,
    Entry,
}
