// Stand-in for NetOffice/PowerPoint: the PowerPoint enums the add-in passes and reads, with PowerPoint's values.
namespace NetOffice.PowerPointApi.Enums
{
    public enum PpAutoSize { ppAutoSizeNone = 0, ppAutoSizeShapeToFitText = 1 }

    public enum PpParagraphAlignment { ppAlignLeft = 1, ppAlignCenter = 2, ppAlignRight = 3, ppAlignJustify = 4 }

    public enum PpSlideLayout { ppLayoutTitle = 1, ppLayoutText = 2, ppLayoutBlank = 12 }
}
