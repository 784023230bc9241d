namespace Torsavan.Product.Core.Ai.Models;

/// <summary>Actor system-of-record. Populated by EventLog.Append only;
/// clients cannot mint an entry. Built-in system actions: PromptId +
/// PromptVersion null; model provenance is adapter-supplied and is null
/// on a fully-mechanical apply (no model call). See §4.2.</summary>
public sealed record EventActor(
    string Kind,
    string? ModelId = null,
    string? PromptId = null,
    string? PromptVersion = null,
    double? Temperature = null,
    string? Surface = null,
    string? Reason = null);
