/*
 * Status of a shape tag read; Failed is zero, so a default value is a failure and stays distinct
 * from Absent.
 */
namespace Flowcharts.Core.Families
{
    public enum ShapeTagReadStatus
    {
        Failed = 0,
        Absent,
        Found
    }
}
