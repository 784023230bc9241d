/*
 * Reasons an org tree can be refused, with None meaning there is no refusal.
 */
namespace Flowcharts.Core.Families.Org.Model
{
    public enum OrgTreeRefusal
    {
        None,
        UnknownPerson,
        Loop,
        TopPersonHasNoPeers,
        DuplicateId,
    }
}
