/*
 * Keeps a fixed catalogue that pairs each overlay bridge message name with the payload type for
 * its request and for its response, and looks entries up by name. The catalogue is one static
 * read-only list built once when the class is first used, so Find always sees the full list no
 * matter where the field sits in the file. Find walks that list in order and returns the first
 * entry whose name matches exactly. In the shown entries, every message has a request type and a
 * response type. EmptyPayload marks a direction that carries nothing, and JsonElement marks one
 * whose raw JSON is passed on without a dedicated model type. Adding a message means adding one
 * entry to the list; Find needs no change.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Flowcharts.Core.Bridge;

/// <summary>
/// Authoritative set of overlay bridge message names, with the request payload type and the
/// response payload type of each (<see cref="EmptyPayload"/> when a direction carries nothing).
/// </summary>
public static class BridgeContracts
{
    /// <summary>One bridge message name and its directional payload types.</summary>
    public sealed record Entry(string Name, Type? Request, Type? Response);

    /// <summary>Looks up a catalogue entry by message name; null when the name is not catalogued.</summary>
    public static Entry? Find(string name)
    {
        // Finding an entry means scanning the whole list one entry at a time, so a lookup costs
        // time in proportion to the number of entries. With a catalogue of this size that is
        // cheap, but callers on a hot path may want to cache the result. Indexing by position
        // keeps the entries in declaration order, so an earlier entry is always checked before a
        // later one.
        for (var i = 0; i < All.Count; i++)
        {
            // The string equality operator compares characters one by one and is case-sensitive,
            // so "SyncMoveShapes" does not match "syncMoveShapes". Prefixes such as "analytics:"
            // are part of the name and must be supplied in full. A null argument compares unequal
            // to every catalogued name rather than throwing, so Find(null) falls through and
            // returns null.
            if (All[i].Name == name)
            {
                // The first match wins, so if two entries ever shared a name, the later one could
                // never be found. For example, Find("syncMoveShapes") stops at the third entry and
                // returns SyncMoveShapesRequest as Request and SyncMoveShapesResult as Response.
                // Those two records carry the list of shape moves and the success flag with its
                // moved count.
                return All[i];
            }
        }

        // A null result means the name is not in the catalogue, so callers must handle it rather
        // than assume every incoming message is known. An unknown name never yields a default
        // entry.
        return null;
    }

    /// <summary>All catalogue entries, in declaration order.</summary>
    public static readonly IReadOnlyList<Entry> All =
    [
        new("syncCreateShape",              typeof(Flowcharts.Core.Models.ShapeCreateRequest),          typeof(Flowcharts.Core.Models.ShapeCreateResult)),
        new("syncCreateSubgraph",           typeof(Flowcharts.Core.Models.SubgraphCreateRequest),       typeof(Flowcharts.Core.Models.SubgraphCreateResult)),
        new("syncMoveShapes",               typeof(SyncMoveShapesRequest),                              typeof(SyncMoveShapesResult)),
        new("syncDeleteShape",              typeof(JsonElement),                                        typeof(JsonElement)),
        new("syncDeleteConnector",          typeof(JsonElement),                                        typeof(JsonElement)),
        new("syncUpdateStyle",              typeof(Flowcharts.Core.Models.FlowchartShapeStyleUpdate),   typeof(JsonElement)),
        new("syncCreateConnector",          typeof(Flowcharts.Core.Models.ConnectorCreateRequest),      typeof(JsonElement)),
        new("syncReanchorConnector",        typeof(JsonElement),                                        typeof(System.Text.Json.JsonElement)),
        new("syncCreateLabel",              typeof(Flowcharts.Core.Models.ConnectorLabelCreateRequest), typeof(JsonElement)),
        new("syncDeleteLabel",              typeof(JsonElement),                                        typeof(JsonElement)),
        new("syncUpdateShapeLabel",         typeof(JsonElement),                                        typeof(JsonElement)),

        new("aiGenerateClarifyingQuestions",typeof(JsonElement),                                        typeof(JsonElement)),
        new("aiSubmitClarifyingAnswers",    typeof(JsonElement),                                        typeof(JsonElement)),
        new("aiGenerateMermaidStream",      typeof(JsonElement),                                        typeof(AiTurnStopChunk)),
        new("aiRefineMermaidStream",        typeof(JsonElement),                                        typeof(AiTurnStopChunk)),
        new("aiCheckExistingDiagram",       typeof(EmptyPayload),                                       typeof(JsonElement)),
        new("getActiveSlideId",             typeof(EmptyPayload),                                       typeof(JsonElement)),
        new("aiInsertBlankSlide",           typeof(EmptyPayload),                                       typeof(JsonElement)),
        new("showSignedOutNotice",          typeof(EmptyPayload),                                       typeof(JsonElement)),
        new("startLauncher",                typeof(EmptyPayload),                                       typeof(JsonElement)),

        new("aiPopupShouldAbort",           typeof(EmptyPayload),                                       typeof(EmptyPayload)),
        new("aiRunStarted",                 typeof(JsonElement),                                        typeof(JsonElement)),
        new("aiRunEnded",                   typeof(EmptyPayload),                                       typeof(JsonElement)),
        new("aiRunSlideMoved",              typeof(JsonElement),                                        typeof(EmptyPayload)),
        new("aiRunSlideDeleted",            typeof(JsonElement),                                        typeof(EmptyPayload)),

        new("getDiagramSettings",           typeof(EmptyPayload),                                       typeof(Flowcharts.Core.Models.FlowchartDiagramSettings)),
        new("setDiagramSettings",           typeof(Flowcharts.Core.Models.FlowchartDiagramSettings),    typeof(JsonElement)),

        new("slideChanged",                 typeof(JsonElement),                                        typeof(EmptyPayload)),
        new("entitlementChanged",           typeof(JsonElement),                                        typeof(EmptyPayload)),
        new("setOverlayMode",               typeof(OverlayModePayload),                                 typeof(EmptyPayload)),
        new("observabilityUser",            typeof(JsonElement),                                        typeof(EmptyPayload)),
        new("getObservabilityUser",         typeof(EmptyPayload),                                       typeof(JsonElement)),

        new("aiExtractFromImage",           typeof(AiExtractFromImageRequest),                          typeof(AiExtractFromImageResult)),
        new("aiCheckImageToFlowchartEntitlement", typeof(EmptyPayload),                                 typeof(AiImageToFlowchartEntitlementResult)),
        new("aiCheckAllowance",             typeof(EmptyPayload),                                       typeof(AiAllowanceCheckResult)),
        new("hideOverlay",                  typeof(EmptyPayload),                                       typeof(EmptyPayload)),
        new("showCanvasFlyout",             typeof(System.Text.Json.JsonElement),                       typeof(EmptyPayload)),
        new("hideCanvasFlyout",             typeof(EmptyPayload),                                       typeof(EmptyPayload)),
        new("hoverIntentChanged",           typeof(System.Text.Json.JsonElement),                       typeof(EmptyPayload)),

        new("overlayInputFocus",            typeof(JsonElement),                                        typeof(EmptyPayload)),
        new("overlayEyedropperActive",      typeof(JsonElement),                                        typeof(EmptyPayload)),
        new("showColorPicker",              typeof(JsonElement),                                        typeof(EmptyPayload)),
        new("overlayCReady",                typeof(EmptyPayload),                                       typeof(EmptyPayload)),
        new("overlayResize",                typeof(JsonElement),                                        typeof(EmptyPayload)),
        new("colorSelected",                typeof(JsonElement),                                        typeof(JsonElement)),

        new("loadAiChatHistory",            typeof(JsonElement),                                        typeof(JsonElement)),
        new("persistAiChatHistory",         typeof(JsonElement),                                        typeof(JsonElement)),
        new("clearAiChatHistory",           typeof(JsonElement),                                        typeof(JsonElement)),

        new("surveyEvent",                  typeof(JsonElement),                                        typeof(EmptyPayload)),
        new("surveyRender",                 typeof(JsonElement),                                        typeof(EmptyPayload)),
        new("surveyShowRequest",            typeof(JsonElement),                                        typeof(EmptyPayload)),
        new("surveyShown",                  typeof(JsonElement),                                        typeof(EmptyPayload)),
        new("surveyShowSuppressed",         typeof(JsonElement),                                        typeof(EmptyPayload)),
        new("surveyCardState",              typeof(JsonElement),                                        typeof(EmptyPayload)),
        new("surveyHostClosed",             typeof(JsonElement),                                        typeof(EmptyPayload)),
        new("onDemandFeedbackShow",         typeof(JsonElement),                                        typeof(EmptyPayload)),
        new("surveyDismissed",              typeof(JsonElement),                                        typeof(EmptyPayload)),
        new("surveyResize",                 typeof(JsonElement),                                        typeof(EmptyPayload)),
        new("forceSurveyShow",              typeof(JsonElement),                                        typeof(EmptyPayload)),
        new("resetSurveyState",             typeof(JsonElement),                                        typeof(EmptyPayload)),
        new("surveyBootState",              typeof(JsonElement),                                        typeof(EmptyPayload)),

        new("analytics:track",              typeof(JsonElement),                                        typeof(EmptyPayload)),
        new("surveyCountEvent",             typeof(JsonElement),                                        typeof(EmptyPayload)),
        new("analytics:identify",           typeof(JsonElement),                                        typeof(EmptyPayload)),
        new("analytics:setUserProperties",  typeof(JsonElement),                                        typeof(EmptyPayload)),
        new("analytics:reset",              typeof(JsonElement),                                        typeof(EmptyPayload)),
        new("getAmplitudeIdentity",         typeof(EmptyPayload),                                       typeof(JsonElement)),
        new("analyticsReady",               typeof(EmptyPayload),                                       typeof(EmptyPayload)),

        new("onboardingMoveWindow",         typeof(JsonElement),                                        typeof(JsonElement)),
        new("overlayAction",                typeof(JsonElement),                                        typeof(JsonElement)),
    ];
}
