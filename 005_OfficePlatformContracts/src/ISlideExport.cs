namespace OfficePlatform.Contracts
{
    /// <summary>
    /// Renders the slide out of the host.
    /// </summary>
    public interface ISlideExport
    {
        /// <summary>Writes the slide as an image file in the given format and pixel size.</summary>
        void ExportAs(string filePath, string format, int width, int height);
        void CopyToNativeClipboard();
    }
}
