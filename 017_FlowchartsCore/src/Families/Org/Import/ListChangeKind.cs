/*
 * Classifies a people-list entry change as joined, moved or changed.
 */
namespace Flowcharts.Core.Families.Org.Import
{
    public enum ListChangeKind
    {
        Joined,
        Moved,
        Changed,
    }
}
