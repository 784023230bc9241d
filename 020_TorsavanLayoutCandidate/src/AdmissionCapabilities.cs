/*
 * Turns an admission capability into its text token; any unnamed value gets an "undefined/" token
 * carrying its integer.
 */
namespace Torsavan.Layout.Candidate;

public static class AdmissionCapabilities
{
	public static string NameOf(AdmissionCapability c)
	{
		switch (c)
		{
			case AdmissionCapability.FirstDomain:
				return "first-domain/1";
			case AdmissionCapability.NaturalReturns:
				return "natural-returns/1";
			case AdmissionCapability.SharedInk:
				// The shared-ink token also spells out natural-returns and header-ends.
				return "natural-returns/1+shared-ink/1+header-ends/1";
			default:
				return "undefined/" + Inv.S((int)c);
		}
	}
}
