namespace Torsavan.Product.Core.Ai.Relay;

using System.Text.Json.Nodes;

/// <summary>
/// One decoded text frame. Never throws: anything unshapely is <see cref="Malformed"/> so
/// the session can report the category without reading the bytes.
/// </summary>
internal enum RelayServerFrameKind
{
    /// <summary>
    /// Recognised frame that carried a relayed tool call body.
    /// </summary>
    Call,

    /// <summary>
    /// Recognised frame that announced a relay-minted session identifier.
    /// </summary>
    Session,

    /// <summary>
    /// Text that was not a valid JSON object or was missing the fields the recognised
    /// frame required.
    /// </summary>
    Malformed,

    /// <summary>
    /// Unrecognised frame type from an older or newer relay contract.
    /// </summary>
    Unknown,
}

/// <summary>
/// Only the fields for the given Kind are filled in. The two shared instances carry no payload.
/// </summary>
internal sealed record RelayServerFrame(
    RelayServerFrameKind Kind,
    string? SessionId,
    string? CallId,
    JsonObject? Request)
{
    public static readonly RelayServerFrame Unknown = new(RelayServerFrameKind.Unknown, null, null, null);

    public static readonly RelayServerFrame Malformed = new(RelayServerFrameKind.Malformed, null, null, null);
}
