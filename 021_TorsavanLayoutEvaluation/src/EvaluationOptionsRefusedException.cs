using System;

namespace Torsavan.Layout.Evaluation;

/// <summary>Raised when evaluation options are refused at composition time.</summary>
public sealed partial class EvaluationOptionsRefusedException : ArgumentException
{
    public EvaluationOptionsRefusedException(EvaluationOptionsRefusal refusal, string message) : base(message)
        => Refusal = refusal;

    /// <summary>Why the options were refused.</summary>
    public EvaluationOptionsRefusal Refusal { get; }
}
