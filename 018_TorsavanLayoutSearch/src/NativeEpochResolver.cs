using Torsavan.Layout.Measurement;

namespace Torsavan.Layout.Search;

/// <summary>
/// What the record set answered to one intent, as asked in the resolver's epoch.
/// </summary>
/// <param name="Query">The intent with the epoch added, as it was put to the record set.</param>
/// <param name="Answer">The record set's answer.</param>
/// <param name="Need">The need answer, for a need query; null for a record query.</param>
public sealed record NativeResolution(JObj Query, NativeAnswer Answer, NativeNeedAnswer? Need)
{
    /// <summary>The record set holds no measurement for the intent.</summary>
    public bool Missing => Answer.Verdict == NativeVerdict.MissingMeasurement;
}

/// <summary>
/// Resolves the search's intents against one native record set within one measurement epoch:
/// each intent's identity is stamped with the epoch before the record set answers it.
/// </summary>
public sealed class NativeEpochResolver(NativeRecordSet set, string epoch)
{
    public NativeRecordSet Set { get; } = set ?? throw new ArgumentNullException(nameof(set));

    public string Epoch { get; } = epoch ?? throw new ArgumentNullException(nameof(epoch));

    /// <summary>Resolves a need intent, charging the meter as the record set does.</summary>
    public NativeResolution ResolveNeed(JObj intent, IMeasurementMeter meter)
    {
        var query = InEpoch(intent, "needIdentity");
        // The record set charges the meter before it answers, so a budget stop comes first.
        var answer = Set.Answer(query, meter);
        return new NativeResolution(query, answer, Set.AnswerNeed(query));
    }

    /// <summary>
    /// Resolves a record intent; without the render the answer is read for its measurement only,
    /// and its final-box judgement is left out.
    /// </summary>
    public NativeResolution ResolveRecord(JObj intent, IMeasurementMeter meter, bool withRender)
    {
        var query = InEpoch(intent, "identity");
        var answer = Set.Answer(query, meter);
        return new NativeResolution(query, withRender ? answer : answer with { CertifiesFinalBox = null }, null);
    }

    private JObj InEpoch(JObj intent, string identity)
    {
        ArgumentNullException.ThrowIfNull(intent);
        return intent[identity] is JObj stated ? intent.With(identity, stated.With("epoch", JNode.Of(Epoch))) : intent;
    }
}
