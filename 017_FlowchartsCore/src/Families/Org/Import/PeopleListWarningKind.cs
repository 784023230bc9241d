/*
 * Warning categories for people-list import, numbered explicitly from NoHeader at 0 to
 * AmbiguousManager at 7.
 */
namespace Flowcharts.Core.Families.Org.Import
{
    public enum PeopleListWarningKind
    {
        NoHeader = 0,
        NoName = 1,
        MissingManager = 2,
        DuplicateName = 3,
        SelfManager = 4,
        TwoManagers = 5,
        DuplicateRow = 6,
        AmbiguousManager = 7,
    }
}
