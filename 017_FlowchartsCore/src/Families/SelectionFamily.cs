namespace Flowcharts.Core.Families;

/// <summary>
/// Classifies a PowerPoint selection by the one diagram family every named master belongs to.
///
/// A task that writes a drawing's record is the owner of one family. A selection whose names resolve
/// to a different family, or to none, must not write that owner's record: there is no merged record
/// that could say faithfully what both owners mean.
/// </summary>
public static class SelectionFamily
{
    /// <summary>
    /// The one family every name in the selection belongs to, or null when the selection spans two
    /// families or holds a name no family owns. An empty selection is null.
    /// </summary>
    public static DiagramFamily? Of(IEnumerable<string> names, DiagramFamilyRegistry registry)
    {
        // Returns on the first name with no family or a second family, without reading the rest of
        // the selection.
        DiagramFamily? found = null;
        foreach (var name in names)
        {
            // A shape the registry does not know and a descriptor with a null Id are both treated
            // as a name no family owns.
            var family = registry.ForShape(name)?.Id;
            if (family is null)
            {
                return null;
            }

            if (found is null)
            {
                found = family;
            }
            else if (found != family)
            {
                return null;
            }
        }

        return found;
    }
}
