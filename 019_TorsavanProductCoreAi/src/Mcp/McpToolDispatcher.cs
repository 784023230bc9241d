using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Torsavan.Product.Core.Ai.Mcp.Tools;
using Torsavan.Product.Core.Ai.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Torsavan.Product.Core.Ai.Mcp;

/// <summary>
/// Pure logic for the MCP tool surface: the list of advertised
/// tool names and the dispatcher that routes by tool name to the
/// matching <c>*Tools</c> method.
///
/// The tool-surface metadata is kept as plain data here so that
/// the dispatcher can be driven directly.
///
/// Concurrency contract: every public method on this class is
/// stateless. The caller supplies the <c>IServiceProvider</c>
/// that carries the document store, override writer, registries,
/// etc. — so the dispatcher can fan out across many clients
/// without any shared statics being touched.
/// </summary>
public static class McpToolDispatcher
{
    /// <summary>
    /// Every tool name this server exposes, in the order the
    /// tools/list response should advertise them
    /// (batch CRUD → style/layout → history).
    /// </summary>
    public static IReadOnlyList<string> ToolNames { get; } =
    [
        // Batch CRUD per entity kind.
        "addNodes", "updateNodes", "removeNodes",
        "addEdges", "updateEdges", "removeEdges",
        "addGroups", "updateGroups", "removeGroups",
        // Style + layout overrides.
        "setStyle", "setLayout", "setIntent",
        // History.
        "undo", "redo",
    ];

    /// <summary>
    /// Tool names that are meant to be called by the intent pane
    /// rather than by LLM clients.
    /// </summary>
    public static IReadOnlyList<string> PaneOnlyToolNames { get; } =
    [
        "setIntent",
    ];

    /// <summary>
    /// Per-field <c>clearable: true</c> markers, keyed by tool
    /// name then dotted carrier path. An explicit JSON
    /// <c>null</c> on one of these fields means "clear the
    /// override"; on any other field it is refused.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> ClearableFields { get; } =
        new Dictionary<string, IReadOnlyList<string>>(System.StringComparer.Ordinal)
        {
            ["updateNodes"] = ["nodes[].label"],
            ["updateEdges"] = ["edges[].label"],
            ["updateGroups"] = ["groups[].label"],
        };

    /// <summary>
    /// Dispatch a tool name to its concrete entry point and
    /// return the LLM-friendly JSON result. The arguments
    /// dictionary uses camelCase keys.
    ///
    /// Returns <c>(resultJson, isError)</c>:
    /// - Success: <c>isError=false</c>, body is the serialised
    ///   return value from the underlying tool method.
    /// - Unknown tool name: <see cref="UnknownToolException"/>
    ///   is thrown to the caller.
    /// - Cancellation: the <see cref="OperationCanceledException"/>
    ///   is thrown to the caller.
    /// - Any other exception: <c>isError=true</c>, body is an
    ///   error envelope carrying the exception type name as
    ///   <c>code</c> and its message.
    /// </summary>
    public static async Task<(string Json, bool IsError)> DispatchAsync(
        IServiceProvider services,
        string toolName,
        IReadOnlyDictionary<string, JsonElement> arguments,
        CancellationToken cancellationToken = default)
    {
        // A null provider is refused here, before the try block, so it surfaces as an
        // ArgumentNullException instead of being folded into an error envelope.
        if (services is null) throw new System.ArgumentNullException(nameof(services));
        if (string.IsNullOrEmpty(toolName)) throw new System.ArgumentException("toolName required", nameof(toolName));
        // A null arguments map is treated as empty, so tools that need no arguments (undo, redo)
        // still run and required-argument tools fail with a "missing required argument" message.
        arguments ??= new Dictionary<string, JsonElement>();

        // Only exceptions raised inside this block are converted; the guard checks above always
        // propagate to the caller.
        try
        {
            // ConfigureAwait(false) means the continuation may resume off the caller's thread;
            // nothing after this await touches thread-affine state.
            string json = await InvokeAsync(services, toolName, arguments, cancellationToken).ConfigureAwait(false);
            return (json, IsError: false);
        }
        catch (UnknownToolException)
        {
            // Let the JSON-RPC adapter handle this with a precise
            // -32601 envelope, rather than wrapping it as a tool
            // error here.
            throw;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than reported as a tool error, so the caller can
            // tell an aborted request from a failed one.
            throw;
        }
        catch (Exception ex)
        {
            // Covers failures the tool methods cannot see — missing
            // arguments, wrong argument shapes, etc. — and reports
            // them as a tool-level error.
            string envelope = JsonSerializer.Serialize(
                new
                {
                    error = new
                    {
                        code = ex.GetType().Name,
                        message = ex.Message,
                    },
                },
                (JsonSerializerOptions?)null);
            // The envelope uses default serializer options, so its property names stay exactly
            // "error", "code" and "message" whatever TorsavanAiJson.Options would rename.
            return (envelope, IsError: true);
        }
    }

    private static async Task<string> InvokeAsync(
        IServiceProvider services,
        string toolName,
        IReadOnlyDictionary<string, JsonElement> arguments,
        CancellationToken cancellationToken)
    {
        // Each case name must match an entry in ToolNames; a name listed there without a case here
        // falls through to UnknownToolException.
        switch (toolName)
        {
            case "addNodes":
                {
                    // Add tools return a serialised result from the tool method, while update and
                    // remove tools return a fixed ok body.
                    var nodes = DeserializeList<AddNodeInput>(arguments, "nodes");
                    var result = NodeTools.AddNodes(services, nodes);
                    return Serialize(result);
                }

            case "updateNodes":
                {
                    var nodes = DeserializeList<UpdateNodeInput>(arguments, "nodes");
                    NodeTools.UpdateNodes(services, nodes);
                    return SerializeOk();
                }

            case "removeNodes":
                {
                    // All three remove tools share RemoveEntityInput and differ only in the
                    // argument key.
                    var nodes = DeserializeList<RemoveEntityInput>(arguments, "nodes");
                    NodeTools.RemoveNodes(services, nodes);
                    return SerializeOk();
                }

            case "addEdges":
                {
                    var edges = DeserializeList<AddEdgeInput>(arguments, "edges");
                    var result = EdgeTools.AddEdges(services, edges);
                    return Serialize(result);
                }

            case "updateEdges":
                {
                    var edges = DeserializeList<UpdateEdgeInput>(arguments, "edges");
                    EdgeTools.UpdateEdges(services, edges);
                    return SerializeOk();
                }

            case "removeEdges":
                {
                    var edges = DeserializeList<RemoveEntityInput>(arguments, "edges");
                    EdgeTools.RemoveEdges(services, edges);
                    return SerializeOk();
                }

            case "addGroups":
                {
                    var groups = DeserializeList<AddGroupInput>(arguments, "groups");
                    var result = GroupTools.AddGroups(services, groups);
                    return Serialize(result);
                }

            case "updateGroups":
                {
                    var groups = DeserializeList<UpdateGroupInput>(arguments, "groups");
                    GroupTools.UpdateGroups(services, groups);
                    return SerializeOk();
                }

            case "removeGroups":
                {
                    var groups = DeserializeList<RemoveEntityInput>(arguments, "groups");
                    GroupTools.RemoveGroups(services, groups);
                    return SerializeOk();
                }

            case "setStyle":
                {
                    // The target is deserialised before changes, so when both are missing the
                    // error names "target".
                    var target = DeserializeOne<StyleTargetInput>(arguments, "target");
                    var changes = DeserializeList<StyleChangeInput>(arguments, "changes");
                    var reason = DeserializeOptionalString(arguments, "reason");
                    StyleTools.SetStyle(services, target, changes, reason);
                    return SerializeOk();
                }

            case "setLayout":
                {
                    var direction = DeserializeOptionalString(arguments, "direction");
                    var spacing = DeserializeOptionalString(arguments, "spacing");
                    // An absent, null or non-boolean repositionPinned all become false; a string
                    // such as "true" is not accepted as true.
                    var rpp = DeserializeOptionalBool(arguments, "repositionPinned") ?? false;
                    // An explicit JSON null and an absent constraints key both pass null to
                    // SetLayout, so the tool cannot tell them apart.
                    var constraints = DeserializeOptionalList<SetLayoutConstraintInput>(arguments, "constraints");
                    var reason = DeserializeOptionalString(arguments, "reason");
                    StyleTools.SetLayout(services, direction, spacing, rpp, constraints, reason);
                    return SerializeOk();
                }

            case "setIntent":
                {
                    // setIntent is the only tool whose text is strictly typed: a number or null
                    // here raises an ArgumentException rather than being coerced.
                    var text = DeserializeRequiredString(arguments, "text");
                    StyleTools.SetIntent(services, text);
                    return SerializeOk();
                }

            case "undo":
                {
                    // Only the history tools are awaited and receive the cancellation token; the
                    // other tools run synchronously on the current thread.
                    var result = await HistoryTools.Undo(services, cancellationToken).ConfigureAwait(false);
                    return Serialize(result);
                }

            case "redo":
                {
                    var result = await HistoryTools.Redo(services, cancellationToken).ConfigureAwait(false);
                    return Serialize(result);
                }

            default:
                // Any name not matched above, including one with different casing, ends here
                // because the switch compares ordinally.
                throw new UnknownToolException(toolName);
        }
    }

    // ---- argument deserialisation ---------------------------------

    private static T DeserializeOne<T>(IReadOnlyDictionary<string, JsonElement> arguments, string key)
    {
        // An absent key is an error, but an explicit JSON null passes this check and is caught by
        // the null test below.
        if (!arguments.TryGetValue(key, out var element))
            throw new ArgumentException($"missing required argument '{key}'");

        // Deserialisation errors from System.Text.Json propagate as JsonException and become an
        // error envelope with that type name as code.
        var raw = element.Deserialize<T>(TorsavanAiJson.Options);
        // Rejects an explicit JSON null, so tool methods never receive a null target.
        if (raw is null) throw new ArgumentException($"argument '{key}' deserialised to null");
        return raw;
    }

    private static IReadOnlyList<T> DeserializeList<T>(IReadOnlyDictionary<string, JsonElement> arguments, string key)
    {
        if (!arguments.TryGetValue(key, out var element))
            throw new ArgumentException($"missing required argument '{key}'");
        // A JSON null or a single object is refused here, so the element passed on is always an
        // array.
        if (element.ValueKind != JsonValueKind.Array)
            throw new ArgumentException($"argument '{key}' must be a JSON array");

        // The fallback keeps the return non-null; an empty array yields an empty list, which the
        // tool method receives as a batch of zero items.
        return element.Deserialize<List<T>>(TorsavanAiJson.Options) ?? new List<T>();
    }

    private static IReadOnlyList<T>? DeserializeOptionalList<T>(
        IReadOnlyDictionary<string, JsonElement> arguments,
        string key)
    {
        if (!arguments.TryGetValue(key, out var element)) return null;
        // Without this check a JSON null would reach Deserialize; returning null makes null and
        // absent equivalent.
        if (element.ValueKind == JsonValueKind.Null) return null;
        return element.Deserialize<List<T>>(TorsavanAiJson.Options);
    }

    private static string? DeserializeOptionalString(
        IReadOnlyDictionary<string, JsonElement> arguments,
        string key)
    {
        if (!arguments.TryGetValue(key, out var element)) return null;
        if (element.ValueKind == JsonValueKind.Null) return null;
        // GetString throws InvalidOperationException for numbers, booleans, arrays or objects,
        // which the dispatcher reports as an error envelope.
        return element.GetString();
    }

    private static bool? DeserializeOptionalBool(
        IReadOnlyDictionary<string, JsonElement> arguments,
        string key)
    {
        if (!arguments.TryGetValue(key, out var element)) return null;
        // Only the JSON literals true and false are recognised; every other kind, including null,
        // reads as absent.
        return element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }

    private static string DeserializeRequiredString(
        IReadOnlyDictionary<string, JsonElement> arguments,
        string key)
    {
        if (!arguments.TryGetValue(key, out var element))
            throw new ArgumentException($"missing required argument '{key}'");
        // Checked before GetString so a wrong kind gives a descriptive ArgumentException instead
        // of InvalidOperationException.
        if (element.ValueKind != JsonValueKind.String)
            throw new ArgumentException($"argument '{key}' must be a JSON string");
        // GetString on a String-kind element is not expected to return null; this fallback only
        // keeps the return type non-nullable.
        return element.GetString() ?? throw new ArgumentException($"argument '{key}' is null");
    }

    // ---- serialisation --------------------------------------------

    private static string Serialize<T>(T value)
        => JsonSerializer.Serialize(value, TorsavanAiJson.Options);

    /// <summary>
    /// A fixed literal body, so the ok result never depends on serializer options.
    /// </summary>
    private static string SerializeOk() => "{\"ok\":true}";
}

/// <summary>
/// Signal that the JSON-RPC adapter should answer
/// <c>-32601 Method not found</c> rather than the
/// tool-level error envelope. Carries the offending name
/// verbatim for the error message.
/// </summary>
public sealed class UnknownToolException : Exception
{
    /// <summary>
    /// Held apart from the message so the JSON-RPC adapter can report the name without parsing
    /// text.
    /// </summary>
    public string ToolName { get; }

    public UnknownToolException(string toolName)
        : base($"unknown MCP tool: '{toolName}'")
    {
        ToolName = toolName;
    }
}
