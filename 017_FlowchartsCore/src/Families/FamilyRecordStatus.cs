/*
 * Status of a family record read; Failed is zero, so a default value reads as failure.
 */
namespace Flowcharts.Core.Families
{
    public enum FamilyRecordStatus
    {
        Failed = 0,
        Absent,
        Found,
        Unreadable,
        NeedsNewerReader
    }
}
