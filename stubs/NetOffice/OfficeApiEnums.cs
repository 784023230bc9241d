// Stand-in for NetOffice/PowerPoint: the Office enums the add-in passes and reads, with Office's values.
namespace NetOffice.OfficeApi.Enums
{
    public enum MsoTriState { msoTrue = -1, msoFalse = 0, msoCTrue = 1, msoTriStateMixed = -2, msoTriStateToggle = -3 }

    public enum MsoAutoShapeType
    {
        msoShapeRectangle = 1, msoShapeParallelogram = 2, msoShapeTrapezoid = 3, msoShapeDiamond = 4,
        msoShapeRoundedRectangle = 5, msoShapeIsoscelesTriangle = 7, msoShapeOval = 9, msoShapeCross = 11,
        msoShapeRegularPentagon = 12, msoShapeCan = 13, msoShapeRightArrow = 33, msoShapeLeftArrow = 34,
        msoShapeUpArrow = 35, msoShapeDownArrow = 36, msoShapeLeftRightArrow = 37, msoShapeNotchedRightArrow = 50,
        msoShapeChevron = 52, msoShapeFlowchartPredefinedProcess = 65, msoShapeFlowchartInternalStorage = 66,
        msoShapeFlowchartDocument = 67, msoShapeFlowchartMultidocument = 68, msoShapeFlowchartTerminator = 69,
        msoShapeFlowchartPreparation = 70, msoShapeFlowchartManualInput = 71, msoShapeFlowchartManualOperation = 72,
        msoShapeFlowchartConnector = 73, msoShapeFlowchartOffpageConnector = 74, msoShapeFlowchartMerge = 82,
        msoShapeFlowchartStoredData = 83, msoShapeFlowchartMagneticDisk = 86, msoShapeFlowchartDirectAccessStorage = 87,
        msoShapeFlowchartDisplay = 88, msoShape5pointStar = 92, msoShapeRoundedRectangularCallout = 106,
        msoShapeCloudCallout = 108, msoShapeMathPlus = 163, msoShapeCloud = 179
    }

    public enum MsoAlignCmd { msoAlignLefts = 0, msoAlignCenters = 1, msoAlignRights = 2, msoAlignTops = 3, msoAlignMiddles = 4, msoAlignBottoms = 5 }

    public enum MsoDistributeCmd { msoDistributeHorizontally = 0, msoDistributeVertically = 1 }

    public enum MsoZOrderCmd { msoBringToFront = 0, msoSendToBack = 1, msoBringForward = 2, msoSendBackward = 3 }

    public enum MsoFlipCmd { msoFlipHorizontal = 0, msoFlipVertical = 1 }

    /// <summary>
    /// Only five shape types are named here; Office's enum also names others such as pictures (13)
    /// and placeholders (14), which this stub cannot express.
    /// </summary>
    public enum MsoShapeType { msoAutoShape = 1, msoFreeform = 5, msoGroup = 6, msoLine = 9, msoTextBox = 17 }

    public enum MsoArrowheadStyle { msoArrowheadNone = 1, msoArrowheadTriangle = 2, msoArrowheadOpen = 3, msoArrowheadStealth = 4, msoArrowheadDiamond = 5, msoArrowheadOval = 6 }

    public enum MsoArrowheadLength { msoArrowheadShort = 1, msoArrowheadLengthMedium = 2, msoArrowheadLong = 3 }

    public enum MsoArrowheadWidth { msoArrowheadNarrow = 1, msoArrowheadWidthMedium = 2, msoArrowheadWide = 3 }

    public enum MsoLineDashStyle { msoLineSolid = 1, msoLineSquareDot = 2, msoLineRoundDot = 3, msoLineDash = 4, msoLineDashDot = 5, msoLineDashDotDot = 6 }

    public enum MsoGradientStyle { msoGradientHorizontal = 1, msoGradientVertical = 2, msoGradientDiagonalUp = 3, msoGradientDiagonalDown = 4, msoGradientFromCorner = 5, msoGradientFromCenter = 7 }

    /// <summary>
    /// Office's fill types also include patterned, textured, background and picture fills; this
    /// stub names only solid and gradient.
    /// </summary>
    public enum MsoFillType { msoFillSolid = 1, msoFillGradient = 3 }

    public enum MsoShadowType { msoShadow21 = 21 }

    public enum MsoTextOrientation { msoTextOrientationHorizontal = 1, msoTextOrientationUpward = 2, msoTextOrientationDownward = 3, msoTextOrientationVertical = 5 }

    public enum MsoVerticalAnchor { msoAnchorTop = 1, msoAnchorMiddle = 3, msoAnchorBottom = 4 }

    public enum MsoEditingType { msoEditingAuto = 0, msoEditingCorner = 1 }

    public enum MsoSegmentType { msoSegmentLine = 0, msoSegmentCurve = 1 }

    public enum MsoThemeColorSchemeIndex
    {
        msoThemeDark1 = 1, msoThemeLight1 = 2, msoThemeDark2 = 3, msoThemeLight2 = 4, msoThemeAccent1 = 5, msoThemeAccent2 = 6,
        msoThemeAccent3 = 7, msoThemeAccent4 = 8, msoThemeAccent5 = 9, msoThemeAccent6 = 10, msoThemeHyperlink = 11,
        msoThemeFollowedHyperlink = 12
    }
}
