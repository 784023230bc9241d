/*
 * Counts the outcomes of router runs, checks router option choices and sizes the routing grant a
 * run may spend. RouterRunSummary sorts ended labels into counters through Ended, copies or adds
 * records with At and Sum, and renders them with Line and Suffix. RouterOptions checks a mode,
 * grant policy and optional diagnostic cap against a profile name, and Check turns any refusal
 * into an ArgumentException. RoutingGrant.For takes those options with a slice and the amount
 * already used and derives the granted units, while RouterSessionFacts carries one session's
 * grant, spending and end label.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Torsavan.Layout.Search;

/// <summary>
/// Mutable tally of run outcomes; the counters are set from within the assembly, while Rectangle
/// and Rank are set only by At.
/// </summary>
public sealed class RouterRunSummary
{
    public const int Words = 32;

    public int? Rectangle { get; private set; }
    public int Rank { get; private set; }

    public long Attempts { get; internal set; }
    public long NotStarted { get; internal set; }
    public long OutsideBound { get; internal set; }
    public long NotSearched { get; internal set; }
    public long Sessions { get; internal set; }
    public long Exhausted { get; internal set; }
    public long QuotaStopped { get; internal set; }
    public long BoundStopped { get; internal set; }
    public long LocalGrant { get; internal set; }
    public long UnitSlice { get; internal set; }
    public long Cancelled { get; internal set; }
    public long Ineligible { get; internal set; }
    public long InvalidProblem { get; internal set; }
    public long OutputDefects { get; internal set; }
    public long MergeDefects { get; internal set; }
    public long ValidatorDefects { get; internal set; }
    public long MeterDefects { get; internal set; }
    public long Overflow { get; internal set; }
    public long Faulted { get; internal set; }
    public long Rechecks { get; internal set; }
    public long Unfunded { get; internal set; }
    public long Emitted { get; internal set; }
    public long WholeValid { get; internal set; }
    public long Rejected { get; internal set; }
    public long Held { get; internal set; }
    public long Representatives { get; internal set; }
    public long Granted { get; internal set; }
    public long Spent { get; internal set; }
    // Other collects an ended label the summary does not recognize, so no label goes uncounted.
    public long Other { get; internal set; }
    public long GlobalExhausted { get; internal set; }

    /// <summary>
    /// Domains not completed are those never started, outside the bound or not searched, plus
    /// sessions that did not end exhausted; for example 2 not started, 1 outside, 0 not searched
    /// and 5 sessions with 3 exhausted give 2+1+0+5-3 = 5.
    /// </summary>
    public long NotCompleted => NotStarted + OutsideBound + NotSearched + Sessions - Exhausted;

    /// <summary>
    /// Sorts one ended label into a counter by its first space-separated word, so "Exhausted after
    /// retry" counts as Exhausted.
    /// </summary>
    internal void Ended(string label)
    {
        int space = label.IndexOf(' ', System.StringComparison.Ordinal);
        string first = space < 0 ? label : label[..space];
        // A leading Unfunded word counts once as Unfunded, and the rest of the label is then
        // matched whole, not cut at the next space: "Unfunded Recheck" adds to Unfunded and
        // Rechecks, while a bare "Unfunded" has no space, keeps the whole label and also lands in
        // Other.
        if (first == "Unfunded")
        {
            this.Unfunded++;
            first = label[(space + 1)..];
            // A remainder that starts with MeterDefect but carries more text is reduced to the
            // bare word, so the meter-defect counter still catches it.
            if (first.StartsWith("MeterDefect", System.StringComparison.Ordinal))
            {
                first = "MeterDefect";
            }
        }

        switch (first)
        {
            case "Exhausted": this.Exhausted++; break;
            case "EvidenceQuota": this.QuotaStopped++; break;
            case "RetentionBound": this.BoundStopped++; break;
            case "LocalGrant": this.LocalGrant++; break;
            case "UnitSlice": this.UnitSlice++; break;
            case "Cancelled": this.Cancelled++; break;
            case "Ineligible": this.Ineligible++; break;
            case "InvalidProblem": this.InvalidProblem++; break;
            case "OutputDefect": this.OutputDefects++; break;
            case "MergeDefect": this.MergeDefects++; break;
            case "ValidatorDefect": this.ValidatorDefects++; break;
            case "MeterDefect": this.MeterDefects++; break;
            case "Overflow": this.Overflow++; break;
            case "Faulted": this.Faulted++; break;
            case "Recheck": this.Rechecks++; break;
            default: this.Other++; break;
        }
    }

    /// <summary>
    /// Returns a fresh copy tagged with a rectangle and rank, built by summing only this record so
    /// the original is left unchanged; requestSpent sets GlobalExhausted to 1 rather than adding to
    /// it.
    /// </summary>
    internal RouterRunSummary At(int rectangle, int rank, bool requestSpent = false)
    {
        var record = Sum(new[] { this });
        record.Rectangle = rectangle;
        record.Rank = rank;
        if (requestSpent)
        {
            record.GlobalExhausted = 1;
        }

        return record;
    }

    /// <summary>
    /// Sets the flag to 1 rather than incrementing it, so repeated calls leave it at 1; Sum adds
    /// these flags across records, so a total counts the flagged records.
    /// </summary>
    internal void RunAllowanceSpent() => this.GlobalExhausted = 1;

    /// <summary>
    /// Adds each counter field by field into a new record; Rectangle and Rank are not carried, so a
    /// sum prints without the rectangle tag, and an empty input gives all zeros.
    /// </summary>
    public static RouterRunSummary Sum(IEnumerable<RouterRunSummary> records)
    {
        System.ArgumentNullException.ThrowIfNull(records);
        var sum = new RouterRunSummary();
        foreach (var r in records)
        {
            sum.Attempts += r.Attempts;
            sum.NotStarted += r.NotStarted;
            sum.OutsideBound += r.OutsideBound;
            sum.NotSearched += r.NotSearched;
            sum.Sessions += r.Sessions;
            sum.Exhausted += r.Exhausted;
            sum.QuotaStopped += r.QuotaStopped;
            sum.BoundStopped += r.BoundStopped;
            sum.LocalGrant += r.LocalGrant;
            sum.UnitSlice += r.UnitSlice;
            sum.Cancelled += r.Cancelled;
            sum.Ineligible += r.Ineligible;
            sum.InvalidProblem += r.InvalidProblem;
            sum.OutputDefects += r.OutputDefects;
            sum.MergeDefects += r.MergeDefects;
            sum.ValidatorDefects += r.ValidatorDefects;
            sum.MeterDefects += r.MeterDefects;
            sum.Overflow += r.Overflow;
            sum.Faulted += r.Faulted;
            sum.Rechecks += r.Rechecks;
            sum.Unfunded += r.Unfunded;
            sum.Emitted += r.Emitted;
            sum.WholeValid += r.WholeValid;
            sum.Rejected += r.Rejected;
            sum.Held += r.Held;
            sum.Representatives += r.Representatives;
            sum.Granted += r.Granted;
            sum.Spent += r.Spent;
            sum.Other += r.Other;
            sum.GlobalExhausted += r.GlobalExhausted;
        }

        return sum;
    }

    /// <summary>
    /// Renders the counters in a fixed order with fixed wording; the rectangle tag appears only
    /// when At has set Rectangle, and the other count only when it is above zero.
    /// </summary>
    public string Line()
    {
        return "router-adapter/1 inner run" +
            (Rectangle is { } rect ? " <rectangle " + I(rect) + ", rank " + I(Rank) + ">" : "") +
            ": attempts " + I(Attempts) + ", routing not started (NoGrant) " + I(NotStarted) +
            ", routing not started (return group, outside retention-bound/1) " + I(OutsideBound) +
            ", routing not searched (no static placement in this version) " + I(NotSearched) +
            "; sessions " + I(Sessions) + ": exhausted " + I(Exhausted) + ", quota-stopped " + I(QuotaStopped) +
            ", bound-stopped " + I(BoundStopped) +
            ", local grant " + I(LocalGrant) + ", unit slice " + I(UnitSlice) + ", cancelled " + I(Cancelled) + ", ineligible by gate " + I(Ineligible) +
            ", invalid problem " + I(InvalidProblem) + ", output defects " + I(OutputDefects) +
            ", merge defects " + I(MergeDefects) + ", validator defects " + I(ValidatorDefects) +
            ", meter defects " + I(MeterDefects) + ", overflow " + I(Overflow) + ", faulted " + I(Faulted) +
            ", recheck " + I(Rechecks) + (Other > 0 ? ", other " + I(Other) : "") +
            "; alternatives emitted " + I(Emitted) + ", whole-valid " + I(WholeValid) +
            ", rejected " + I(Rejected) + ", held " + I(Held) + ", unfunded " + I(Unfunded) +
            ", group representatives " + I(Representatives) +
            "; granted " + I(Granted) + ", spent " + I(Spent) +
            "; router domains not completed " + I(NotCompleted) +
            "; request ledger exhausted (global) " + I(GlobalExhausted);
    }

    /// <summary>
    /// Returns an empty string when NotCompleted is zero; otherwise it returns a clause with the
    /// count and its causes, starting with a semicolon so it can follow another message.
    /// </summary>
    public string Suffix()
    {
        if (this.NotCompleted == 0)
        {
            return "";
        }

        return "; router-adapter/1: " + I(NotCompleted) + " router domain(s) not completed (by cause, including routing not started or not searched: " + CauseText() + "); the declared search excludes completion of those router domains";
    }

    /// <summary>
    /// Breaks NotCompleted into its parts, printing the outside-bound and bound-stopped counts only
    /// when nonzero; sessions not exhausted is Sessions minus Exhausted.
    /// </summary>
    private string CauseText() => "not started " + I(NotStarted) +
        (OutsideBound > 0 ? ", not started outside the bound " + I(OutsideBound) : "") + ", not searched " + I(NotSearched) +
        ", sessions not exhausted " + I(Sessions - Exhausted) +
        (BoundStopped > 0 ? " (bound-stopped " + I(BoundStopped) + ")" : "");

    /// <summary>
    /// The invariant culture with the D specifier gives plain digits with no group separators,
    /// whatever the machine's locale.
    /// </summary>
    private static string I(long v) => v.ToString("D", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// One session's grant text and granted amount, fixed at construction, with Spent and Terminal set
/// later from within the assembly.
/// </summary>
public sealed class RouterSessionFacts
{
    internal const long Values = 4;

    public string Terminal { get; internal set; } = "Open";
    internal RouterSessionFacts(string grant, long granted)
    {
        this.Grant = grant;
        this.Granted = granted;
    }

    public string Grant { get; }
    public long Granted { get; }

    public long Spent { get; internal set; }

    public override string ToString() => this.Grant + "; spent " + this.Spent.ToString("D", System.Globalization.CultureInfo.InvariantCulture) + " of the grant; ended " + this.Terminal;
}

/// <summary>
/// Immutable run settings; the three static presets cover the off, evidence and repair cases.
/// </summary>
public sealed record RouterOptions
{
    public const string NoGrant = "none";
    public const string ExperimentalHalf = "routing-grant/experimental-half-1";

    public RouterMode Mode { get; init; }

    public string GrantPolicy { get; init; } = NoGrant;

    public long? DiagnosticCap { get; init; }

    /// <summary>
    /// Null only when the mode is Off, the policy is none and no cap is set; otherwise a fixed
    /// descriptor with the search space, the mode, the session rule chosen by mode
    /// (retention-bound/1 for Repair, evidence-quota/1 for Evidence, no session otherwise), the
    /// grant policy and any cap marked non-production.
    /// </summary>
    public string? ExecutionIdentity => this.Mode is RouterMode.Off && this.GrantPolicy == NoGrant && this.DiagnosticCap is null
        ? (string?)null
        : "router-adapter/1; " +
            "library f718e7274c463f5442c46d99e0fae3796e3c18bdeade8cfd7c64b4808a56925e over 75 source files; " +
            "search space torsavan-router-search/3;domain=sp1;segments=ascending-uncapped;pairs=supplied-distinct;" +
            "tracks=near-midpoint-lower-first;events=ev5;midpoints=1;labels=lb5;" +
            "order=or3;backtrack=chronological; " +
            "mode " + this.Mode.ToString() + " under " + (this.Mode == RouterMode.Repair ? "retention-bound/1" : this.Mode == RouterMode.Evidence ? "evidence-quota/1" : "no session") + " and router-alternative-order/1; grant " + this.GrantPolicy +
            (this.DiagnosticCap is { } cap ? "; non-production: cap=" + cap.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");

    /// <summary>
    /// Returns the first failed check as a coded message, or null when the options suit the
    /// profile; the checks run in order, so an unknown grant policy is reported before a negative
    /// cap.
    /// </summary>
    public string? Refusal(string profile)
    {
        // Catches values cast into the enum that match no declared member, such as (RouterMode)99.
        if (!System.Enum.IsDefined(typeof(RouterMode), this.Mode))
        {
            return "RouterModeUnknown: the router mode " + ((int)this.Mode).ToString(System.Globalization.CultureInfo.InvariantCulture) + " is not defined";
        }

        if (this.GrantPolicy != NoGrant && this.GrantPolicy != ExperimentalHalf)
        {
            return "RoutingGrantUnknown: the routing-grant policy '" + this.GrantPolicy + "' is not defined";
        }

        if (this.DiagnosticCap is { } cap && cap < 0)
        {
            return "RoutingGrantCapNegative: a diagnostic cap of " + cap.ToString(System.Globalization.CultureInfo.InvariantCulture) + " units";
        }

        // Mode Off is accepted under any profile, but only with no grant policy and no cap.
        if (this.Mode == RouterMode.Off)
        {
            return this.GrantPolicy == NoGrant && this.DiagnosticCap is null
                ? null
                : "RouterOffWithGrant: mode Off opens no session, so it takes no grant policy and no cap";
        }

        if (this.GrantPolicy != ExperimentalHalf)
        {
            return "RoutingGrantMissing: mode " + this.Mode.ToString() + " needs the grant policy " + ExperimentalHalf + "";
        }

        if (profile != "link-compact-lanes/4" && profile != "link-compact-lanes/5")
        {
            return "RouterProfileUnsupported: mode " + this.Mode.ToString() + " runs under link-compact-lanes/4 and link-compact-lanes/5, not under " + profile;
        }

        return null;
    }

    /// <summary>
    /// Throws ArgumentException for null options or for any refusal, naming the caller's parameter,
    /// so callers need not inspect Refusal themselves.
    /// </summary>
    internal static void Check(RouterOptions? options, string profile, string parameter)
    {
        if (options is null)
        {
            throw new System.ArgumentException("RouterOptionsMissing: the router options are null; use RouterOptions.Off", parameter);
        }

        var refusal = options.Refusal(profile);
        if (refusal is not null)
        {
            throw new System.ArgumentException(refusal, parameter);
        }
    }
    public static RouterOptions Off { get; } = new();

    public static RouterOptions Evidence { get; } = new RouterOptions
    {
        Mode = RouterMode.Evidence,
        GrantPolicy = ExperimentalHalf,
    };

    public static RouterOptions Repair { get; } = new RouterOptions
    {
        Mode = RouterMode.Repair,
        GrantPolicy = ExperimentalHalf,
    };
}

/// <summary>
/// Grant derived from a slice and the amount already used; Credit holds the remaining amount before
/// halving, and Units holds the amount actually granted.
/// </summary>
public sealed record RoutingGrant
{
    private RoutingGrant(string policy, long credit, long? cap, long units) =>
        (this.Policy, this.Credit, this.Cap, this.Units) = (policy, credit, cap, units);
    public string Policy { get; }
    public long Credit { get; }
    public long? Cap { get; }

    public long Units { get; }

    public bool Started => this.Units > 0;

    /// <summary>
    /// Validates its inputs, then splits the unused part of the slice by policy and applies any
    /// cap; for example, slice 101 and used 20 give remaining 81 and half-grant credit 40, and a
    /// cap of 25 cuts Units to 25.
    /// </summary>
    public static RoutingGrant For(RouterOptions options, long slice, long used)
    {
        System.ArgumentNullException.ThrowIfNull(options);
        System.ArgumentOutOfRangeException.ThrowIfNegative(slice);
        System.ArgumentOutOfRangeException.ThrowIfNegative(used);
        // When more has been used than the slice holds, remaining clamps to zero instead of going
        // negative.
        var remaining = slice > used ? slice - used : 0L;
        // Integer division rounds down, so a remaining amount of 1 grants 0 units and Started
        // stays false.
        var credit = options.GrantPolicy switch
        {
            RouterOptions.NoGrant => 0L,
            RouterOptions.ExperimentalHalf => remaining / 2,
            _ => throw new System.ArgumentException(
                "RoutingGrantUnknown: the routing-grant policy '" + options.GrantPolicy + "' is not defined",
                nameof(options)),
        };
        var units = credit;
        if (options.DiagnosticCap is { } cap)
        {
            // A negative cap throws here as well as in Refusal, since this method does not call
            // Refusal.
            System.ArgumentOutOfRangeException.ThrowIfNegative(cap, nameof(options));
            units = System.Math.Min(credit, cap);
        }

        // Stores remaining rather than the halved credit as Credit; ToString prints it as U beside
        // the granted units G.
        return new RoutingGrant(options.GrantPolicy, remaining, options.DiagnosticCap, units);
    }

    /// <summary>
    /// Ends with a routing-not-started note whenever zero units were granted.
    /// </summary>
    public override string ToString() => this.Policy + ": U " + this.Credit.ToString("D", System.Globalization.CultureInfo.InvariantCulture) +
        ", G " + this.Units.ToString("D", System.Globalization.CultureInfo.InvariantCulture) +
        (this.Cap is { } cap ? ", non-production cap " + cap.ToString("D", System.Globalization.CultureInfo.InvariantCulture) : "") +
        (this.Started ? "" : ", routing not started: NoGrant");
}
