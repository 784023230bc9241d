using NetOffice.PowerPointApi;
using NetOffice.PowerPointApi.Enums;

namespace Torsavan.Tests.OfficePlatformNetOffice;

/// <summary>A stand-in PowerPoint with one open presentation of one blank slide.</summary>
internal static class SlideFixture
{
    public static (Application App, Slide Slide) NewApp()
    {
        var app = new Application();
        var slide = app.Presentations.Add().Slides.Add(1, PpSlideLayout.ppLayoutBlank);
        return (app, slide);
    }
}
