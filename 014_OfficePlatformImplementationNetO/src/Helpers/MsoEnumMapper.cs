using System;
using MsoEnums = NetOffice.OfficeApi.Enums;
using OpContracts = OfficePlatform.Contracts;

namespace OfficePlatform.Implementation.NetOffice.Helpers
{
    /// <summary>
    /// Maps OfficePlatform.Contracts enum values to their NetOffice/Office PIA counterparts.
    /// <para>
    /// Each method performs an exhaustive switch over the source enum. If a new value is added to the
    /// Contracts enum and no mapping is defined here, the switch falls through to
    /// <see cref="ArgumentOutOfRangeException"/> — the build does not fail, but the error surfaces at
    /// runtime when the new value is first used. Keep the switch complete whenever the enum grows.
    /// </para>
    /// </summary>
    public static class MsoEnumMapper
    {
        /// <summary>
        /// Converts an <see cref="OpContracts.Enums.AutoShapeType"/> to the corresponding
        /// <see cref="MsoEnums.MsoAutoShapeType"/> constant passed to <c>Shapes.AddShape</c>.
        /// </summary>
        /// <param name="shapeType">
        /// The Contracts-layer autoshape type. Must be a value explicitly listed in the switch below.
        /// </param>
        /// <returns>The PowerPoint COM autoshape constant.</returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <paramref name="shapeType"/> has no mapping in the switch — a new Contracts value was added
        /// without updating this method.
        /// </exception>
        public static MsoEnums.MsoAutoShapeType ToMsoAutoShapeType(OpContracts.Enums.AutoShapeType shapeType)
        {
            // Any value not listed here, including a cast integer outside the enum, reaches the
            // default branch and throws.
            switch (shapeType)
            {
                case OpContracts.Enums.AutoShapeType.Rectangle: return MsoEnums.MsoAutoShapeType.msoShapeRectangle;
                case OpContracts.Enums.AutoShapeType.RoundedRectangle: return MsoEnums.MsoAutoShapeType.msoShapeRoundedRectangle;
                case OpContracts.Enums.AutoShapeType.Diamond: return MsoEnums.MsoAutoShapeType.msoShapeDiamond;
                case OpContracts.Enums.AutoShapeType.Oval: return MsoEnums.MsoAutoShapeType.msoShapeOval;
                case OpContracts.Enums.AutoShapeType.FlowchartTerminator: return MsoEnums.MsoAutoShapeType.msoShapeFlowchartTerminator;
                case OpContracts.Enums.AutoShapeType.Parallelogram: return MsoEnums.MsoAutoShapeType.msoShapeParallelogram;
                case OpContracts.Enums.AutoShapeType.FlowchartDocument: return MsoEnums.MsoAutoShapeType.msoShapeFlowchartDocument;
                case OpContracts.Enums.AutoShapeType.FlowchartMultidocument: return MsoEnums.MsoAutoShapeType.msoShapeFlowchartMultidocument;
                case OpContracts.Enums.AutoShapeType.FlowchartPredefinedProcess: return MsoEnums.MsoAutoShapeType.msoShapeFlowchartPredefinedProcess;
                case OpContracts.Enums.AutoShapeType.FlowchartManualInput: return MsoEnums.MsoAutoShapeType.msoShapeFlowchartManualInput;
                case OpContracts.Enums.AutoShapeType.FlowchartManualOperation: return MsoEnums.MsoAutoShapeType.msoShapeFlowchartManualOperation;
                case OpContracts.Enums.AutoShapeType.FlowchartPreparation: return MsoEnums.MsoAutoShapeType.msoShapeFlowchartPreparation;
                case OpContracts.Enums.AutoShapeType.FlowchartStoredData: return MsoEnums.MsoAutoShapeType.msoShapeFlowchartStoredData;
                case OpContracts.Enums.AutoShapeType.FlowchartDisplay: return MsoEnums.MsoAutoShapeType.msoShapeFlowchartDisplay;
                case OpContracts.Enums.AutoShapeType.FlowchartInternalStorage: return MsoEnums.MsoAutoShapeType.msoShapeFlowchartInternalStorage;
                case OpContracts.Enums.AutoShapeType.FlowchartMerge: return MsoEnums.MsoAutoShapeType.msoShapeFlowchartMerge;
                case OpContracts.Enums.AutoShapeType.FlowchartOffpageConnector: return MsoEnums.MsoAutoShapeType.msoShapeFlowchartOffpageConnector;
                case OpContracts.Enums.AutoShapeType.FlowchartConnector: return MsoEnums.MsoAutoShapeType.msoShapeFlowchartConnector;
                case OpContracts.Enums.AutoShapeType.IsoscelesTriangle: return MsoEnums.MsoAutoShapeType.msoShapeIsoscelesTriangle;
                case OpContracts.Enums.AutoShapeType.RegularPentagon: return MsoEnums.MsoAutoShapeType.msoShapeRegularPentagon;
                case OpContracts.Enums.AutoShapeType.Chevron: return MsoEnums.MsoAutoShapeType.msoShapeChevron;
                // The Contracts name and the MSO constant are spelled differently here, so this
                // pair cannot be found by matching names.
                case OpContracts.Enums.AutoShapeType.FivePointStar: return MsoEnums.MsoAutoShapeType.msoShape5pointStar;
                case OpContracts.Enums.AutoShapeType.RoundedRectangularCallout: return MsoEnums.MsoAutoShapeType.msoShapeRoundedRectangularCallout;
                case OpContracts.Enums.AutoShapeType.LeftArrow: return MsoEnums.MsoAutoShapeType.msoShapeLeftArrow;
                case OpContracts.Enums.AutoShapeType.RightArrow: return MsoEnums.MsoAutoShapeType.msoShapeRightArrow;
                // Plus maps to the math-plus autoshape, while Cross below maps to msoShapeCross.
                // The two are different shapes and must not be merged.
                case OpContracts.Enums.AutoShapeType.Plus: return MsoEnums.MsoAutoShapeType.msoShapeMathPlus;
                case OpContracts.Enums.AutoShapeType.Can: return MsoEnums.MsoAutoShapeType.msoShapeCan;
                case OpContracts.Enums.AutoShapeType.Trapezoid: return MsoEnums.MsoAutoShapeType.msoShapeTrapezoid;
                case OpContracts.Enums.AutoShapeType.Cross: return MsoEnums.MsoAutoShapeType.msoShapeCross;
                case OpContracts.Enums.AutoShapeType.FlowchartMagneticDisk: return MsoEnums.MsoAutoShapeType.msoShapeFlowchartMagneticDisk;
                case OpContracts.Enums.AutoShapeType.FlowchartDirectAccessStorage: return MsoEnums.MsoAutoShapeType.msoShapeFlowchartDirectAccessStorage;
                case OpContracts.Enums.AutoShapeType.Cloud: return MsoEnums.MsoAutoShapeType.msoShapeCloud;
                case OpContracts.Enums.AutoShapeType.UpArrow: return MsoEnums.MsoAutoShapeType.msoShapeUpArrow;
                case OpContracts.Enums.AutoShapeType.DownArrow: return MsoEnums.MsoAutoShapeType.msoShapeDownArrow;
                case OpContracts.Enums.AutoShapeType.LeftRightArrow: return MsoEnums.MsoAutoShapeType.msoShapeLeftRightArrow;
                case OpContracts.Enums.AutoShapeType.NotchedRightArrow: return MsoEnums.MsoAutoShapeType.msoShapeNotchedRightArrow;
                case OpContracts.Enums.AutoShapeType.CloudCallout: return MsoEnums.MsoAutoShapeType.msoShapeCloudCallout;
                default: throw new ArgumentOutOfRangeException(nameof(shapeType), shapeType, $"No MSO mapping defined for AutoShapeType '{shapeType}'");
            }
        }

        /// <summary>
        /// Converts an <see cref="OpContracts.Enums.AlignCommand"/> to the corresponding
        /// <see cref="MsoEnums.MsoAlignCmd"/> constant passed to <c>Shapes.Align</c>.
        /// </summary>
        /// <param name="cmd">The Contracts-layer align command to convert.</param>
        /// <returns>The matching <see cref="MsoEnums.MsoAlignCmd"/> value.</returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <paramref name="cmd"/> has no mapping — a new Contracts enum value was added without updating this method.
        /// </exception>
        public static MsoEnums.MsoAlignCmd ToMsoAlignCmd(OpContracts.Enums.AlignCommand cmd)
        {
            // Only the six edge and centre alignments are mapped, so any other align command
            // throws.
            switch (cmd)
            {
                case OpContracts.Enums.AlignCommand.Left:    return MsoEnums.MsoAlignCmd.msoAlignLefts;
                case OpContracts.Enums.AlignCommand.Center:  return MsoEnums.MsoAlignCmd.msoAlignCenters;
                case OpContracts.Enums.AlignCommand.Right:   return MsoEnums.MsoAlignCmd.msoAlignRights;
                case OpContracts.Enums.AlignCommand.Top:     return MsoEnums.MsoAlignCmd.msoAlignTops;
                case OpContracts.Enums.AlignCommand.Bottom:  return MsoEnums.MsoAlignCmd.msoAlignBottoms;
                case OpContracts.Enums.AlignCommand.Middle:  return MsoEnums.MsoAlignCmd.msoAlignMiddles;
                default: throw new ArgumentOutOfRangeException(nameof(cmd), cmd,
                    $"No MSO mapping defined for AlignCommand '{cmd}'");
            }
        }

        /// <summary>
        /// Converts a <see cref="OpContracts.Enums.DistributeCommand"/> to the corresponding
        /// <see cref="MsoEnums.MsoDistributeCmd"/> constant passed to <c>Shapes.Distribute</c>.
        /// </summary>
        /// <param name="cmd">The Contracts-layer distribute command to convert.</param>
        /// <returns>The matching <see cref="MsoEnums.MsoDistributeCmd"/> value.</returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <paramref name="cmd"/> has no mapping — a new Contracts enum value was added without updating this method.
        /// </exception>
        public static MsoEnums.MsoDistributeCmd ToMsoDistributeCmd(OpContracts.Enums.DistributeCommand cmd)
        {
            // Only the two axes exist here. Any other value reaches the default branch and throws.
            switch (cmd)
            {
                case OpContracts.Enums.DistributeCommand.Horizontal: return MsoEnums.MsoDistributeCmd.msoDistributeHorizontally;
                case OpContracts.Enums.DistributeCommand.Vertical:   return MsoEnums.MsoDistributeCmd.msoDistributeVertically;
                default: throw new ArgumentOutOfRangeException(nameof(cmd), cmd,
                    $"No MSO mapping defined for DistributeCommand '{cmd}'");
            }
        }
    }
}
