/*
 * Decides whether one sealed layout candidate may be finalised, and what that costs, before any of
 * its work runs. Price must be called first: it applies the optional probe, keeps the result as
 * the pending candidate and sums fixed units with text lengths and figure counts. Finalize then
 * checks that candidate in a fixed order: options, rectangle, request, loose-bands/2 bands,
 * certificate, departure sidecar, then value by value against the certified drawing. Every failed
 * check becomes a refusal result instead of an exception. A candidate that passes gets its key
 * rebuilt with the recounted slide imbalance and rectangle index, and is compared against the
 * incumbent.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

/// <summary>
/// The protected work on one completed candidate: the published-text check, the rectangle recount,
/// the slide recount and the options and bands binding.
/// </summary>
internal sealed partial class ProtectedFinalization
{
    private readonly AdmittedContext _original;
    private readonly UsableRectangle _rectangle;
    private readonly TotalKey _incumbent;
    private readonly Func<SealedCandidate, SealedCandidate> _probe;
    /// <summary>
    /// When set, Price keeps and prices whatever this returns in place of the candidate it was
    /// given.
    /// </summary>
    private readonly long? _reserveCap;
    private readonly System.Collections.Immutable.ImmutableArray<int>? _looseTwo;
    /// <summary>
    /// Worked out once in the constructor from the options. When set, Finalize refuses every
    /// candidate with this text before looking at it.
    /// </summary>
    private readonly string? _refusal;
    /// <summary>
    /// Written by Price and read by Finalize, so each Finalize call checks the candidate of the
    /// latest Price call.
    /// </summary>
    private SealedCandidate? _candidate;

    /// <param name="original">The run's admitted request, the one every family must share.</param>
    /// <param name="rectangle">The rectangle the drawing context must be bound to.</param>
    /// <param name="incumbent">The key a finalised candidate is compared against; null compares nothing.</param>
    /// <param name="probe">Substitutes what the seal step returns; null seals the candidate given.</param>
    /// <param name="reserveCap">The cap on the reserve; null leaves the reserve as given.</param>
    /// <param name="looseTwo">The run's loose-bands/2 bands the context must bind, or null for no such profile.</param>
    /// <param name="options">The run's options, whose diagnostic forced slot no drawing is sealed against; null binds nothing.</param>
    internal ProtectedFinalization(
        AdmittedContext original,
        UsableRectangle rectangle,
        TotalKey incumbent,
        Func<SealedCandidate, SealedCandidate>? probe = null,
        long? reserveCap = null,
        System.Collections.Immutable.ImmutableArray<int>? looseTwo = null,
        StructuralOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(rectangle);
        _original = original;
        _rectangle = rectangle;
        _incumbent = incumbent;
        _probe = probe;
        _reserveCap = reserveCap;
        _looseTwo = looseTwo;
        // Without options there is never an options refusal, so Finalize goes on to its candidate
        // checks.
        _refusal = options is null ? null : OptionsRefusal(options);
    }

    /// <summary>The refusal one run's options earn before any candidate, or null when they earn none.</summary>
    internal static string? OptionsRefusal(StructuralOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var forced = options.DiagnosticSlot;
        // A set slot refuses the whole run; for slot 3 the text ends "(3)".
        return forced is null ? null : "a diagnostic forced slot is never published (" + forced + ")";
    }

    /// <summary>
    /// Fixed units that Price adds to every price, on top of the lengths and counts it reads from
    /// the candidate.
    /// </summary>
    private const long RectangleWork = 5;
    private const long RequestWork = 2;
    private const long DepartureWork = 2;

    /// <summary>The reserve within its cap, or the reserve itself when no cap is set.</summary>
    public long Admitted(long reserve) => _reserveCap is { } cap && cap < reserve ? cap : reserve;

    /// <summary>Prices the candidate about to be sealed and keeps it for finalisation.</summary>
    public long Price(SealedCandidate candidate)
    {
        // The probe result, not the argument, is both priced and stored, so Finalize checks
        // exactly what was priced.
        var sealed1 = _probe is null ? candidate : _probe(candidate);
        _candidate = sealed1;
        var drawing = sealed1.Drawing;
        var certificate = sealed1.Certificate;
        // Costs one unit when the certificate holds the very same string instance as the drawing;
        // otherwise it also costs the text's length, standing for the comparison Finalize makes.
        var copyDrawing = certificate is not null && ReferenceEquals(certificate.DrawingJson, drawing.GeometryJson) ? 1L : 1L + drawing.GeometryJson.Length;
        long copy = DepartureWork + drawing.DepartureJson.Length;
        var valueText = drawing.Nodes.Length + drawing.Lanes.Length + drawing.Routes.Length + drawing.Labels.Length + sealed1.Scan.GeometryValues;
        long copyText = valueText + sealed1.Scan.GeometryText;
        // The slide recount is priced from the figure counts and the route points the seal's scan
        // counted.
        long slide = UsableArea.SlideImbalanceWork(drawing.Nodes.Length, drawing.Labels.Length, drawing.Lanes.Length, drawing.Routes.Length, sealed1.Scan.RoutePoints);
        var incumbent = _incumbent;
        // Nothing is charged for the key comparison when there is no incumbent.
        long imbalance = incumbent is null ? 0L : FifthProfileSearch.CompareUnits(sealed1.RawKey, incumbent);
        var looseTwo = _looseTwo;
        long bands = looseTwo is { } bs ? 1L + bs.Length : 0L;
        // Example: no incumbent or bands, a shared text instance, a 40-character sidecar and 30
        // copy-text units give 5 + 2 + 1 + 42 + 30 + slide.
        return RectangleWork + RequestWork + copyDrawing + copy + copyText + slide + imbalance + bands;
    }

    /// <summary>Finalises the candidate last priced.</summary>
    public SealFinalization Finalize(long sealCost, long price, long reserve)
    {
        // Calling Finalize before any Price is a usage error, so it throws instead of returning a
        // refusal.
        if (_candidate is not { } candidate)
        {
            throw new InvalidOperationException("protected finalization runs only on the candidate it priced");
        }

        // Each refusal carries the costs and the candidate but no key, imbalance or comparison.
        SealFinalization Refuse(string why) => new(
            sealCost, price, reserve, true, why, candidate, null, null, null, null);

        if (_refusal is { } refusedByOptions)
        {
            return Refuse(refusedByOptions);
        }

        var drawing = candidate.Drawing;
        var context = candidate.Context;
        // Checked first among the candidate checks, because the key rebuilt below takes the index
        // of the validator's own rectangle.
        if (context is null || context.Pool != _rectangle)
        {
            return Refuse("the drawing context is bound to " + (candidate.Context?.Pool?.Text ?? "no rectangle")
                + ", not to the validator's recounted " + _rectangle.Text);
        }

        if (!context.SharesRequestWith(_original))
        {
            return Refuse("the drawing context does not hold the original admitted request");
        }

        if (_looseTwo is { } bands)
        {
            var bound = context.LooseTwo;
            // The bound bands must match the run's bands in order as well as in value, so a
            // reordered set is refused.
            if (bound is null || !bound.Bands.SequenceEqual(bands))
            {
                return Refuse("the drawing context binds " + (context.LooseTwo?.Text() ?? "no loose-bands/2 assignment")
                    + ", not the run's loose-bands/2 bands " + string.Join(",", bands));
            }
        }

        if (candidate.Certificate is not { } certificate)
        {
            return Refuse("the drawing has no certificate");
        }

        if (!string.Equals(certificate.ContextIdentity, context.Identity, StringComparison.Ordinal))
        {
            return Refuse("the certificate was issued for another context than the drawing's");
        }

        // Unlike Price, which only looks at string identity, this compares the content ordinally,
        // so an equal copy also passes.
        if (!string.Equals(certificate.DrawingJson, drawing.GeometryJson, StringComparison.Ordinal))
        {
            return Refuse("the published drawing text is not the text the certificate validated");
        }

        if (Departure(candidate, certificate) is { } badDeparture)
        {
            return Refuse(badDeparture);
        }

        // One unit for each figure plus the scanned geometry value and text counts; the typed
        // check below spends one unit per figure and one per route point.
        var allowance = (long)drawing.Nodes.Length + drawing.Lanes.Length + drawing.Routes.Length + drawing.Labels.Length
            + candidate.Scan.GeometryValues + candidate.Scan.GeometryText;
        if (Typed(drawing, certificate.Drawing, allowance, out var typedWork) is { } bad)
        {
            return Refuse(bad);
        }

        // The points walked must equal what the scan priced, so a seal that under-counted its
        // route points is refused even when every value matches.
        if (typedWork != candidate.Scan.RoutePoints)
        {
            return Refuse("the bound routes hold " + I(typedWork) + " points and the seal's scan priced " + I(candidate.Scan.RoutePoints));
        }

        var slide = UsableArea.SlideImbalance(drawing, _original);
        // Only the imbalance and rectangle fields are replaced; the rest of the raw key is kept as
        // sealed.
        var key = candidate.RawKey with { Imbalance = slide, Rectangle = _rectangle.Index };
        var incumbent = _incumbent;
        bool? beats = incumbent is null ? null : key.CompareTo(incumbent) < 0;
        // The last argument keeps the incumbent only when this key is known not to beat it; with
        // no incumbent it is this key.
        return new SealFinalization(
            sealCost, price, reserve, true, null, candidate, key, slide, beats, beats == false ? _incumbent : key);
    }

    /// <summary>Checks the published departure sidecar against the profile, the setting and the certified length.</summary>
    private static string? Departure(SealedCandidate c, ValidatedDrawing certificate)
    {
        Dyadic typed = default;
        float certified = certificate.DepartureLength;
        // Exact float equality, so the published length must be the very same binary32 value the
        // certificate holds.
        if (c.DepartureLength != certified)
        {
            return "the published departure length " + F(c.DepartureLength)
                + " is not the certified " + F(certified);
        }

        // The certified float must convert to a Dyadic, and that value must equal the drawing's
        // typed length.
        if (!Dyadic.TryFromBinary32(certified, out typed) || typed != c.Drawing.DepartureLength)
        {
            return "the typed departure length " + c.Drawing.DepartureLength.ToFractionString()
                + " is not the certified " + F(certified);
        }

        string? profile = null;
        string? convention = null;
        float? length = null;
        try
        {
            // The reader is given the whole sidecar at once, so malformed or cut-off JSON raises a
            // JsonException, which is turned into a refusal below.
            var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(c.Drawing.DepartureJson));
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                return "the departure sidecar is not a JSON object";
            }

            // The loop stops at the first token that is not a member name, which in an object with
            // no nesting is its closing brace.
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                var name = reader.GetString() ?? "";
                if (!reader.Read())
                {
                    return "the departure sidecar ends inside its member " + name;
                }

                switch (name)
                {
                    case "profile" when profile is null && reader.TokenType == JsonTokenType.String:
                        profile = reader.GetString();
                        break;
                    // Each member is taken at most once and only with the right token type. A
                    // number that does not fit a float, such as 1e50, fails TryGetSingle and falls
                    // to the refusal.
                    case "departureLength" when length is null && reader.TokenType == JsonTokenType.Number && reader.TryGetSingle(out var value):
                        length = value;
                        break;
                    case "convention" when convention is null && reader.TokenType == JsonTokenType.String:
                        convention = reader.GetString();
                        break;
                    default:
                        return "the departure sidecar holds an unknown, repeated or malformed member " + name;
                }
            }

            // After the closing brace no further token may follow, so a second top-level value is
            // refused.
            if (reader.TokenType != JsonTokenType.EndObject || reader.Read())
            {
                return "the departure sidecar holds more than one object";
            }
        }
        catch (JsonException exception)
        {
            return "the departure sidecar is not JSON: " + exception.Message;
        }

        // Under the V45R4 convention the sidecar must leave out its convention member; under any
        // other convention it must state the certificate's convention.
        var stated = certificate.ConventionKind == DrawingConvention.V45R4 ? (string?)null : certificate.Convention;
        // A missing profile or length stays null here and so fails this comparison.
        if (!string.Equals(profile, "drawing-convention-v4.5-r4", StringComparison.Ordinal)
            || length != certified
            || !string.Equals(convention, stated, StringComparison.Ordinal))
        {
            return "the departure sidecar states profile " + (profile ?? "none") + ", D " + (length is { } l ? F(l) : "none")
                + " and convention " + (convention ?? "none") + ", not drawing-convention-v4.5-r4, D " + F(certified)
                + " and " + (stated ?? "none");
        }

        return null;
    }

    /// <summary>
    /// Checks the typed drawing against the drawing the certificate read, value by value, each
    /// figure and route point charged one unit of the allowance; the work reported is the route
    /// points walked.
    /// </summary>
    private static string? Typed(MaterializedDrawing drawing, Torsavan.Layout.Validation.FinalDrawing certified, long allowance, out long points)
    {
        points = 0;
        long spent = 0;
        // Counts are compared first, so each loop below meets one typed figure for each certified
        // one.
        if (drawing.Nodes.Length != certified.Nodes.Length || drawing.Lanes.Length != certified.Lanes.Length
            || drawing.Routes.Length != certified.Routes.Length || drawing.Labels.Length != certified.Labels.Length)
            return "the typed drawing holds " + Counts(drawing.Nodes.Length, drawing.Lanes.Length, drawing.Routes.Length, drawing.Labels.Length)
                + ", the certified one " + Counts(certified.Nodes.Length, certified.Lanes.Length, certified.Routes.Length, certified.Labels.Length);
        // Increments before the test, so an allowance of N admits exactly N charged steps and
        // refuses step N+1.
        string? Over() => ++spent > allowance ? "the typed check ran past its allowance of " + I(allowance) : null;

        // Certified figures are looked up by id with ordinal comparison; a duplicate certified id
        // makes ToDictionary throw, not return a refusal.
        var nodes = certified.Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
        foreach (var n in drawing.Nodes)
        {
            if (Over() is { } over) return over;
            if (!nodes.TryGetValue(n.Id.Value, out var c) || !Box(n.Box, c.X, c.Y, c.Width, c.Height)
                || !Exact(n.FontPt, c.FontPt) || n.LineCount != c.LineCount)
                return "the typed node " + n.Id.Value + " is not the certified one";
        }

        var lanes = certified.Lanes.ToDictionary(l => l.Id, StringComparer.Ordinal);
        foreach (var l in drawing.Lanes)
        {
            if (Over() is { } over) return over;
            // A header band must be present on both sides or on neither; when both have one, its
            // box and font must also match.
            if (!lanes.TryGetValue(l.Id.Value, out var c) || !Box(l.Bounds, c.X, c.Y, c.Width, c.Height)
                || l.Header.HasValue != c.HeaderBand.HasValue
                || l.Header is { } h && c.HeaderBand is { } band && !Box(h, band.X, band.Y, band.Width, band.Height)
                || l.HeaderFontPt.HasValue != c.HeaderFontPt.HasValue
                || l.HeaderFontPt is { } font && c.HeaderFontPt is { } certifiedFont && !Exact(font, certifiedFont))
                return "the typed lane " + l.Id.Value + " is not the certified one";
        }

        var routes = certified.Routes.ToDictionary(r => r.EdgeId, StringComparer.Ordinal);
        foreach (var r in drawing.Routes)
        {
            if (Over() is { } over) return over;
            if (!routes.TryGetValue(r.Id.Value, out var c) || r.From.Value != c.FromNode || r.To.Value != c.ToNode
                || r.Points.Length != c.Points.Length)
                return "the typed route " + r.Id.Value + " is not the certified one";
            for (var i = 0; i < r.Points.Length; i++)
            {
                // Counted before the allowance check, so the reported total includes a point that
                // then runs past the allowance.
                points++;
                if (Over() is { } overPoint) return overPoint;
                // Coordinates are compared with float equality, so a NaN coordinate never matches.
                if (r.Points[i].X != c.Points[i].X || r.Points[i].Y != c.Points[i].Y)
                    return "the typed route " + r.Id.Value + " leaves the certified point " + I(i);
            }
        }

        // Labels are keyed by their edge id, the same key the routes use.
        var labels = certified.Labels.ToDictionary(l => l.EdgeId, StringComparer.Ordinal);
        foreach (var l in drawing.Labels)
        {
            if (Over() is { } over) return over;
            if (!labels.TryGetValue(l.Id.Value, out var c) || !Box(l.Box, c.X, c.Y, c.Width, c.Height) || !Exact(l.FontPt, c.FontPt))
                return "the typed label " + l.Id.Value + " is not the certified one";
        }

        return null;
    }

    private static bool Box(Box32 b, float x, float y, float width, float height) =>
        b.X == x && b.Y == y && b.Width == width && b.Height == height;

    /// <summary>
    /// False when the certified float cannot be turned into a Dyadic, so such a value never
    /// matches.
    /// </summary>
    private static bool Exact(Dyadic typed, float certified) =>
        Dyadic.TryFromBinary32(certified, out var d) && d == typed;

    private static string Counts(int nodes, int lanes, int routes, int labels) =>
        I(nodes) + " nodes, " + I(lanes) + " lanes, " + I(routes) + " routes and " + I(labels) + " labels";

    private static string I(long v) => v.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// The "R" format prints a float that reads back to the same value, whatever the current
    /// culture.
    /// </summary>
    private static string F(float v) => v.ToString("R", CultureInfo.InvariantCulture);
}
