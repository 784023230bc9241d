/*
 * Flowchart shape types with explicit values 1 to 6 and 10 to 23, leaving 0 and 7 to 9 unused;
 * default(FlowchartShapeType) is therefore 0, which names no member.
 */
namespace Flowcharts.Core.Models
{
    public enum FlowchartShapeType
    {
        Process = 1,
        Decision = 2,
        Terminator = 3,
        Document = 4,
        Data = 5,
        Card = 6,
        AlternateProcess = 10,
        PredefinedProcess = 11,
        ManualInput = 12,
        ManualOperation = 13,
        Connector = 14,
        OffpageConnector = 15,
        InternalStorage = 16,
        MagneticDisk = 17,
        PunchedTape = 18,
        StoredData = 19,
        Display = 20,
        Delay = 21,
        SummingJunction = 22,
        Preparation = 23
    }
}
