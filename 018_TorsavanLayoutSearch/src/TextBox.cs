/*
 * Carries one node's line-level walk result: lower bound, least scale, chosen level, levels asked.
 */
namespace Torsavan.Layout.Search;

/// <summary>
/// InClassBox retries levels 1 through Asked and falls back to Level's need.
/// </summary>
internal sealed record TextBox(long Lower, long Scale, int Level, int Asked);
