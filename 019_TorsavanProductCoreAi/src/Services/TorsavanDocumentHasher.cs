/*
 * Produces a stable SHA-256 fingerprint of a document's logical content. The model is serialized
 * to a JSON tree with the shared web options, and every object's properties are re-emitted in
 * ordinal key order. The compact result is hashed as UTF-8 and returned as uppercase hex of 64
 * characters.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Torsavan.Product.Core.Ai.Models.Document;

namespace Torsavan.Product.Core.Ai.Services;

/// <summary>
/// Deterministic hash of document logical content for provenance.
/// </summary>
public static class TorsavanDocumentHasher
{
    public static string ComputeLogicalHash(TorsavanDocument document)
    {
        if (document is null) throw new ArgumentNullException(nameof(document));
        return ComputeLogicalHash(document.Logical);
    }

    public static string ComputeLogicalHash(Logical logical)
    {
        if (logical is null) throw new ArgumentNullException(nameof(logical));

        var json = JsonSerializer.SerializeToNode(logical, TorsavanAiJson.Options);
        var canonical = Canonicalize(json)?.ToJsonString() ?? "null";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Primitives are deep-cloned because a JsonNode that already has a parent cannot be added to
    /// the new tree.
    /// </summary>
    private static JsonNode? Canonicalize(JsonNode? node)
    {
        return node switch
        {
            JsonObject obj => SortObjectKeys(obj),
            JsonArray arr => CanonicalizeArray(arr),
            _ => node?.DeepClone()
        };
    }

    private static JsonObject SortObjectKeys(JsonObject obj)
    {
        var sorted = new JsonObject();
        foreach (var kv in obj.OrderBy(p => p.Key, StringComparer.Ordinal))
            sorted[kv.Key] = Canonicalize(kv.Value);
        return sorted;
    }

    private static JsonArray CanonicalizeArray(JsonArray arr)
    {
        var result = new JsonArray();
        // Array order is kept, so reordering nodes or edges changes the hash, while property order
        // does not.
        foreach (var item in arr)
            result.Add(Canonicalize(item));
        return result;
    }
}
