namespace OfficePlatform.Implementation.NetOffice.Slide;

/// <summary>
/// Seam over the slide's tags.
/// </summary>
internal interface ISlideMetadataSource
{
    void Add(string key, string value);
    /// <summary>Null when the tag is missing or empty.</summary>
    string? Get(string key);
    void Delete(string key);
    IReadOnlyList<string> GetAllKeys();
}
