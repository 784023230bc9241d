namespace BriviNia.Core.Models;

/// <summary>
/// Wire shape for a launch request carried over the named pipe.
/// </summary>
[PipePayload]
public sealed record LaunchIntent(
    string? Action,
    string? ProductId,
    string? TemplateId = null,
    string? TemplateData = null,
    DateTimeOffset? Timestamp = null,
    string? CorrelationId = null);
