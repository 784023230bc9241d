namespace Torsavan.Product.Core.Connectors;

/// <summary>
/// What a connector looks like as the host reads it: its dash and the arrow codes at its two
/// ends, the same values <c>RestyleConnector</c> writes.
/// </summary>
public sealed record ConnectorAppearance(ConnectorDashStyle Dash, int StartArrowCode, int EndArrowCode);
