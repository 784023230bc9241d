namespace Torsavan.Product.Core.Ai.Models.Document;

/// <summary>
/// The keys of <see cref="Overrides.Provenance"/>: <c>node:{id}.{prop}</c>, <c>edge:{id}.{prop}</c>
/// and <c>layout.{prop}</c>. The element id runs up to the last dot.
/// </summary>
public static class ProvenanceKeys
{
    public static string Node(string nodeId, string property) => $"node:{nodeId}.{property}";

    public static string Edge(string edgeId, string property) => $"edge:{edgeId}.{property}";

    public static string Layout(string property) => $"layout.{property}";
}
