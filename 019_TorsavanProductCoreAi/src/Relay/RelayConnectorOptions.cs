namespace Torsavan.Product.Core.Ai.Relay;

using System.Net.Http;

/// <summary>
/// What a relay socket needs to know to dial and authenticate.
/// </summary>
public sealed class RelayConnectorOptions
{
    /// <summary>
    /// The Torsavan API base URL as the host configured it; the socket path is appended.
    /// Null disables the relay silently until one arrives.
    /// </summary>
    public Uri? RelayBaseUri { get; set; }

    /// <summary>
    /// Whether a destination guard permits the socket (public hosts, plus loopback for tests).
    /// </summary>
    public required Func<Uri, bool> PermitsDestination { get; set; }

    /// <summary>
    /// The decorated names this product relays; served and dispatched unprefixed locally.
    /// </summary>
    public IReadOnlyCollection<string>? AllowedToolNames { get; set; }

    /// <summary>
    /// Model-facing descriptions keyed by the undecorated tool name.
    /// </summary>
    public IReadOnlyDictionary<string, string>? ToolDescriptions { get; set; }

    /// <summary>
    /// Model-facing argument descriptions keyed by tool name, then schema argument name.
    /// Deliberately split from <see cref="ToolDescriptions"/> so argument guidance cannot
    /// collide with a tool that shares a name with one of its arguments.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? ArgumentDescriptions { get; set; }

    /// <summary>
    /// Prepended to every relayed tool name on the wire.
    /// </summary>
    public string ToolPrefix { get; set; } = string.Empty;

    /// <summary>
    /// The product's user-facing name for the status line, resolved at call time.
    /// </summary>
    public string ProductDisplayName { get; set; } = string.Empty;

    /// <summary>
    /// The product version reported in the hello and the status line.
    /// </summary>
    public string AppVersionLabel { get; set; } = string.Empty;

    /// <summary>
    /// Live gate consulted when a relayed call arrives; disabled answers Busy after a
    /// short wait so the model defers instead of failing.
    /// </summary>
    public Func<bool> IsEnabled { get; set; } = static () => true;

    /// <summary>
    /// Supplies the invoker each dialled socket owns and disposes.
    /// </summary>
    public Func<HttpMessageInvoker>? CreateInvoker { get; set; }

    /// <summary>
    /// How long a call arriving during a module load waits before answering Busy.
    /// </summary>
    public TimeSpan BusyWait { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How often the journey loop polls while waiting on a busy window.
    /// </summary>
    public TimeSpan BusyRetryInterval { get; set; } = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// How often the idle loop re-reads the enable switch while no socket is dialled.
    /// </summary>
    public TimeSpan EnablementRecheckInterval { get; set; } = TimeSpan.FromSeconds(30);
}
