namespace Torsavan.Product.Core.Ai.Tracing;

/// <summary>
/// Terminal outcomes of an AI session.
/// </summary>
public static class AiTurnOutcomes
{
    /// <summary>
    /// Outcome strings are exported in traces; consumers compare against these exact values.
    /// </summary>
    public const string Success = "success";
    public const string Error = "error";
    public const string Refused = "refused";
    public const string Cancelled = "cancelled";
    public const string Abandoned = "abandoned";
}

/// <summary>
/// The single place shaping raw prompt/reply text for export.
/// <see cref="AllowsContent"/> tells whether raw content may be exported;
/// <see cref="Redact"/> shapes the text that is exported.
/// </summary>
public interface IAiTraceContentPolicy
{
    /// <summary>True when raw content may appear in an exported record.</summary>
    bool AllowsContent();

    /// <summary>
    /// The only shaping path for exported text. Returns <c>null</c> for null input.
    /// </summary>
    string? Redact(string? text);
}

/// <summary>
/// Starts turn traces for the AI features.
/// </summary>
public interface IAiTraceRecorder
{
    /// <summary>
    /// Starts a turn trace for <paramref name="feature"/>.
    /// </summary>
    AiTurnTrace StartTurn(string feature, string? correlationId = null);
}

/// <summary>
/// Submits finished turn traces to the collector.
/// </summary>
public interface IAiTraceSink
{
    /// <summary>Submits one batch.</summary>
    void Submit(AiTraceBatch batch);
}

/// <summary>How one in-turn call to the server path ended.</summary>
public enum LlmCallStatus
{
    /// <summary>
    /// Refused is a terminal refusal from the writer, kept apart from Error and Failed so traces
    /// can separate them.
    /// </summary>
    Completed,
    Error,
    Refused,
    Failed,
    Cancelled,
}

/// <summary>
/// The tap that sees every in-turn call to the server path.
/// </summary>
public interface ILlmCallSink
{
    /// <summary>Records <paramref name="call"/> against the turn <paramref name="turnId"/>.</summary>
    void Record(string? turnId, LlmCallRecord call);
}
