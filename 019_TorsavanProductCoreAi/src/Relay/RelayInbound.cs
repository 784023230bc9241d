namespace Torsavan.Product.Core.Ai.Relay;

using System.Text.Json.Nodes;

/// <summary>
/// What a decoded relay server frame delivered to the supervisor's loop.
/// </summary>
internal enum RelayInboundKind
{
    /// <summary>
    /// A relay-minted session identifier arrived.
    /// </summary>
    Session,

    /// <summary>
    /// A relayed tool call is ready to journey.
    /// </summary>
    Call,

    /// <summary>
    /// The relay closed the socket, with its close code when it is present.
    /// </summary>
    Closed,

    /// <summary>
    /// An inbound message exceeded the frame cap and the socket was aborted.
    /// </summary>
    Oversize,
}

/// <summary>
/// Only the fields for the given Kind are set. The factories below keep the rest null.
/// </summary>
internal sealed record RelayInbound(
    RelayInboundKind Kind,
    string? SessionId,
    string? CallId,
    JsonObject? Request,
    int? CloseCode)
{
    public static RelayInbound Session(string sessionId) =>
        new(RelayInboundKind.Session, sessionId, CallId: null, Request: null, CloseCode: null);

    public static RelayInbound Call(string callId, JsonObject request) =>
        new(RelayInboundKind.Call, SessionId: null, callId, request, CloseCode: null);

    public static RelayInbound Closed(int? code) =>
        new(RelayInboundKind.Closed, SessionId: null, CallId: null, Request: null, code);

    /// <summary>
    /// One shared instance is enough because an Oversize carries no data, and records compare by
    /// value anyway.
    /// </summary>
    public static readonly RelayInbound Oversize =
        new(RelayInboundKind.Oversize, SessionId: null, CallId: null, Request: null, CloseCode: null);
}
