/*
 * Checks slide-level state: tags as properties, the render cycle's batching and snapshots,
 * main-sequence animations, and PNG export. The export test checks the file by hand. It reads the
 * PNG header for size, inflates the first data chunk and samples raw RGB bytes at two pixels.
 */
using OfficePlatform.Contracts.Enums;
using OfficePlatform.Contracts.Specs;
using OfficePlatform.Contracts.ValueObjects;
using OfficePlatform.Implementation.NetOffice;
using OfficePlatform.Implementation.NetOffice.Slide;
using System.IO.Compression;
using Xunit;

namespace Torsavan.Tests.OfficePlatformNetOffice;

public class SlideStateTests
{
    /// <summary>
    /// A plain rectangle spec with an optional fill, the one shape these tests need.
    /// </summary>
    private static AutoShapeSpec Box(string name, ShapeGeometry geometry, FillSpec fill = null) =>
        new AutoShapeSpec(name, AutoShapeType.Rectangle, geometry, fill);

    [Fact]
    public void SlideMetadataIsStoredInTags()
    {
        var (app, native) = SlideFixture.NewApp();
        var slide = new NetOfficeSlideService(app).ForActiveSlide();

        // Properties are stored as the native slide's tags, so they can be read straight from
        // native.Tags.
        slide.SetProperty("flow.settings", "{\"direction\":\"TB\"}");
        slide.SetProperty("flow.version", "2");
        slide.SetProperty("other", "x");

        Assert.Equal("{\"direction\":\"TB\"}", native.Tags["flow.settings"]);
        Assert.Equal("2", slide.GetProperty("flow.version"));
        // Both "flow." keys match the prefix, so 2 are deleted; "other" does not match and stays.
        Assert.Equal(2, slide.DeletePropertiesByPrefix("flow."));
        Assert.Null(slide.GetProperty("flow.settings"));
        Assert.Equal("x", slide.GetProperty("other"));
        slide.DeleteProperty("other");
        Assert.Null(slide.GetProperty("other"));
        // A null value is refused rather than stored or treated as a delete.
        Assert.Throws<ArgumentNullException>(() => slide.SetProperty("k", null));
    }

    [Fact]
    public void RenderCycleSnapshotsShapesAndBatchesScreenUpdates()
    {
        var (_, native) = SlideFixture.NewApp();
        var slide = new NetOfficeSlide(native);
        var shape = slide.AddAutoShape(Box("n", new ShapeGeometry(1, 2, 3, 4)));
        var updates = new List<bool>();
        var store = new SlideSnapshotStore();
        // The controller gets a callback for the screen-update flag, the snapshot store, and the
        // slide's GetAll as its source of shapes.
        var cycle = new RenderCycleController(updates.Add, store, slide.GetAll);

        // Batches nest. Updates go off once at the outer begin and back on once at the matching
        // outer commit. The third, unmatched commit adds nothing, so the list is just [false,
        // true].
        cycle.BeginBatch();
        cycle.BeginBatch();
        cycle.CommitBatch();
        cycle.CommitBatch();
        cycle.CommitBatch();
        Assert.Equal(new[] { false, true }, updates);

        // Beginning a render cycle snapshots each shape. Moving the shape afterwards leaves the
        // stored geometry at (1, 2, 3, 4). Ending the cycle clears the store and turns screen
        // updates off and on once more.
        cycle.BeginRenderCycle();
        shape.SetPosition(300, 300);
        Assert.Equal(new ShapeGeometry(1, 2, 3, 4), store.Get("n").Geometry);
        cycle.EndRenderCycle();
        Assert.Null(store.Get("n"));
        Assert.Equal(new[] { false, true, false, true }, updates);
    }

    [Fact]
    public void AnimationsGoOnTheMainSequence()
    {
        var (app, native) = SlideFixture.NewApp();
        var slide = new NetOfficeSlideService(app).ForActiveSlide();
        var shape = slide.AddAutoShape(Box("n", new ShapeGeometry(0, 0, 10, 10)));

        // Three calls append three effects to the main sequence in call order, so items 1 to 3
        // match the calls.
        slide.AddFadeOnClick(shape, 0.75f);
        slide.AddAppearWithPrevious(shape, 0f);
        slide.AddAppearWithPrevious(shape, 1.5f);

        var sequence = native.TimeLine.MainSequence;
        Assert.Equal(3, sequence.Count);
        Assert.Same(((NetOfficeShape)shape).NativeShape, sequence.Item(1).Shape);
        Assert.Equal((10, 1, 0.75f), (sequence.Item(1).EffectType, sequence.Item(1).Timing.TriggerType, sequence.Item(1).Timing.Duration));
        Assert.Equal((1, 2, 0f), (sequence.Item(2).EffectType, sequence.Item(2).Timing.TriggerType, sequence.Item(2).Timing.TriggerDelayTime));
        Assert.Equal(1.5f, sequence.Item(3).Timing.TriggerDelayTime);
        // ClearMainSequence returns how many effects it removed, here all 3.
        Assert.Equal(3, slide.ClearMainSequence());
        Assert.Equal(0, sequence.Count);
    }

    [Fact]
    public void ExportWritesAPngOfTheSlide()
    {
        var (app, _) = SlideFixture.NewApp();
        var slide = new NetOfficeSlideService(app).ForActiveSlide();
        slide.AddAutoShape(Box("n", new ShapeGeometry(0, 0, 480, 270), FillSpec.Solid(new OfficeColor(255, 0, 0))));
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");

        try
        {
            // Exports at 192 by 108 pixels; the red rectangle is drawn from the slide's top-left
            // corner.
            slide.ExportAs(path, "png", 192, 108);
            var png = File.ReadAllBytes(path);
            // The first four bytes are the PNG signature start.
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png[..4]);
            // Width and height sit at byte offsets 16 and 20, inside the IHDR chunk that follows
            // the 8-byte signature.
            Assert.Equal((192, 108), (BigEndian(png, 16), BigEndian(png, 20)));
            // The 8-byte signature plus the 25-byte IHDR chunk end at byte 33. The next chunk's
            // length is read there, and its data starts at 41, after the 4-byte length and 4-byte
            // type. Only that one chunk is inflated.
            var rows = Inflate(png[41..(41 + BigEndian(png, 33))]);
            // (40, 20) falls inside the red rectangle; (150, 80) is expected to be white
            // background.
            Assert.Equal(new byte[] { 255, 0, 0 }, Pixel(rows, 192, 40, 20));
            Assert.Equal(new byte[] { 255, 255, 255 }, Pixel(rows, 192, 150, 80));
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Reads a 4-byte big-endian integer, the byte order PNG uses for its lengths and sizes.
    /// </summary>
    private static int BigEndian(byte[] b, int at) => (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];

    private static byte[] Inflate(byte[] data)
    {
        // PNG image data is a zlib stream, so ZLibStream inflates it into the rows.
        using var z = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
        var output = new MemoryStream();
        z.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>
    /// Each row is one filter byte followed by 3 bytes per pixel. For width 192, x 40 and y 20: 20
    /// × 577 + 1 + 120 = 11661. The bytes are taken as stored, which gives the pixel only for rows
    /// written without a filter.
    /// </summary>
    private static byte[] Pixel(byte[] rows, int width, int x, int y) => rows.AsSpan(y * (width * 3 + 1) + 1 + x * 3, 3).ToArray();
}
