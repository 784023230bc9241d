namespace Flowcharts.Core.Families.It;

/// <summary>
/// A predefined IT diagram template.
/// </summary>
/// <remarks>
/// Each template ships the same diagram twice: <see cref="WidescreenFile"/> holds the
/// widescreen layout and <see cref="StandardFile"/> the 4:3 layout.
/// </remarks>
public sealed record ItTemplate(string Id, string Name)
{
    /// <summary>The widescreen layout's file name.</summary>
    public string WidescreenFile => Id + ".json";

    /// <summary>The 4:3 layout's file name.</summary>
    public string StandardFile => Id + ".4x3.json";
}
