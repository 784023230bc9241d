using Flowcharts.Core.Models;
using OfficePlatform.Contracts.Enums;
using Torsavan.Product.Core.Ai.Llm;
using Torsavan.Product.Core.Ai.Mcp.Tools;
using Torsavan.Product.Core.Ai.Models.Document;
using Torsavan.Product.Core.Ai.Registries;
using Torsavan.Product.Core.Connectors;
using AiLayout = Torsavan.Product.Core.Ai.Models.Document.Layout;

namespace Flowcharts;

/// <summary>
/// What the flowchart add-in offers the model: the system prompt and tools of each behaviour, and
/// the node kinds and style values its documents may hold (the flowchart shapes, theme colours,
/// connector dashes and arrowheads the add-in draws).
/// </summary>
internal sealed class AiBehaviors : IAiBehaviorCatalog
{
    private static readonly IReadOnlyList<LlmToolSpec> EditTools =
        new[] { typeof(NodeTools), typeof(EdgeTools), typeof(GroupTools), typeof(StyleTools), typeof(HistoryTools) }
            .SelectMany(type => McpToolSpecFactory.FromToolType(type)).ToArray();

    // Node kinds compare ignoring case, as the drawing reads a node's kind (DocumentDrawing).
    public static readonly TorsavanKindRegistry Kinds = new(
        new HashSet<string>(Names<FlowchartShapeType>(), StringComparer.OrdinalIgnoreCase), Set("swimlane"), Set("layered"), Set("TB", "LR"),
        Set("rightOf", "leftOf", "above", "below", "sameRow", "sameColumn"));

    public static readonly TorsavanStyleRegistries Styles = new(
        new StyleDimRegistry(Set("dark1", "light1", "dark2", "light2", "accent1", "accent2", "accent3", "accent4",
            "accent5", "accent6"), "^#[0-9A-Fa-f]{6}$"),
        new StyleDimRegistry(Names<ConnectorDashStyle>()),
        new StyleDimRegistry(Names<ArrowStyle>()));

    public string SystemPrompt(AiBehavior behavior) => behavior switch
    {
        AiBehavior.Generate => "You draw a new flowchart on an empty PowerPoint slide. Add its steps with addNodes "
                               + "(kind: one of the flowchart shape names) and connect them with addEdges.",
        AiBehavior.Refine => "You change the flowchart on the PowerPoint slide as the user asks, with the edit tools.",
        _ => "You answer questions about the flowchart on the PowerPoint slide.",
    };

    public IReadOnlyList<LlmToolSpec> Tools(AiBehavior behavior) => behavior == AiBehavior.Clarify ? [] : EditTools;

    public string ApplyStrictRetry(string userPrompt) => userPrompt;

    /// <summary>The document of a slide that has no flowchart yet.</summary>
    public static TorsavanDocument EmptyDocument(string slideId) => new(
        new DocumentHeader("slide-" + slideId, 1, 1, "", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow),
        new Envelope(new Canvas(12192000, 6858000), new Theme("default", "Aptos Display", "Aptos")),
        new Logical([], [], []),
        new AiLayout("layered", new Dictionary<string, LayoutNodeGeometry>(), new Dictionary<string, LayoutEdgeGeometry>(), 1f),
        new Overrides(new Dictionary<string, NodeOverride>(), new Dictionary<string, EdgeOverride>(), null));

    private static HashSet<string> Set(params string[] values) => new(values, StringComparer.Ordinal);

    private static HashSet<string> Names<TEnum>() where TEnum : struct, Enum =>
        Set(Enum.GetNames<TEnum>().Select(name => char.ToLowerInvariant(name[0]) + name[1..]).ToArray());
}
