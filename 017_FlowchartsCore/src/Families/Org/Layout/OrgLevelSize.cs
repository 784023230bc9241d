namespace Flowcharts.Core.Families.Org.Layout;

/// <summary>One level's zone and wrapped cards.</summary>
public sealed record OrgLevelSize(int Level, float Width, float Height, float AvatarDiameter, IReadOnlyList<OrgCardText> Cards);
