namespace OfficePlatform.Contracts
{
    /// <summary>
    /// Key/value text stored on the slide.
    /// </summary>
    public interface ISlideMetadata
    {
        void SetProperty(string key, string value);
        /// <summary>Null when the key is not stored.</summary>
        string GetProperty(string key);
        void DeleteProperty(string key);
        int DeletePropertiesByPrefix(string prefix);
    }
}
