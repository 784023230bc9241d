/*
 * Copies a list element by element into a new array and wraps that array read-only, so later
 * changes to the source never show through.
 */
using System.Collections.ObjectModel;

namespace Torsavan.Layout.Solver;

/// <summary>Read-only copies of lists, detached from their source.</summary>
internal static class Snapshot
{
    public static ReadOnlyCollection<T> Of<T>(IReadOnlyList<T> source)
    {
        // The count is read once; an empty source gives an empty collection.
        var copy = new T[source.Count];
        for (int i = 0; i < copy.Length; i++)
        {
            copy[i] = source[i];
        }

        return Array.AsReadOnly(copy);
    }
}
