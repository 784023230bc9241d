/*
 * Result codes for removing a blank connector label, plus the two word-fit modes for labels.
 */
namespace Flowcharts.Core.Models
{
    public enum BlankLabelRemoval
    {
        Removed = 0,
        KeptWithText = 1,
        LeftAlone = 2,
        Failed = 3,
    }

    public enum ConnectorLabelWordFitMode
    {
        WidenBox = 0,
        ShrinkText = 1,
    }
}
