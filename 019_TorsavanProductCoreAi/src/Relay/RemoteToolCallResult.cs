/*
 * Holds a remote tool call's content, error flag, outcome and refusal reason.
 */
using System.Text.Json;

namespace Torsavan.Product.Core.Ai.Relay;

public sealed record RemoteToolCallResult(
    string Content,
    bool IsError,
    string Outcome,
    string RefusalReason);
