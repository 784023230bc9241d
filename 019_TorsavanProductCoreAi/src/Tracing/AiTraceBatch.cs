using System;
using System.Collections.Generic;

namespace Torsavan.Product.Core.Ai.Tracing;

/// <summary>
/// One feature invocation's trace, grouping every <see cref="LlmCallRecord"/> that shared
/// its correlation id under a single outcome summary, with optional
/// <see cref="User"/>, <see cref="InputSummary"/> and <see cref="OutputSummary"/>.
/// </summary>
public sealed record AiTraceBatch(
    string TraceId,
    string Feature,
    string Outcome,
    string FailureCategory,
    string CorrelationId,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    IReadOnlyList<LlmCallRecord> Calls,
    string? User = null,
    IReadOnlyDictionary<string, object>? InputSummary = null,
    IReadOnlyDictionary<string, object>? OutputSummary = null,
    bool ContentIncluded = false);
