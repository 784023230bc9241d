/*
 * Names thirty-seven auto shapes: basic figures, flowchart symbols, arrows, a star and callouts.
 */
namespace OfficePlatform.Contracts.Enums
{
    /// <summary>
    /// Auto shapes the add-in draws; each has one native counterpart in MsoEnumMapper.
    /// </summary>
    public enum AutoShapeType
    {
        /// <summary>
        /// Members take their declared positions as values, Rectangle 0 up to CloudCallout 36, so
        /// inserting or reordering a member shifts later values for any code that stores or casts
        /// these numbers.
        /// </summary>
        Rectangle,
        RoundedRectangle,
        Diamond,
        Oval,
        FlowchartTerminator,
        Parallelogram,
        FlowchartDocument,
        FlowchartMultidocument,
        FlowchartPredefinedProcess,
        FlowchartManualInput,
        FlowchartManualOperation,
        FlowchartPreparation,
        FlowchartStoredData,
        FlowchartDisplay,
        FlowchartInternalStorage,
        FlowchartMerge,
        FlowchartOffpageConnector,
        FlowchartConnector,
        IsoscelesTriangle,
        RegularPentagon,
        Chevron,
        FivePointStar,
        RoundedRectangularCallout,
        LeftArrow,
        RightArrow,
        Plus,
        Can,
        Trapezoid,
        Cross,
        FlowchartMagneticDisk,
        FlowchartDirectAccessStorage,
        Cloud,
        UpArrow,
        DownArrow,
        LeftRightArrow,
        NotchedRightArrow,
        CloudCallout
    }
}
