using System.Text.Json;
using Torsavan.Product.Core.Ai.Llm;

namespace Torsavan.Product.Core.Ai.Relay;

/// <summary>Observes the relay connection's state changes and completed remote tool calls.</summary>
public interface IRelayConnectorObserver
{
    /// <summary>The connection moved to <paramref name="state"/>.</summary>
    void StateChanged(RelayConnectorState state, string reason);

    /// <summary>A remote tool call finished.</summary>
    void CallCompleted(RemoteToolCallReport report);
}

/// <summary>Runs a tool call that arrived over the relay.</summary>
public interface IRemoteToolCallRunner
{
    /// <summary>
    /// Arguments arrive already split into top-level JSON values keyed by parameter name.
    /// </summary>
    Task<RemoteToolCallResult> RunAsync(
        string toolName,
        IReadOnlyDictionary<string, JsonElement> arguments,
        CancellationToken cancellationToken);
}

/// <summary>Supplies the tools offered over the relay.</summary>
public interface IRemoteToolSource
{
    /// <summary>
    /// These specs are what the relay advertises; the runner is called with names from this list.
    /// </summary>
    IReadOnlyList<LlmToolSpec> Tools { get; }
}

/// <summary>
/// The connection's lifecycle. <see cref="NotAuthorised"/> and <see cref="SessionCap"/>
/// are terminal for the connection: it exits and is restarted by hand.
/// </summary>
public enum RelayConnectorState
{
    /// <summary>Stopped at the user's request.</summary>
    Off,
    /// <summary>Signed out (or the account identity changed).</summary>
    WaitingForSignIn,
    /// <summary>Pairing code and/or URL not confirmed yet.</summary>
    Connecting,
    /// <summary>Bridged; the session is live.</summary>
    Connected,
    /// <summary>Dropped — backing off before dialling again.</summary>
    Retrying,
    /// <summary>Operator muted the service.</summary>
    RelayOff,
    /// <summary>The account lost relay access mid-session.</summary>
    NotAuthorised,
    /// <summary>Another open session is present, or the cap is reached.</summary>
    SessionCap,
    /// <summary>Replaced by a newer instance.</summary>
    Replaced,
    /// <summary>The dial rejected our client shape — a version problem, not a network one.</summary>
    ProtocolFault,
    /// <summary>Stopped.</summary>
    Stopped,
}
