/*
 * Records the result of checking router output: a fault with its detail, or a halt.
 */
namespace Torsavan.Layout.Evaluation;

internal readonly struct RouterOutputVerdict
{
    private RouterOutputVerdict(RouterOutputFault fault, string detail, bool stopped)
    {
        Fault = fault;
        Detail = detail;
        Stopped = stopped;
    }

    public RouterOutputFault Fault { get; }
    public string Detail { get; }
    public bool Stopped { get; }
    /// <summary>
    /// Halted has no fault yet does not pass, and Of never marks a verdict as stopped.
    /// </summary>
    public bool Passed => Fault == RouterOutputFault.None && !Stopped;

    public static RouterOutputVerdict Ok { get; } =
        new(RouterOutputFault.None, "", false);

    public static RouterOutputVerdict Halted { get; } =
        new(RouterOutputFault.None, "", true);

    public static RouterOutputVerdict Of(RouterOutputFault fault, string detail) =>
        new(fault, detail, false);
}
