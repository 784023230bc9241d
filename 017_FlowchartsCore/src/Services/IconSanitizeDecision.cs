namespace Flowcharts.Core.Services;

/// <summary>
/// The single source of truth for both the icon sanitise applier and `enrich-from-file`: whether the
/// source sheet needs a sanitise pass, and what that pass keeps and regroups.
/// </summary>
/// <param name="NeedsSanitize">Whether any decorative tint or per-shape no-op soft-edge props exist.</param>
/// <param name="KeepNames">Decorative-tint theme-colour slot names to keep — the minimal tint set, including a
/// theme colour a legitimate white edge already maps to, since stripping that would leave it
/// black-on-white. Empty means remove every decorative tint.</param>
/// <param name="IconParentIds">Distinct, in-document-order ids of legacy icon parents straddling a swimlane
/// boundary to regroup into a lane.</param>
public readonly record struct IconSanitizeDecision(
	bool NeedsSanitize,
	IReadOnlyList<string> KeepNames,
	IReadOnlyList<string> IconParentIds)
{
	/// <summary>
	/// Shared default for a sheet that needs no pass: nothing to keep, nothing to regroup, and both
	/// lists are empty rather than null.
	/// </summary>
	public static IconSanitizeDecision None { get; } = new(false, [], []);
}
