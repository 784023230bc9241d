using Flowcharts.Core.Models;

namespace Flowcharts.Core.Utils;

/// <summary>
/// Pure tags→alt tiering for <see cref="FlowchartDiagramSettings"/> reads.
/// </summary>
/// <remarks>
/// Read order: tags first, legacy alt second, defaults last. Malformed or unrecognized payloads
/// never throw; they resolve down a tier.
/// </remarks>
public static class FlowchartDiagramSettingsMigration
{
    /// <summary>Which source answered a read.</summary>
    public enum ReadOutcome
    {
        FromTags,
        FromLegacy,
        Defaults
    }

    /// <summary>Settled settings plus the tier that produced them.</summary>
    public sealed record ReadResult(FlowchartDiagramSettings Settings, ReadOutcome Outcome);

    /// <summary>
    /// Resolve settings from already-serialized strings. Pure and total.
    /// </summary>
    public static ReadResult Decide(string? tagsJson, string? legacyAltText)
    {
        // A tags payload that parses wins even if the legacy text also holds settings.
        FlowchartDiagramSettings? fromTags = FlowchartDiagramSettingsSerializer.TryDeserialize(tagsJson);
        if (fromTags is not null)
        {
            return new ReadResult(fromTags, ReadOutcome.FromTags);
        }

        // The same parser reads both tiers, so legacy alt must hold the same JSON shape as tags.
        FlowchartDiagramSettings? fromLegacy = FlowchartDiagramSettingsSerializer.TryDeserialize(legacyAltText);
        if (fromLegacy is not null)
        {
            return new ReadResult(fromLegacy, ReadOutcome.FromLegacy);
        }

        // A fresh Defaults() instance is built on every fallback read.
        return new ReadResult(FlowchartDiagramSettings.Defaults(), ReadOutcome.Defaults);
    }
}
