namespace Flowcharts.Core.Families.It;

/// <summary>
/// A zone that already exists on the canvas, already snapshotted by <c>ItFacade</c>.
/// </summary>
public sealed record ExistingZoneInfo(
	string Name,
	float  X,
	float  Y,
	float  Width,
	float  Height);
