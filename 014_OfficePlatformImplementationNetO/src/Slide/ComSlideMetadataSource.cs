namespace OfficePlatform.Implementation.NetOffice.Slide;

/// <summary>
/// The tag calls of <see cref="ComSlideMetadataSource"/>: each is a pass-through to the slide's Tags.
/// </summary>
internal sealed partial class ComSlideMetadataSource
{
    public void Add(string key, string value) => _slide.Tags.Add(key, value);

    /// <summary>
    /// PowerPoint answers a missing tag with an empty string, so empty and missing both give null.
    /// </summary>
    public string? Get(string key)
    {
        var raw = _slide.Tags[key];
        return string.IsNullOrEmpty(raw) ? null : raw;
    }

    public void Delete(string key) => _slide.Tags.Delete(key);

    public IReadOnlyList<string> GetAllKeys()
    {
        var keys = new List<string>(_slide.Tags.Count);
        for (var i = 1; i <= _slide.Tags.Count; i++)
            keys.Add(_slide.Tags.Name(i));
        return keys;
    }
}
