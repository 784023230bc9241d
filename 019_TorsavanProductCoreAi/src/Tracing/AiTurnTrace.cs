namespace Torsavan.Product.Core.Ai.Tracing;

/// <summary>
/// An open AI turn being recorded. Every model call a feature makes while this is open is
/// attributed to it, and <see cref="Complete"/> sends the turn as one inspectable batch.
///
/// <para>
/// Calls are collected by the recorder from the recording sinks the turn's clients are routed
/// through, not reported by the caller — so a call site that is added later is traced without
/// touching this type.
/// </para>
///
/// <para>
/// Dispose without <see cref="Complete"/> records the turn as abandoned: it means the owner of
/// the turn went away (an update framework replacing context mid-turn), and the captured calls
/// are still worth keeping.
/// </para>
/// </summary>
public sealed class AiTurnTrace : IDisposable
{
    private readonly Action<AiTurnTrace, string, string?> _onComplete;
    /// <summary>
    /// 0 while open, 1 once Complete or Dispose has run. It is only set through
    /// Interlocked.Exchange.
    /// </summary>
    private int _completed;
    private readonly Dictionary<string, object> _input = new(StringComparer.Ordinal);
    private readonly Dictionary<string, object> _output = new(StringComparer.Ordinal);

    internal AiTurnTrace(string turnId, Action<AiTurnTrace, string, string?> onComplete)
    {
        TurnId = turnId;
        _onComplete = onComplete;
    }

    /// <summary>The identifier shared by the batch and every call in it.</summary>
    public string TurnId { get; }

    /// <summary>
    /// Records a non-content value describing what the turn got as input — a handle count, a
    /// reply length — so the inspector can show more than "a turn happened" without the text
    /// itself.
    /// </summary>
    public void SummarizeInput(string key, int value) => Put(_input, key, value);
    /// <summary>
    /// A repeated key overwrites the earlier value, even one of another type.
    /// </summary>
    public void SummarizeInput(string key, bool value) => Put(_input, key, value);
    public void SummarizeInput(string key, string value) => Put(_input, key, value);

    /// <summary>Records a non-content value describing what the turn produced.</summary>
    public void SummarizeOutput(string key, int value) => Put(_output, key, value);
    public void SummarizeOutput(string key, bool value) => Put(_output, key, value);
    public void SummarizeOutput(string key, string value) => Put(_output, key, value);

    internal IReadOnlyDictionary<string, object> InputSummary => Snapshot(_input);
    internal IReadOnlyDictionary<string, object> OutputSummary => Snapshot(_output);

    /// <summary>
    /// Ends the turn and sends its batch. The first call wins — calling this from a
    /// <c>finally</c> after an earlier <c>catch</c> complete is safe, which is the routine path.
    /// </summary>
    /// <param name="outcome"><c>success</c>, <c>error</c>, <c>refused</c>, <c>cancelled</c>, or <c>abandoned</c>.</param>
    /// <param name="failureCategory">A low-cardinality reason; never user input, a prompt, or a backend message.</param>
    public void Complete(string outcome, string? failureCategory = null)
    {
        // Only the first caller on any thread gets past here. This is why Dispose after Complete
        // does nothing.
        if (Interlocked.Exchange(ref _completed, 1) != 0)
        {
            return;
        }

        // The recorder takes its snapshot of the summaries inside this callback.
        _onComplete(this, outcome, failureCategory);
    }

    /// <summary>
    /// Closes a turn that was never completed as <c>abandoned</c> — the owner disposed it
    /// rather than completing it. A no-op after <see cref="Complete"/>.
    /// </summary>
    public void Dispose() => Complete("abandoned");

    private void Put(Dictionary<string, object> target, string key, object value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // The key is checked even after completion, so a blank key still throws. Values put after
        // completion are ignored because the batch is already built.
        if (Volatile.Read(ref _completed) != 0 || value is null)
        {
            return;
        }

        // Summaries may be written from several threads while the recorder is copying them.
        lock (target)
        {
            target[key] = value;
        }
    }

    private static IReadOnlyDictionary<string, object> Snapshot(Dictionary<string, object> source)
    {
        lock (source)
        {
            // The copy is taken under the same lock, so later writes can't change a batch that has
            // already been built.
            return new Dictionary<string, object>(source, StringComparer.Ordinal);
        }
    }
}
