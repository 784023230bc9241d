namespace Torsavan.Layout.Routing;

/// <summary>
/// An occupied port: a fixed route's end port recorded as held by a neighbouring
/// node so a later edge's port ranking rejects any candidate held at that side.<br/>
/// Positions: immutable occupied-port / carried-port record. Parent: torsavan-carry-forward.
/// </summary>
/// <param name="NodeId">The neighbouring node holding the port.</param>
/// <param name="Side">The side of that port.</param>
/// <param name="EdgeId">The fixed edge owning the port.</param>
/// <param name="Use">Whether the port is the edge's from-end or to-end.</param>
public sealed record OccupiedPort(string NodeId, Side Side, string EdgeId, PortUse Use);
