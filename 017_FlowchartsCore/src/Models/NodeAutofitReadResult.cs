using System.Collections.Generic;

namespace Flowcharts.Core.Models;

/// <summary>
/// Split, host-neutral node-text autofit read result. Expected MCP
/// capability absence stays authoritative even when the private backup document
/// also contains a stale mirror.
/// </summary>
public sealed record NodeAutofitReadResult(
    IReadOnlyList<string> Missing,
    IReadOnlyList<string> Unread)
{
    /// <summary>
    /// Shared instance with both lists empty, meaning nothing reported as missing or unread.
    /// </summary>
    public static readonly NodeAutofitReadResult Empty =
        new([], []);
}
