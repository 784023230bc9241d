namespace Flowcharts.Core.Families.It;

/// <summary>
/// A <c>@It.*</c> resource already on the canvas, already snapshotted by <c>ItFacade</c>.
/// Geometry is the node's rect.
/// </summary>
public sealed record ExistingItResourceInfo(
	string Name,
	float  X,
	float  Y,
	float  Width,
	float  Height);
