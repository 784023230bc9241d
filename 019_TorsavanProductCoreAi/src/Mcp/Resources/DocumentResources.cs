/*
 * Exposes four read-only JSON resources that describe the document for the turn currently in
 * progress. Each handler gets the TorsavanMcpServer from the service provider, calls
 * RequireTurn(), and reads one part of that turn's Snapshot: the envelope, the logical layer, the
 * overrides or the header. The logical, overrides and header resources serialize their part whole.
 * The envelope resource builds a smaller view by hand. All four use the shared
 * TorsavanAiJson.Options, so every resource comes out in the same JSON shape.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using Torsavan.Product.Core.Ai.Models.Document;
using Torsavan.Product.Core.Ai.Services;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;

namespace Torsavan.Product.Core.Ai.Mcp.Resources;

/// <summary>
/// The server looks for resource handlers on types that carry this attribute, so the static methods
/// below are only served while it stays in place.
/// </summary>
[McpServerResourceType]
public static class DocumentResources
{
    /// <summary>
    /// Each URI template has no parameters, so each resource has exactly one fixed address and
    /// needs no arguments.
    /// </summary>
    [McpServerResource(
        Name = "envelope",
        UriTemplate = "document://current/envelope",
        MimeType = "application/json")]
    [Description("Tier 0 — slide canvas dimensions, theme palette id, font handles. Palette hex values are deliberately omitted (the AI picks meaning; the engine picks color).")]
    public static string ReadEnvelope(IServiceProvider services)
    {
        // The snapshot is taken from whatever turn RequireTurn returns at the moment of the read,
        // so the result follows the active turn.
        var snap = services.GetRequiredService<TorsavanMcpServer>().RequireTurn().Snapshot;
        // The view lists its fields one by one, so only the canvas size, the palette id and the
        // two font handles are sent. Any other envelope data, such as palette colors, stays out
        // unless it is added here.
        var view = new JsonObject
        {
            ["canvas"] = new JsonObject
            {
                ["widthEmu"]  = snap.Envelope.Canvas.WidthEmu,
                ["heightEmu"] = snap.Envelope.Canvas.HeightEmu,
            },
            ["theme"] = new JsonObject
            {
                ["paletteId"]  = snap.Envelope.Theme.PaletteId,
                ["fontHeader"] = snap.Envelope.Theme.FontHeader,
                ["fontBody"]   = snap.Envelope.Theme.FontBody,
            },
        };
        return view.ToJsonString(TorsavanAiJson.Options);
    }

    [McpServerResource(
        Name = "logical",
        UriTemplate = "document://current/logical",
        MimeType = "application/json")]
    [Description("Tier 1 — the AI's writable brain of the document. Nodes, edges, groups, context (last-intent grounding). Read on every non-trivial turn to ground proposed changes.")]
    public static string ReadLogical(IServiceProvider services)
    {
        var snap = services.GetRequiredService<TorsavanMcpServer>().RequireTurn().Snapshot;
        // Logical is serialized whole, so any property added to that model shows up in this
        // resource without changes here.
        return JsonSerializer.Serialize(snap.Logical, TorsavanAiJson.Options);
    }

    [McpServerResource(
        Name = "overrides",
        UriTemplate = "document://current/overrides",
        MimeType = "application/json")]
    [Description("Tier 3 — per-id style overrides + global layout intent. Required reading at turn entry so the model can avoid silently overwriting user-set fields when the prompt is unrelated.")]
    public static string ReadOverrides(IServiceProvider services)
    {
        var snap = services.GetRequiredService<TorsavanMcpServer>().RequireTurn().Snapshot;
        return JsonSerializer.Serialize(snap.Overrides, TorsavanAiJson.Options);
    }

    [McpServerResource(
        Name = "header",
        UriTemplate = "document://current/header",
        MimeType = "application/json")]
    [Description("Document identity: the diagram this turn read, with its logicalHash. Edits made on the slide while the turn runs are merged with the turn's changes at commit time.")]
    public static string ReadHeader(IServiceProvider services)
    {
        var snap = services.GetRequiredService<TorsavanMcpServer>().RequireTurn().Snapshot;
        // The header carries the logicalHash that names which version of the diagram this turn
        // read.
        return JsonSerializer.Serialize(snap.Header, TorsavanAiJson.Options);
    }
}
