using System;
using OfficePlatform.Contracts;
using OfficePlatform.Implementation.NetOffice.Helpers;
using NetOffice.PowerPointApi;

namespace OfficePlatform.Implementation.NetOffice.Slide;

/// <summary>
/// NetOffice-backed SlideExport. Kept internal.
/// Production ctor wraps a <see cref="global::NetOffice.PowerPointApi.Slide"/>; test ctor takes
/// <see cref="ISlideExportComSource"/> for mock injection (same pattern as <see cref="IFreeformSession"/>).
/// </summary>
internal sealed class SlideExporter : ISlideExport
{
    private readonly ISlideExportComSource _source;

    internal SlideExporter(global::NetOffice.PowerPointApi.Slide slide)
    {
        // The null check keeps the failure at construction; export and copy calls would otherwise
        // fail later.
        if (slide == null)
        {
            throw new ArgumentNullException(nameof(slide));
        }
        _source = new NetOfficeSlideExportComSource(slide);
    }

    internal SlideExporter(ISlideExportComSource source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
    }

    public void ExportAs(string filePath, string format, int width, int height)
    {
        // Arguments pass through unvalidated; checking format and dimensions is left to the
        // source.
        _source.Export(filePath, format, width, height);
    }

    public void CopyToNativeClipboard()
    {
        _source.Copy();
    }
}
