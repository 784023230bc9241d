namespace Torsavan.Layout.Candidate;

/// <summary>
/// The typed result of trying to turn a raw request into a <see cref="DomainRequest"/>:
/// either admitted (carrying the built domain request) or refused with a typed reason and
/// a non-load-bearing detail (Doc 33 §3.1, §4.1). The typed outcome always carries the
/// request's OWN edges: the ambient multi-chart PROCESS host must be
/// able to read uncertainty per source chart, and every RequestInput — admitted or
/// partially refused — already names its edges, so carrying the input is what makes the
/// per-request outer lint determined instead of empty.
/// Refusal is a TYPED OUTCOME, never a thrown failure at consumer-facing surfaces.
/// </summary>
public sealed class RequestOutcome
{
	/// <summary>
	/// Exactly one of admitted and refusal is set, through Accept or Refuse only; the input is kept
	/// either way.
	/// </summary>
	private RequestOutcome(RequestInput input, DomainRequest? admitted, RequestRefusal? refusal, string detail)
	{
		Input = input;
		Admitted = admitted;
		Refusal = refusal;
		Detail = detail;
	}

	public RequestInput Input { get; }

	public DomainRequest? Admitted { get; }

	public RequestRefusal? Refusal { get; }

	public string Detail { get; }

	/// <summary>
	/// An accepted outcome always has an empty detail and a null refusal.
	/// </summary>
	internal static RequestOutcome Accept(RequestInput input, DomainRequest r) => new(input, r, null, "");
	/// <summary>
	/// The detail is free text for people; consumers should branch on the typed reason, not on this
	/// string.
	/// </summary>
	internal static RequestOutcome Refuse(RequestInput input, RequestRefusal reason, string detail) => new(input, null, reason, detail);
}
