using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Torsavan.Product.Core.Ai.Llm;

/// <summary>
/// Derives an <see cref="LlmToolSpec"/> from an MCP <see cref="McpServerToolAttribute"/>
/// method — the ONE place the input schema is generated.
/// </summary>
/// <remarks>
/// <para>
/// Design proposal §12.3: "The [SDK] method yields the spec automatically via
/// <c>Create().ProtocolTool</c>: name, description and a draft 2020-12
/// <c>input_schema</c> are DERIVED from the method's parameters." So the tool
/// catalogue and the server describe the same method from the same attribute model.
/// </para>
/// </remarks>
public static class McpToolSpecFactory
{
    /// <summary>
    /// Builds the spec for a single <c>[McpServerTool]</c> method: name, title,
    /// descriptions and annotations come from <c>McpServerTool.Create(...).ProtocolTool</c>
    /// (the SDK's attribute snapshot); <c>input_schema</c> is the SDK's own generated
    /// schema unless <paramref name="enrich"/> post-processes it.
    /// </summary>
    /// <param name="method">The <c>[McpServerTool]</c> method to spec.</param>
    /// <param name="enrich">
    /// Optional hook to layer parameter descriptions / enum values onto the generated
    /// schema, mutating the top-level JSON object in place — WITHOUT it,
    /// the spec's schema is exactly the pure attribute-derived shape.
    /// </param>
    public static LlmToolSpec FromMethod(MethodInfo method, Action<JsonObject>? enrich = null)
    {
        // A null method fails here rather than inside the SDK's reflection-based tool creation.
        ArgumentNullException.ThrowIfNull(method);

        // Name, description and schema all come from the SDK's own tool snapshot, so the
        // advertised spec matches what the server exposes for the same method.
        var proto = McpServerTool.Create(method).ProtocolTool;

        JsonElement schema = proto.InputSchema;
        // Without a hook the generated schema element is forwarded untouched; the round trip below
        // only happens when something may change it.
        if (enrich is not null)
        {
            // Enrichment needs a mutable node; a schema whose root is not an object cannot be
            // patched and fails loudly instead of being skipped.
            JsonObject obj =
                JsonObject.Create(schema)
                ?? throw new InvalidOperationException(
                    $"Generated input_schema for '{proto.Name}' was not a JSON object.");
            enrich(obj);
            // Serialising back yields a detached element, so the spec does not depend on the
            // mutable node after this call.
            schema = JsonSerializer.SerializeToElement(obj);
        }

        // A missing description becomes an empty string so the spec never carries a null
        // description.
        return new LlmToolSpec(
            proto.Name,
            proto.Description ?? string.Empty,
            schema,
            AnnotationsOf(proto));
    }

    /// <summary>
    /// Derives the specs of a tool class by enumerating its public static
    /// <c>[McpServerTool]</c> methods, exactly as the server's own discovery does.
    /// </summary>
    /// <param name="toolType">The <c>[McpServerToolType]</c> class to enumerate.</param>
    /// <param name="enrichByToolName">
    /// Optional per-tool <see cref="FromMethod(MethodInfo, Action{JsonObject}?)"/> enrich
    /// hooks keyed by final tool name.
    /// </param>
    public static IEnumerable<LlmToolSpec> FromToolType(
        Type toolType,
        IReadOnlyDictionary<string, Action<JsonObject>>? enrichByToolName = null)
    {
        ArgumentNullException.ThrowIfNull(toolType);

        // Only public static methods are scanned; instance tool methods are never picked up here.
        foreach (MethodInfo method in toolType.GetMethods(BindingFlags.Public | BindingFlags.Static))
        {
            if (method.GetCustomAttribute<McpServerToolAttribute>() is null)
            {
                continue;
            }

            // The lookup key is the tool name the SDK advertises for the method,
            // so enrich keys must match that final name.
            string toolName = McpServerTool.Create(method).ProtocolTool.Name;

            Action<JsonObject>? enrich = null;
            // A missing dictionary or absent key leaves enrich null and the pure generated schema
            // is used.
            enrichByToolName?.TryGetValue(toolName, out enrich);

            yield return FromMethod(method, enrich);
        }
    }

    // Title resides as a neutral field on LlmToolAnnotations.
    private static LlmToolAnnotations? AnnotationsOf(Tool proto)
    {
        ToolAnnotations? a = proto.Annotations;

        // Fall back to the top-level title when the annotations carry none.
        string? title = a?.Title ?? proto.Title;

        // Annotations are omitted only when there is neither an annotations block nor any title to
        // carry.
        if (a is null && title is null)
        {
            return null;
        }

        return new LlmToolAnnotations(
            title,
            a?.ReadOnlyHint,
            a?.DestructiveHint,
            a?.IdempotentHint,
            a?.OpenWorldHint);
    }
}
