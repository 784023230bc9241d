/*
 * Status of an It record read; Failed is zero, so a default value means failure.
 */
namespace Flowcharts.Core.Families.It
{
    public enum ItRecordStatus
    {
        Failed = 0,
        Absent,
        Found
    }
}
