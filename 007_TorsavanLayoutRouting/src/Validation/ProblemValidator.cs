/*
 * Checks a routing problem pass by pass and returns the first failure as a ValidationFailure, or
 * null when every pass succeeds. Validate builds a fresh Run, and its Execute chains the passes
 * with ??, so a pass starts only after all earlier passes have returned null. Each pass can
 * therefore rely on what the earlier ones proved: references non-null, arrays non-default,
 * identities non-empty, enum values defined, floats finite, then the geometric, reference and
 * graph rules. As the passes run they fill lookups and index tables for lanes, nodes, fixed
 * routes, band signs and forms, and edge endpoints, which later passes read instead of rebuilding.
 * Work is charged to the MeterGate through Charge, AdmitBulk and Tick as each pass proceeds.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Model;
using Torsavan.Layout.Routing.Preparation;

namespace Torsavan.Layout.Routing.Validation;

/// <summary>
/// Validates a router input in a fixed order and reports the first failure.
/// Every exact comparison runs in <see cref="RouterDyadic"/> after the input
/// <c>float</c> is widened; an input that cannot be represented (non-finite) is
/// reported earlier by the floating checks.
/// </summary>
internal static partial class ProblemValidator
{
    // ---- validation work counts ----

    private const long FloatTest = 1;
    /// <summary>
    /// Per-item unit counts charged to the gate. Each pass names its own constant at the call to
    /// Each, AdmitBulk or Charge, so changing one constant changes only the charge of the passes
    /// that use it. The constants play no part in any comparison.
    /// </summary>
    private const long IntCheck = 1;
    private const long DepartureUnits = 4;
    private const long PoolUnits = 10;
    private const long KeepoutUnits = 11;
    private const long BandUnits = 7;
    private const long LaneUnits = 10;
    private const long HeaderUnits = 7;
    private const long NodeUnits = 65;
    private const long RowCentreUnits = 8;
    private const long RowExtentUnits = 8;
    private const long RowGapUnits = 3;
    private const long LaneMemberUnits = 8;
    private const long LaneCentreUnits = 10;
    private const long FixedPointUnits = 7;
    private const long ReturnLanesUnits = 31;
    private const long LabelCrossBandUnits = 11;
    private const long FoldMembershipUnits = 9;
    private const long FixedLabelUnits = 7;
    private const long TriangleUnits = 21;
    private const long CanonicalTriangleUnits = 18;
    private const long EdgeUnits = 29;

    /// <summary>
    /// Both arguments are tested before any work is charged. Each call builds its own Run, so the
    /// tables one run fills are never seen by another problem's validation.
    /// </summary>
    public static ValidationFailure? Validate(RoutingProblem problem, MeterGate gate)
    {
        ArgumentNullException.ThrowIfNull(problem);
        ArgumentNullException.ThrowIfNull(gate);
        return new Run(problem, gate).Execute();
    }

    /// <summary>
    /// Declared static readonly rather than const because it includes the result of
    /// WorkUnits.ShapeBuild, and a constant expression cannot call a method. CheckArrowOwners
    /// charges it once per owner id when it compares a listed triangle with the shape derived from
    /// that owner's route.
    /// </summary>
    private static readonly long ArrowMatchUnits = 13 + WorkUnits.ShapeBuild(3) + 36 + 18;

    /// <summary>One validation run; holds the gate and the derived tables shared across passes.</summary>
    private sealed partial class Run
    {
        /// <summary>
        /// The problem under validation. Each pass reads it and none writes to it.
        /// </summary>
        private readonly RoutingProblem _p;
        /// <summary>
        /// The exact departure length, set by CheckDeparture. CheckEdges compares every present
        /// LabelSourceOffset against it, so CheckEdges must run after CheckDeparture.
        /// </summary>
        private RouterDyadic _departure;
        /// <summary>
        /// Built from the problem's flow direction at the start of CheckRows. CheckLaneCentres and
        /// LaneCross read its cross axis, so neither may run before CheckRows.
        /// </summary>
        private FlowFrame _frame;
        /// <summary>
        /// Lane id lookup, built in CheckLanesAndHeaders. The null! initialisers on the lookups are
        /// sound only because Execute's fixed order assigns each lookup before any later pass reads
        /// it.
        /// </summary>
        private OrdinalLookup _laneLookup = null!;
        /// <summary>
        /// Node id lookup, built in CheckNodes. CheckRows, CheckFixed and CheckEdges resolve node
        /// ids through it, and CheckCycle uses its OrderedPositions to number the graph's nodes.
        /// </summary>
        private OrdinalLookup _nodeLookup = null!;
        /// <summary>
        /// Fixed-route edge id lookup, built in CheckFixed. CheckArrowOwners resolves arrowhead
        /// owners through it, and CheckEdges uses it to reject free edges that reuse a fixed
        /// route's id.
        /// </summary>
        private OrdinalLookup _fixedLookup = null!;
        /// <summary>
        /// Sign of each band, indexed by the band's Index rather than by its position in Bands,
        /// filled by CheckBands. CheckRows reads it to orient row spacing, and FixedRouteBands
        /// reads it to classify fold turns.
        /// </summary>
        private int[] _bandSign = [];
        /// <summary>
        /// Boundary form of each band, indexed by band Index like _bandSign. FixedRouteBands passes
        /// the target band's form to the fold-turn classifier and names it in the failure text.
        /// </summary>
        private BoundaryForm[] _bandForm = [];
        /// <summary>
        /// Lane position of each node, indexed by node position, or -1 for a node without a lane.
        /// Filled in CheckNodes and read by CheckLaneCentres and by the label and return-lane
        /// checks in CheckEdges.
        /// </summary>
        private int[] _nodeLane = [];
        /// <summary>
        /// Node positions of each fixed route's From and To, indexed by route position. Filled in
        /// CheckFixed and read by FixedRouteBands and CheckCycle.
        /// </summary>
        private int[] _fixedFrom = [];
        private int[] _fixedTo = [];
        /// <summary>
        /// Node positions of each free edge's From and To, filled by CheckEdges. CheckCycle reads
        /// them, and it runs last, so every entry has been resolved by then.
        /// </summary>
        private int[] _edgeFrom = [];
        private int[] _edgeTo = [];

        public ValidationFailure? Execute()
        {
            // The order is load-bearing. Reference, identity, enum and float checks come first so
            // later passes can read fields and widen floats without guards. The tables are filled
            // in the order the passes need them: lane lookup before nodes, nodes before rows, rows
            // set the frame used by lane centres, fixed routes before free edges (which reject
            // fixed ids), and all endpoint tables before the cycle check.
            return
                CheckReferences() ?? CheckIdentities() ?? CheckEnums() ?? CheckFloats()
                ?? CheckDeparture() ?? CheckPool() ?? CheckKeepouts() ?? CheckBands()
                ?? CheckLanesAndHeaders() ?? CheckNodes() ?? CheckRows()
                ?? CheckLaneCentres() ?? CheckFixed() ?? CheckEdges() ?? CheckCycle();
        }

        private readonly MeterGate _gate;

        public Run(RoutingProblem problem, MeterGate gate)
        {
            _p = problem;
            _gate = gate;
        }

        /// <summary>
        /// Runs before any other pass, so nothing here may assume a field is set. Each array's
        /// IsDefault is tested before Each walks it, because reading the length of a default
        /// ImmutableArray throws. The problem's Identity is tested first, then each array in turn,
        /// then the fixed aggregate.
        /// </summary>
        private ValidationFailure? CheckReferences()
        {
            RoutingProblem p = _p;
            _gate.Charge(FloatTest);
            if (p.Identity is null)
            {
                return Fail("NullValue", null, $"Problem field Identity is null.");
            }

            ValidationFailure? findingValue;
            // The assignment inside each condition keeps the failing result so one return can
            // report it. Arrays are visited in this fixed order. If both a keep-out and a lane are
            // null, the reported failure is "Keepouts[i] is null", because keep-outs come first.
            if ((findingValue = DefaultArray(p.Keepouts.IsDefault, "Keepouts")) is not null
                || (findingValue = Each(p.Keepouts, FloatTest, (k, i) =>
                    k is null
                        ? Fail("NullValue", null, $"Keepouts[{i}] is null.")
                        : k.Id is null ? Fail("NullValue", null, $"Keepouts[{i}] field Id is null.") : null)) is not null
                || (findingValue = DefaultArray(p.Lanes.IsDefault, "Lanes")) is not null
                || (findingValue = Each(p.Lanes, FloatTest, (l, i) =>
                    l is null
                        ? Fail("NullValue", null, $"Lanes[{i}] is null.")
                        : l.Id is null ? Fail("NullValue", null, $"Lanes[{i}] field Id is null.") : null)) is not null
                || (findingValue = DefaultArray(p.HeaderBands.IsDefault, "HeaderBands")) is not null
                || (findingValue = Each(p.HeaderBands, FloatTest, (h, i) =>
                    h is null
                        ? Fail("NullValue", null, $"HeaderBands[{i}] is null.")
                        : h.LaneId is null ? Fail("NullValue", null, $"HeaderBands[{i}] field LaneId is null.") : null)) is not null
                || (findingValue = DefaultArray(p.Bands.IsDefault, "Bands")) is not null
                || (findingValue = Each(p.Bands, FloatTest, (b, i) =>
                    b is null ? Fail("NullValue", null, $"Bands[{i}] is null.") : null)) is not null
                || (findingValue = DefaultArray(p.Rows.IsDefault, "Rows")) is not null
                || (findingValue = Each(p.Rows, FloatTest, RowTableReferences)) is not null
                || (findingValue = DefaultArray(p.Nodes.IsDefault, "Nodes")) is not null
                || (findingValue = Each(p.Nodes, FloatTest, (n, i) =>
                    n is null
                        ? Fail("NullValue", null, $"Nodes[{i}] is null.")
                        : n.Id is null ? Fail("NullValue", null, $"Nodes[{i}] field Id is null.") : null)) is not null
                || (findingValue = DefaultArray(p.Edges.IsDefault, "Edges")) is not null
                || (findingValue = Each(p.Edges, FloatTest, EdgeReferences)) is not null)
            {
                // Reached on the first failure found in the top-level arrays. The fixed aggregate
                // is then not examined at all.
                return findingValue;
            }

            // The fixed aggregate is checked only after every top-level array has passed, so its
            // failures are reported after any top-level failure.
            return FixedReferences();
        }

        /// <summary>
        /// Descends three levels, checking the table, its Rows array, each row array and each id,
        /// in that order, and stops at the first problem. A null third id in the first row of the
        /// second table is reported as "Rows[1].Rows[0][2] is null".
        /// </summary>
        private ValidationFailure? RowTableReferences(BandRows table, int t)
        {
            if (table is null)
            {
                return Fail("NullValue", null, $"Rows[{t}] is null.");
            }

            if (table.Rows.IsDefault)
            {
                return Fail("DefaultArray", null, $"Rows[{t}] field Rows is a default array.");
            }

            // Each row is tested for a default array before its ids are walked, since a default
            // row array cannot be iterated.
            return Each(table.Rows, FloatTest, (row, r) => row.IsDefault
                ? Fail("DefaultArray", null, $"Rows[{t}].Rows[{r}] is a default array.")
                : Each(row, FloatTest, (id, k) =>
                    id is null ? Fail("NullValue", null, $"Rows[{t}].Rows[{r}][{k}] is null.") : null));
        }

        /// <summary>
        /// Checks the edge itself, then Id, then From, To and PortPairs, in that order. Only the Id
        /// test and later ones can name the edge.
        /// </summary>
        private ValidationFailure? EdgeReferences(RouterEdge edge, int i)
        {
            if (edge is null)
            {
                return Fail("NullValue", null, $"Edges[{i}] is null.");
            }

            if (edge.Id is null)
            {
                return Fail("NullValue", null, $"Edges[{i}] field Id is null.");
            }

            // Emptiness is not checked until CheckIdentities. EdgeIdOf therefore turns an empty Id
            // into null, so failures from this point carry either a real edge id or none, never an
            // empty string.
            string? edgeId = EdgeIdOf(edge);
            if (edge.From is null)
            {
                return Fail("NullValue", edgeId, $"Edge '{edge.Id}' field From is null.");
            }

            if (edge.To is null)
            {
                return Fail("NullValue", edgeId, $"Edge '{edge.Id}' field To is null.");
            }

            if (edge.PortPairs.IsDefault)
            {
                return Fail("DefaultArray", edgeId, $"Edge '{edge.Id}' field PortPairs is a default array.");
            }

            return null;
        }

        /// <summary>
        /// The fixed aggregate's own null and Identity tests come first. Then come its four arrays,
        /// each tested for a default array before its elements are walked: routes, labels,
        /// arrowheads, occupied ports.
        /// </summary>
        private ValidationFailure? FixedReferences()
        {
            FixedAggregate fixedAggregate = _p.Fixed;
            _gate.Charge(FloatTest);
            if (fixedAggregate is null)
            {
                return Fail("NullValue", null, $"Problem field Fixed is null.");
            }

            if (fixedAggregate.Identity is null)
            {
                return Fail("NullValue", null, $"Fixed field Identity is null.");
            }

            ValidationFailure? findingValue;
            if ((findingValue = DefaultArray(fixedAggregate.Routes.IsDefault, "Fixed.Routes")) is not null
                || (findingValue = Each(fixedAggregate.Routes, FloatTest, (r, i) =>
                    r is null
                        ? Fail("NullValue", null, $"Fixed.Routes[{i}] is null.")
                        : r.EdgeId is null ? Fail("NullValue", null, $"Fixed.Routes[{i}] field EdgeId is null.")
                        : r.From is null ? Fail("NullValue", null, $"Fixed.Routes[{i}] field From is null.")
                        : r.To is null ? Fail("NullValue", null, $"Fixed.Routes[{i}] field To is null.")
                        : r.Points.IsDefault ? Fail("DefaultArray", null, $"Fixed.Routes[{i}] field Points is a default array.")
                        : null)) is not null
                || (findingValue = DefaultArray(fixedAggregate.Labels.IsDefault, "Fixed.Labels")) is not null
                || (findingValue = Each(fixedAggregate.Labels, FloatTest, (l, i) =>
                    l is null
                        ? Fail("NullValue", null, $"Fixed.Labels[{i}] is null.")
                        : l.EdgeId is null ? Fail("NullValue", null, $"Fixed.Labels[{i}] field EdgeId is null.") : null)) is not null
                || (findingValue = DefaultArray(fixedAggregate.Arrowheads.IsDefault, "Fixed.Arrowheads")) is not null
                || (findingValue = Each(fixedAggregate.Arrowheads, FloatTest, (a, i) =>
                {
                    // An arrowhead is checked in the order object, EdgeIds array, each EdgeIds
                    // entry, then Triangle, so the element test of a default EdgeIds array is
                    // never reached.
                    if (a is null)
                    {
                        return Fail("NullValue", null, $"Fixed.Arrowheads[{i}] is null.");
                    }

                    ValidationFailure? v;
                    if ((v = a.EdgeIds.IsDefault
                        ? Fail("DefaultArray", null, $"Fixed.Arrowheads[{i}] field EdgeIds is a default array.")
                        : Each(a.EdgeIds, FloatTest, (id, k) =>
                            id is null ? Fail("NullValue", null, $"Fixed.Arrowheads[{i}].EdgeIds[{k}] is null.") : null)) is not null)
                    {
                        return v;
                    }

                    if (a.Triangle.IsDefault)
                    {
                        return Fail("DefaultArray", null, $"Fixed.Arrowheads[{i}] field Triangle is a default array.");
                    }

                    return null;
                })) is not null
                    || (findingValue = DefaultArray(fixedAggregate.OccupiedPorts.IsDefault, "Fixed.OccupiedPorts")) is not null
                    || (findingValue = Each(fixedAggregate.OccupiedPorts, FloatTest, (o, i) =>
                        o is null
                            ? Fail("NullValue", null, $"Fixed.OccupiedPorts[{i}] is null.")
                            : o.NodeId is null ? Fail("NullValue", null, $"Fixed.OccupiedPorts[{i}] field NodeId is null.")
                            : o.EdgeId is null ? Fail("NullValue", null, $"Fixed.OccupiedPorts[{i}] field EdgeId is null.")
                            : null)) is not null)
            {
                return findingValue;
            }

            return null;
        }

        /// <summary>
        /// Shared by the top-level and fixed arrays. The field argument carries the path, such as
        /// "Fixed.Routes", so one message form serves both.
        /// </summary>
        private ValidationFailure? DefaultArray(bool isDefault, string field) =>
            isDefault ? Fail("DefaultArray", null, $"Problem field {field} is a default array.") : null;

        /// <summary>
        /// Every reference test has passed, so each string read here is non-null and every array
        /// can be walked. A node's Lane is optional: null means a lane-free node, and only a
        /// present Lane is tested for emptiness. The chain reports the first empty id in the order
        /// problem, fixed aggregate, keep-outs, lanes, headers, rows, nodes, edges, then the fixed
        /// arrays.
        /// </summary>
        private ValidationFailure? CheckIdentities()
        {
            RoutingProblem p = _p;
            if (IsEmpty(p.Identity))
            {
                return Fail("EmptyIdentity", null, $"Problem field Identity is empty.");
            }

            if (IsEmpty(p.Fixed.Identity))
            {
                return Fail("EmptyIdentity", null, $"Fixed field Identity is empty.");
            }

            // Nested Each calls walk tables, rows and ids, so an empty id deep in the rows is
            // reported with all three indices. An edge is checked Id first, and only then From and
            // To, so an edge with an empty Id and an empty From reports the Id.
            return Each(p.Keepouts, IntCheck, (k, i) => IsEmpty(k.Id) ? Fail("EmptyIdentity", null, $"Keepouts[{i}] field Id is empty.") : null)
                ?? Each(p.Lanes, IntCheck, (l, i) => IsEmpty(l.Id) ? Fail("EmptyIdentity", null, $"Lanes[{i}] field Id is empty.") : null)
                ?? Each(p.HeaderBands, IntCheck, (h, i) => IsEmpty(h.LaneId) ? Fail("EmptyIdentity", null, $"HeaderBands[{i}] field LaneId is empty.") : null)
                ?? Each(p.Rows, IntCheck, (table, t) => Each(table.Rows, IntCheck, (row, r) => Each(row, IntCheck, (id, k) => IsEmpty(id) ? Fail("EmptyIdentity", null, $"Rows[{t}].Rows[{r}][{k}] is empty.") : null)))
                ?? Each(p.Nodes, IntCheck, (n, i) => IsEmpty(n.Id) ? Fail("EmptyIdentity", null, $"Nodes[{i}] field Id is empty.") : n.Lane is { } lane && IsEmpty(lane) ? Fail("EmptyIdentity", null, $"Node '{n.Id}' field Lane is empty.") : null)
                ?? Each(p.Edges, IntCheck, (e, i) => IsEmpty(e.Id) ? Fail("EmptyIdentity", null, $"Edges[{i}] field Id is empty.") : IsEmpty(e.From) ? Fail("EmptyIdentity", e.Id, $"Edge '{e.Id}' field From is empty.") : IsEmpty(e.To) ? Fail("EmptyIdentity", e.Id, $"Edge '{e.Id}' field To is empty.") : null)
                ?? Each(p.Fixed.Routes, IntCheck, (r, i) => IsEmpty(r.EdgeId) ? Fail("EmptyIdentity", null, $"Fixed.Routes[{i}] field EdgeId is empty.") : IsEmpty(r.From) ? Fail("EmptyIdentity", null, $"Fixed route '{r.EdgeId}' field From is empty.") : IsEmpty(r.To) ? Fail("EmptyIdentity", null, $"Fixed route '{r.EdgeId}' field To is empty.") : null)
                ?? Each(p.Fixed.Labels, IntCheck, (l, i) => IsEmpty(l.EdgeId) ? Fail("EmptyIdentity", null, $"Fixed.Labels[{i}] field EdgeId is empty.") : null)
                ?? Each(p.Fixed.Arrowheads, IntCheck, (a, i) => Each(a.EdgeIds, IntCheck, (id, k) => IsEmpty(id) ? Fail("EmptyIdentity", null, $"Fixed.Arrowheads[{i}].EdgeIds[{k}] is empty.") : null))
                ?? Each(p.Fixed.OccupiedPorts, IntCheck, (o, i) => IsEmpty(o.NodeId) ? Fail("EmptyIdentity", null, $"Fixed.OccupiedPorts[{i}] field NodeId is empty.") : IsEmpty(o.EdgeId) ? Fail("EmptyIdentity", null, $"Fixed.OccupiedPorts[{i}] field EdgeId is empty.") : null);
        }

        /// <summary>
        /// Tells whether an identity string is empty, charging the identity check first.
        /// </summary>
        private bool IsEmpty(string id)
        {
            // The charge scales with the string's length even though only the zero-length test
            // decides the result.
            _gate.Charge(WorkUnits.StringScan(id.Length));
            return id.Length == 0;
        }

        /// <summary>
        /// Each enum is tested against the full list of its named members, so a value cast from an
        /// integer outside that list, such as a Flow of 9, fails. The message prints the integer
        /// because an undefined value has no name. Sides of port pairs, fixed routes and occupied
        /// ports are tested through AxisExtensions.IsDefinedSide.
        /// </summary>
        private ValidationFailure? CheckEnums()
        {
            RoutingProblem p = _p;
            _gate.Charge(FloatTest);
            if (p.Flow is not (FlowDirection.TopDown or FlowDirection.BottomUp or FlowDirection.LeftRight or FlowDirection.RightLeft))
            {
                return Fail("UnknownEnumValue", null, $"Problem field Flow has undefined value {(int)p.Flow}.");
            }

            // Bands are tested before edge port pairs, and port pairs before fixed route sides. A
            // port pair's From side is tested before its To side, so a pair with both undefined
            // reports From.
            return Each(p.Bands, FloatTest, (b, i) => b.Form is not (BoundaryForm.None or BoundaryForm.Serpentine or BoundaryForm.Staircase or BoundaryForm.Newspaper)
                    ? Fail("UnknownEnumValue", null, $"Bands[{i}] field Form has undefined value {(int)b.Form}.")
                    : null)
                ?? Each(p.Edges, FloatTest, (e, i) => Each(e.PortPairs, FloatTest, (pair, k) =>
                    !AxisExtensions.IsDefinedSide(pair.From)
                        ? Fail("UnknownEnumValue", e.Id, $"Edge '{e.Id}' PortPairs[{k}].From has undefined value {(int)pair.From}.")
                        : !AxisExtensions.IsDefinedSide(pair.To)
                            ? Fail("UnknownEnumValue", e.Id, $"Edge '{e.Id}' PortPairs[{k}].To has undefined value {(int)pair.To}.")
                            : null))
                ?? Each(p.Fixed.Routes, FloatTest, (r, i) => !AxisExtensions.IsDefinedSide(r.FromSide)
                    ? Fail("UnknownEnumValue", null, $"Fixed route '{r.EdgeId}' field FromSide has undefined value {(int)r.FromSide}.")
                    : !AxisExtensions.IsDefinedSide(r.ToSide)
                        ? Fail("UnknownEnumValue", null, $"Fixed route '{r.EdgeId}' field ToSide has undefined value {(int)r.ToSide}.")
                        : null)
                ?? Each(p.Fixed.OccupiedPorts, FloatTest, (o, i) => !AxisExtensions.IsDefinedSide(o.Side)
                    ? Fail("UnknownEnumValue", null, $"Fixed.OccupiedPorts[{i}] field Side has undefined value {(int)o.Side}.")
                    : o.Use is not (PortUse.Exit or PortUse.Entry)
                        ? Fail("UnknownEnumValue", null, $"Fixed.OccupiedPorts[{i}] field Use has undefined value {(int)o.Use}.")
                        : null);
        }

        /// <summary>
        /// Every float is tested for finiteness before any pass converts it with D. The reported
        /// field is the first non-finite one in a fixed order: departure length, pool, keep-outs,
        /// lanes (bounds then HeaderMinimum), headers, nodes (box then ports Left, Right, Top,
        /// Bottom), edges, fixed route points, labels and triangle points.
        /// </summary>
        private ValidationFailure? CheckFloats()
        {
            RoutingProblem p = _p;
            _gate.Charge(MeterGate.Add(FloatTest, FloatTest * 5));
            if (!float.IsFinite(p.DepartureLength))
            {
                return Fail("NonFiniteNumber", null, $"Problem field DepartureLength is not finite.");
            }

            string? field = RectField(p.Pool);
            if (field is not null)
            {
                return Fail("NonFiniteNumber", null, $"Problem field Pool.{field} is not finite.");
            }

            return Each(p.Keepouts, FloatTest * 5, (k, i) =>
            {
                string? f = RectField(k.Bounds);
                return f is null ? null : Fail("NonFiniteNumber", null, $"Keep-out '{k.Id}' field Bounds.{f} is not finite.");
            })
                ?? Each(p.Lanes, FloatTest * 4 + FloatTest * 2, (l, i) =>
                {
                    string? f = BoxField(l.Bounds);
                    if (f is not null)
                    {
                        return Fail("NonFiniteNumber", null, $"Lane '{l.Id}' field Bounds.{f} is not finite.");
                    }

                    return float.IsFinite(l.HeaderMinimum)
                        ? null
                        : Fail("NonFiniteNumber", null, $"Lane '{l.Id}' field HeaderMinimum is not finite.");
                })
                ?? Each(p.HeaderBands, FloatTest * 5, (h, i) =>
                {
                    string? f = BoxField(h.Bounds);
                    return f is null ? null : Fail("NonFiniteNumber", null, $"HeaderBands[{i}] field Bounds.{f} is not finite.");
                })
                ?? Each(p.Nodes, FloatTest * 13, (n, i) =>
                {
                    string? f = BoxField(n.Box);
                    if (f is not null)
                    {
                        return Fail("NonFiniteNumber", null, $"Node '{n.Id}' field Box.{f} is not finite.");
                    }

                    // The ?? chain stops at the first port with a non-finite ordinate, so only one
                    // port name reaches the message.
                    string? p2 = PointField(n.Left, "Left") ?? PointField(n.Right, "Right") ?? PointField(n.Top, "Top") ?? PointField(n.Bottom, "Bottom");
                    return p2 is null ? null : Fail("NonFiniteNumber", null, $"Node '{n.Id}' field {p2} is not finite.");
                })
                ?? Each(p.Edges, FloatTest * 5 + IntCheck * 5, (e, i) =>
                {
                    string? f = EdgeFloatField(e);
                    return f is null ? null : Fail("NonFiniteNumber", e.Id, $"Edge '{e.Id}' field {f} is not finite.");
                })
                ?? Each(p.Fixed.Routes, FloatTest, (r, i) =>
                    Each(r.Points, FloatTest * 3, (pt, k) =>
                    {
                        // The index is formatted with the invariant culture, so a field name such
                        // as "Points[3].Y" does not depend on the thread's culture.
                        string? names = PointField(pt, "Points[" + k.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]");
                        return names is null ? null : Fail("NonFiniteNumber", null, $"Fixed route '{r.EdgeId}' field {names} is not finite.");
                    }))
                ?? Each(p.Fixed.Labels, FloatTest * 4 + FloatTest, (l, i) =>
                {
                    string? f = BoxField(l.Box);
                    return f is null ? null : Fail("NonFiniteNumber", null, $"Fixed.Labels[{i}] field Box.{f} is not finite.");
                })
                ?? Each(p.Fixed.Arrowheads, FloatTest, (a, i) =>
                    Each(a.Triangle, FloatTest * 3, (pt, k) =>
                    {
                        string? names = PointField(pt, "Triangle[" + k.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]");
                        return names is null ? null : Fail("NonFiniteNumber", null, $"Fixed.Arrowheads[{i}] field {names} is not finite.");
                    }));
        }

        /// <summary>The first non-finite field of a rectangle read as min,max ordinates.</summary>
        private static string? RectField(Rect r)
        {
            // The fields are tested in the order MinX, MinY, MaxX, MaxY. A rectangle whose MinY
            // and MaxX are both infinite reports "MinY".
            if (!float.IsFinite(r.MinX))
            {
                return "MinX";
            }

            if (!float.IsFinite(r.MinY))
            {
                return "MinY";
            }

            if (!float.IsFinite(r.MaxX))
            {
                return "MaxX";
            }

            return !float.IsFinite(r.MaxY) ? "MaxY" : null;
        }

        /// <summary>The first non-finite field of a box and its four fields.</summary>
        private static string? BoxField(Box b)
        {
            // Tests X, Y, Width, Height in that order and returns the name of the first that
            // fails. Callers prefix it with their own path, such as "Bounds." or "Box.".
            if (!float.IsFinite(b.X))
            {
                return "X";
            }

            if (!float.IsFinite(b.Y))
            {
                return "Y";
            }

            if (!float.IsFinite(b.Width))
            {
                return "Width";
            }

            return !float.IsFinite(b.Height) ? "Height" : null;
        }

        /// <summary>The first non-finite field of a point.</summary>
        private static string? PointField(Point pt, string name)
        {
            // The caller's name is prefixed to the ordinate, so a non-finite Y of the third
            // triangle point reads "Triangle[2].Y".
            if (!float.IsFinite(pt.X))
            {
                return name + ".X";
            }

            return !float.IsFinite(pt.Y) ? name + ".Y" : null;
        }

        /// <summary>
        /// The first non-finite float field of a free edge: its label size, its label
        /// cross-band extent, its label source offset, and the return-lane extents.
        /// </summary>
        private static string? EdgeFloatField(RouterEdge e)
        {
            // Optional parts are tested only when present. A missing label, cross band, source
            // offset or return-lane set counts as finite.
            if (e.Label is { } label)
            {
                if (!float.IsFinite(label.Width))
                {
                    return "Label.Width";
                }

                if (!float.IsFinite(label.Height))
                {
                    return "Label.Height";
                }
            }

            if (e.LabelCrossBand is { } labelCrossBand)
            {
                var labelCrossBandField = IntervalField(labelCrossBand);
                if (labelCrossBandField is not null)
                {
                    return "LabelCrossBand." + labelCrossBandField;
                }
            }

            if (e.LabelSourceOffset is { } labelSourceOffset && !float.IsFinite(labelSourceOffset))
            {
                return "LabelSourceOffset";
            }

            if (e.ReturnLanes is { } rl)
            {
                var sourceField = IntervalField(rl.Source);
                if (sourceField is not null)
                {
                    return "ReturnLanes.Source." + sourceField;
                }

                // The target extent is optional within a return-lane set, so only a present Target
                // is tested. The Source extent is always tested.
                if (rl.Target is { } target)
                {
                    var targetField = IntervalField(target);
                    if (targetField is not null)
                    {
                        return "ReturnLanes.Target." + targetField;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The first non-finite endpoint of an exact extent, writing only the field
        /// name into the failure rather than the endpoint's ordinates.
        /// </summary>
        private static string? IntervalField(Interval interval)
        {
            // Returns the field name alone because finiteness, not the value, is what fails.
            // Callers prefix it with their path.
            if (!float.IsFinite(interval.Low))
            {
                return "Low";
            }

            return !float.IsFinite(interval.High) ? "High" : null;
        }

        /// <summary>
        /// The comparison is exact after widening to RouterDyadic, with no tolerance. A
        /// DepartureLength of 14.0f or 8.0f passes. Any nearby float such as 13.999999f fails,
        /// because it widens to a different dyadic value.
        /// </summary>
        private ValidationFailure? CheckDeparture()
        {
            _gate.Charge(DepartureUnits);
            _departure = RouterDyadic.FromFloat(_p.DepartureLength);
            if (_departure != RouterDyadic.FromInt(14) && _departure != RouterDyadic.FromInt(8))
            {
                return Fail("InvalidDepartureLength", null, $"Problem field DepartureLength is {_p.DepartureLength}; it must be exactly 14 or 8.");
            }

            return null;
        }

        /// <summary>
        /// The negated strict comparisons reject equal ordinates as well as reversed ones. A pool
        /// with MinX = MaxX = 0 has zero width and fails. All four values are already known to be
        /// finite.
        /// </summary>
        private ValidationFailure? CheckPool()
        {
            _gate.Charge(PoolUnits);
            Rect pool = _p.Pool;
            if (!(D(pool.MinX) < D(pool.MaxX)) || !(D(pool.MinY) < D(pool.MaxY)))
            {
                return Fail("InvalidPool", null, $"Problem field Pool must have MinX < MaxX and MinY < MaxY (positive area).");
            }

            return null;
        }

        /// <summary>
        /// Keep-outs use &lt;=, so a zero-width or zero-height keep-out is accepted, while a
        /// minimum above its maximum fails. The bounds of every keep-out are checked before
        /// duplicate ids are looked for, so an inverted keep-out is reported even when a duplicate
        /// id comes earlier.
        /// </summary>
        private ValidationFailure? CheckKeepouts()
        {
            ImmutableArray<Keepout> keepouts = _p.Keepouts;
            ValidationFailure? finding = Each(keepouts, KeepoutUnits, (k, i) =>
                !(D(k.Bounds.MinX) <= D(k.Bounds.MaxX)) || !(D(k.Bounds.MinY) <= D(k.Bounds.MaxY))
                    ? Fail("InvalidKeepout", null, $"Keep-out '{k.Id}' field Bounds has a minimum above its maximum.")
                    : null);
            if (finding is not null)
            {
                return finding;
            }

            // The lookup built here is used only to find the first duplicate id and is not kept.
            // Keep-out ids are not referenced by any later pass.
            string? duplicateId = OrdinalLookup
                .Build(_gate, CollectIds(keepouts, k => k.Id))
                .FirstDuplicate(_gate);
            return duplicateId is null ? null : Fail("DuplicateId", null, $"Keep-out ID '{duplicateId}' occurs more than once.");
        }

        /// <summary>
        /// Checks that bands form an index sequence 0..count-1 and that band 0 has Sign +1 and Form
        /// None. Every later band must have a boundary form, and its sign must follow from its
        /// predecessor's sign and its own form. Fills _bandSign and _bandForm by band index for
        /// later passes.
        /// </summary>
        private ValidationFailure? CheckBands()
        {
            ImmutableArray<FoldBand> bands = _p.Bands;
            int count = bands.Length;

            // One emptiness test.
            _gate.Charge(FloatTest);
            if (count == 0)
            {
                // An empty Bands array fails outright. The node band range check and row partition
                // in later passes rely on at least one band existing.
                return Fail("InvalidBands", null, $"Problem field Bands is empty; at least one band is required.");
            }

            _gate.Charge(count, IntCheck);
            // byIndex places each band in the slot given by its Index. A filled slot marks a
            // repeated index. Once count bands with distinct in-range indices are placed, every
            // slot is filled, so the walk below never meets a null slot.
            var byIndex = new FoldBand[count];
            ValidationFailure? indexing = Each(bands, BandUnits, (b, i) =>
            {
                if (b.Index < 0 || b.Index >= count)
                {
                    return Fail("InvalidBands", null, $"Bands[{i}] field Index is {b.Index}; indices must be 0..{count - 1}.");
                }

                if (byIndex[b.Index] is not null)
                {
                    return Fail("InvalidBands", null, $"Band index {b.Index} occurs more than once.");
                }

                if (b.Sign != 1 && b.Sign != -1)
                {
                    return Fail("InvalidBands", null, $"Band {b.Index} field Sign is {b.Sign}; it must be +1 or -1.");
                }

                byIndex[b.Index] = b;
                return null;
            });
            if (indexing is not null)
            {
                return indexing;
            }

            _gate.Charge(MeterGate.Multiply(count, 2), IntCheck);
            _bandSign = new int[count];
            _bandForm = new BoundaryForm[count];
            var boundaryUnits = _gate.AdmitBulk(count, BandUnits);
            // Walks bands in index order, not array order, so each band is compared with its index
            // predecessor whatever order Bands lists them in.
            for (int index = 0; index < count; index++)
            {
                boundaryUnits.Tick();
                FoldBand band = byIndex[index];
                _bandSign[index] = band.Sign;
                _bandForm[index] = band.Form;
                if (index == 0)
                {
                    if (band.Sign != 1 || band.Form != BoundaryForm.None)
                    {
                        return Fail("InvalidBands", null, $"Band 0 must have Sign +1 and Form None.");
                    }

                    continue;
                }

                FoldBand previous = byIndex[index - 1];
                if (band.Form == BoundaryForm.None)
                {
                    return Fail("InvalidBands", null, $"Band {index} field Form is None; only band 0 has no boundary form.");
                }

                // A Serpentine boundary flips the sign and any other form keeps it. With band 0 at
                // +1, a Serpentine band 1 must be -1, and a Staircase band 2 after it must also be
                // -1.
                int required = band.Form == BoundaryForm.Serpentine ? -previous.Sign : previous.Sign;
                if (band.Sign != required)
                {
                    return Fail("InvalidBands", null, $"Band {index} field Sign is {band.Sign}; its {FormName(band.Form)} boundary requires {required}.");
                }
            }

            return null;
        }

        /// <summary>
        /// Lane ids are checked for duplicates before lane sizes, then header bands are resolved
        /// against the lane lookup, which stays in _laneLookup for CheckNodes. A header band may
        /// name any existing lane. Two headers naming the same lane are not rejected here.
        /// </summary>
        private ValidationFailure? CheckLanesAndHeaders()
        {
            ImmutableArray<RouterLane> lanes = _p.Lanes;
            _laneLookup = OrdinalLookup.Build(_gate, CollectIds(lanes, l => l.Id));
            string? duplicateLane = _laneLookup.FirstDuplicate(_gate);
            if (duplicateLane is not null)
            {
                return Fail("DuplicateId", null, $"Lane ID '{duplicateLane}' occurs more than once.");
            }

            ValidationFailure? finding = Each(lanes, LaneUnits, (l, i) =>
            {
                // The negated comparison rejects zero as well as negative sizes. A lane 0 wide
                // fails.
                if (!(D(l.Bounds.Width) > RouterDyadic.Zero) || !(D(l.Bounds.Height) > RouterDyadic.Zero))
                {
                    return Fail("NonPositiveSize", null, $"Lane '{l.Id}' field Bounds must have positive Width and Height.");
                }

                // HeaderMinimum may be zero. Only a negative value fails.
                return D(l.HeaderMinimum) < RouterDyadic.Zero
                    ? Fail("InvalidLaneHeaderMinimum", null, $"Lane '{l.Id}' field HeaderMinimum is {l.HeaderMinimum}; it must be nonnegative.")
                    : null;
            });
            if (finding is not null)
            {
                return finding;
            }

            return Each(_p.HeaderBands, HeaderUnits, (h, i) =>
            {
                if (_laneLookup.Find(_gate, h.LaneId) < 0)
                {
                    return Fail("UnknownReference", null, $"HeaderBands[{i}] field LaneId '{h.LaneId}' names no lane.");
                }

                return D(h.Bounds.Width) > RouterDyadic.Zero && D(h.Bounds.Height) > RouterDyadic.Zero
                    ? null
                    : Fail("InvalidHeader", null, $"Header of lane '{h.LaneId}' field Bounds must have positive Width and Height.");
            });
        }

        /// <summary>
        /// Checks node ids for duplicates, then checks each node in turn. The order is kind, lane
        /// reference, band range, positive box size, then port placement, and the first rule broken
        /// is reported. Records each node's lane position in _nodeLane as it goes.
        /// </summary>
        private ValidationFailure? CheckNodes()
        {
            ImmutableArray<RouterNode> nodes = _p.Nodes;
            _nodeLookup = OrdinalLookup.Build(_gate, CollectIds(nodes, n => n.Id));
            string? duplicateNode = _nodeLookup.FirstDuplicate(_gate);
            if (duplicateNode is not null)
            {
                return Fail("DuplicateId", null, $"Node ID '{duplicateNode}' occurs more than once.");
            }

            // One lane slot per node.
            _gate.Charge(nodes.Length, IntCheck);
            // Allocated after the duplicate check, so its positions match _nodeLookup's node
            // positions.
            _nodeLane = new int[nodes.Length];
            int bandCount = _p.Bands.Length;

            return Each(nodes, NodeUnits, (n, i) =>
            {
                // Kind is an integer here, not an enum. Any value other than 1, 2 or 3, including
                // 0, fails.
                if (n.Kind is not (1 or 2 or 3))
                {
                    return Fail("UnsupportedNodeKind", null, $"Node '{n.Id}' field Kind is {n.Kind}; only kinds 1, 2 and 3 are supported.");
                }

                // -1 marks a lane-free node. Later passes read -1 as "no lane" rather than as a
                // lookup miss.
                _nodeLane[i] = -1;
                if (n.Lane is not null)
                {
                    _nodeLane[i] = _laneLookup.Find(_gate, n.Lane);
                    if (_nodeLane[i] < 0)
                    {
                        return Fail("UnknownReference", null, $"Node '{n.Id}' field Lane '{n.Lane}' names no lane.");
                    }
                }

                // CheckBands proved band indices run 0..bandCount-1, so a band in this range names
                // an existing band.
                if (n.Band < 0 || n.Band >= bandCount)
                {
                    return Fail("UnknownReference", null, $"Node '{n.Id}' field Band {n.Band} names no band.");
                }

                if (!(D(n.Box.Width) > RouterDyadic.Zero) || !(D(n.Box.Height) > RouterDyadic.Zero))
                {
                    return Fail("NonPositiveSize", null, $"Node '{n.Id}' field Box must have positive Width and Height.");
                }

                // Ports are compared only after the box is known to have positive size.
                string? mismatch = PortMismatch(n);
                return mismatch is null ? null : Fail("PortNotOnBox", null, $"Node '{n.Id}' port {mismatch} differs from the place-f32 value.");
            });
        }

        /// <summary>
        /// The first port that is not the exact mirror of the node box, chosen in the
        /// fixed order Left.X, Left.Y, Right.X, Right.Y, Top.X, Top.Y, Bottom.X,
        /// Bottom.Y, or null when all eight agree.
        /// </summary>
        private static string? PortMismatch(RouterNode n)
        {
            // The ports must equal values rebuilt from the box with the same binary32 rounding
            // used to place them, compared exactly. Left.X and Top.Y equal the box's X and Y. The
            // centres are X + Width/2 and Y + Height/2. The far sides are X + Width and Y +
            // Height.
            RouterDyadic x = D(n.Box.X);
            RouterDyadic y = D(n.Box.Y);
            RouterDyadic width = D(n.Box.Width);
            RouterDyadic height = D(n.Box.Height);

            // Half, then the midpoint sums, then two place-f32 roundings per stored value.
            RouterDyadic? halfWidth = RoundNearest(width.Half());
            RouterDyadic? halfHeight = RoundNearest(height.Half());
            // When a half overflows binary32, the dependent centre becomes null as well. Any port
            // compared with a null value is then reported as a mismatch.
            RouterDyadic? centreX = halfWidth is { } hw ? RoundNearest(x + hw) : null;
            RouterDyadic? centreY = halfHeight is { } hh ? RoundNearest(y + hh) : null;
            RouterDyadic? far = RoundNearest(x + width);
            RouterDyadic? down = RoundNearest(y + height);

            // The left edge and the top edge are the box's own stored ordinates, so they are
            // compared directly without rounding.
            if (D(n.Left.X) != x)
            {
                return "Left.X";
            }

            if (!Matches(n.Left.Y, centreY))
            {
                return "Left.Y";
            }

            if (!Matches(n.Right.X, far))
            {
                return "Right.X";
            }

            if (!Matches(n.Right.Y, centreY))
            {
                return "Right.Y";
            }

            if (!Matches(n.Top.X, centreX))
            {
                return "Top.X";
            }

            if (D(n.Top.Y) != y)
            {
                return "Top.Y";
            }

            if (!Matches(n.Bottom.X, centreX))
            {
                return "Bottom.X";
            }

            return !Matches(n.Bottom.Y, down) ? "Bottom.Y" : null;
        }

        /// <summary>
        /// A null expected value never matches. The port checked against an overflowed derived
        /// value is reported rather than skipped.
        /// </summary>
        private static bool Matches(float supplied, RouterDyadic? expected) =>
            expected is { } value && D(supplied) == value;

        /// <summary>
        /// The exact place-f32 rounding of a value: the nearest binary32, its value as
        /// exact dyadic, or null when the value overflows binary32.
        /// </summary>
        private static RouterDyadic? RoundNearest(RouterDyadic value)
        {
            // Rounds to nearest with ties to even, then widens the float back, so callers compare
            // against exactly the value a binary32 store would hold.
            return value.TryRoundToFloat(RoundingDirection.NearestEven, out float rounded)
                ? RouterDyadic.FromFloat(rounded)
                : null;
        }

        /// <summary>
        /// Checks row tables against bands and nodes in stages, and each stage must pass before the
        /// next runs. The stages are: each band has exactly one table; rows are non-empty and list
        /// only their own band's nodes, each once; every node is in a row; nodes in a row share a
        /// flow-axis centre; and consecutive rows are at least 16 apart. Sets _frame for later
        /// passes.
        /// </summary>
        private ValidationFailure? CheckRows()
        {
            RoutingProblem p = _p;
            _frame = new FlowFrame(p.Flow);
            int bandCount = p.Bands.Length;

            // tableOfBand maps each band to the position of its row table in Rows. It starts at -1
            // so a missing table can be detected.
            var groupUnits = _gate.AdmitBulk(bandCount, IntCheck);
            var tableOfBand = new int[bandCount];
            for (int band = 0; band < bandCount; band++)
            {
                groupUnits.Tick();
                tableOfBand[band] = -1;
            }

            // Each table claims its band. A second table naming the same band finds the slot
            // already taken.
            ValidationFailure? grouping = Each(p.Rows, IntCheck * 3, (table, t) =>
            {
                if (table.Band < 0 || table.Band >= bandCount)
                {
                    return Fail("RowPartition", null, $"Rows[{t}] field Band {table.Band} names no band.");
                }

                if (tableOfBand[table.Band] >= 0)
                {
                    return Fail("RowPartition", null, $"Band {table.Band} has more than one row table.");
                }

                tableOfBand[table.Band] = t;
                return null;
            });
            if (grouping is not null)
            {
                return grouping;
            }

            // Every band must have a table. The stages below index Rows through tableOfBand
            // without testing for -1.
            var emptyUnits = _gate.AdmitBulk(bandCount, IntCheck);
            for (int band = 0; band < bandCount; band++)
            {
                emptyUnits.Tick();
                if (tableOfBand[band] < 0)
                {
                    return Fail("RowPartition", null, $"Band {band} has no row table.");
                }
            }

            ImmutableArray<RouterNode> nodes = p.Nodes;
            _gate.Charge(IntCheck * nodes.Length, IntCheck);
            // rowSeen is shared across all bands. Each node belongs to one band and may appear
            // only in that band's rows, so a single flag per node is enough to detect repeats.
            var rowSeen = new bool[nodes.Length];
            for (int band = 0; band < bandCount; band++)
            {
                BandRows table = p.Rows[tableOfBand[band]];
                ValidationFailure? partition = Each(table.Rows, IntCheck, (row, r) =>
                {
                    if (row.Length == 0)
                    {
                        return Fail("RowPartition", null, $"Band {table.Band} row {r} is empty.");
                    }

                    return Each(row, IntCheck * 2, (id, k) =>
                    {
                        // A row may name an existing node only if its Band equals the table's
                        // band. An id missing from the node lookup is reported before any band or
                        // repeat test.
                        int found = _nodeLookup.Find(_gate, id);
                        if (found < 0)
                        {
                            return Fail("RowPartition", null, $"Band {table.Band} row {r} names unknown node '{id}'.");
                        }

                        if (nodes[found].Band != table.Band)
                        {
                            return Fail("RowPartition", null, $"Band {table.Band} row {r} lists node '{id}' of band {nodes[found].Band}.");
                        }

                        if (rowSeen[found])
                        {
                            return Fail("RowPartition", null, $"Node '{id}' occurs more than once in the rows of band {table.Band}.");
                        }

                        rowSeen[found] = true;
                        return null;
                    });
                });
                if (partition is not null)
                {
                    return partition;
                }
            }

            // After the partition walk, a node with no flag set was listed in no row, and the
            // failure names the node's own band.
            ValidationFailure? coverage = Each(nodes, IntCheck, (n, i) =>
                rowSeen[i] ? null : Fail("RowPartition", null, $"Node '{n.Id}' is in no row of band {n.Band}."));
            if (coverage is not null)
            {
                return coverage;
            }

            // The partition has passed, so every Find below returns a valid node position. The
            // centre test compares twice the centre, 2*near + size, which avoids halving.
            bool vertical = _frame.FlowAxis == Axis.Y;
            for (int band = 0; band < bandCount; band++)
            {
                BandRows table = p.Rows[tableOfBand[band]];
                ValidationFailure? centre = Each(table.Rows, IntCheck, (row, r) =>
                {
                    RouterDyadic first = default;
                    return Each(row, RowCentreUnits, (id, k) =>
                    {
                        Box box = nodes[_nodeLookup.Find(_gate, id)].Box;
                        RouterDyadic near = D(vertical ? box.Y : box.X);
                        // For a box with Y 10 and Height 20, the value is 10 + 10 + 20 = 40. A box
                        // with Y 15 and Height 10 gives 15 + 15 + 10 = 40. Both share centre 20
                        // and the row passes.
                        RouterDyadic far = near + near + D(vertical ? box.Height : box.Width);
                        if (k == 0)
                        {
                            first = far;
                            return null;
                        }

                        return far == first
                            ? null
                            : Fail("RowCentre", null, $"Node '{id}' in band {table.Band} row {r} does not share the row's exact flow-axis box centre.");
                    });
                });
                if (centre is not null)
                {
                    return centre;
                }
            }

            // Rows are taken in list order. Each row's flow-axis extent runs from the lowest box
            // start to the highest box end among its nodes. The band's sign, turned into a local
            // direction by the frame, decides which side of the previous row the next must lie on.
            Axis flowAxis = _frame.FlowAxis;
            var gap = RouterDyadic.FromInt(16);
            for (int band = 0; band < bandCount; band++)
            {
                BandRows table = p.Rows[tableOfBand[band]];
                int sign = _frame.LocalSign(_bandSign[band]);
                RouterDyadic previousLow = default;
                RouterDyadic previousHigh = default;

                ValidationFailure? overlap = Each(table.Rows, IntCheck * 3, (row, r) =>
                {
                    RouterDyadic low = default;
                    RouterDyadic high = default;
                    // The extent walk collects low and high and never reports a failure. Its first
                    // node seeds both values.
                    Each(row, RowExtentUnits, (id, k) =>
                    {
                        Box box = nodes[_nodeLookup.Find(_gate, id)].Box;
                        RouterDyadic near = D(flowAxis == Axis.Y ? box.Y : box.X);
                        RouterDyadic far = near + D(flowAxis == Axis.Y ? box.Height : box.Width);
                        low = k == 0 ? near : RouterDyadic.Min(low, near);
                        high = k == 0 ? far : RouterDyadic.Max(high, far);
                        return null;
                    });

                    // With a positive sign, a previous row spanning 0..30 followed by a row
                    // starting at 40 leaves a gap of 10. That is under 16, so the pair fails. With
                    // a negative sign, the next row must end 16 or more below the previous row's
                    // low.
                    ValidationFailure? spacing = r > 0 && (sign > 0 ? low - previousHigh : previousLow - high) < gap
                        ? Fail("RowSpacingPrecondition", null, $"Band {table.Band} rows {r - 1} and {r} are less than 16 apart along the flow.")
                        : null;
                    previousLow = low;
                    previousHigh = high;
                    return spacing;
                });
                if (overlap is not null)
                {
                    return overlap;
                }
            }

            return null;
        }

        /// <summary>
        /// Applies only to a single-band problem with at least one lane; anything else passes
        /// unchecked. For each lane that has member nodes, the midpoint of the members' combined
        /// cross-axis extent must equal the lane box's cross-axis centre, compared exactly.
        /// </summary>
        private ValidationFailure? CheckLaneCentres()
        {
            RoutingProblem p = _p;
            if (p.Bands.Length != 1 || p.Lanes.Length == 0)
            {
                return null;
            }

            Axis cross = _frame.CrossAxis;
            int lanes = p.Lanes.Length;
            _gate.Charge(MeterGate.Multiply(lanes, 3), IntCheck);
            var seen = new bool[lanes];
            var low = new RouterDyadic[lanes];
            var high = new RouterDyadic[lanes];

            // Builds, per lane, the lowest start and highest end of its members' boxes on the
            // cross axis. Lane-free nodes are skipped. A lane with no members stays unseen and is
            // not checked below.
            Each(p.Nodes, LaneMemberUnits, (n, i) =>
            {
                int lane = _nodeLane[i];
                if (lane < 0)
                {
                    return null;
                }

                RouterDyadic near = D(cross == Axis.X ? n.Box.X : n.Box.Y);
                RouterDyadic far = near + D(cross == Axis.X ? n.Box.Width : n.Box.Height);
                low[lane] = seen[lane] ? RouterDyadic.Min(low[lane], near) : near;
                high[lane] = seen[lane] ? RouterDyadic.Max(high[lane], far) : far;
                seen[lane] = true;
                return null;
            });

            return Each(p.Lanes, LaneUnits, (l, i) =>
            {
                if (!seen[i])
                {
                    return null;
                }

                RouterDyadic near = D(cross == Axis.X ? l.Bounds.X : l.Bounds.Y);
                RouterDyadic width = D(cross == Axis.X ? l.Bounds.Width : l.Bounds.Height);
                // For a lane at X 0 with Width 100, the centre is 50. Members spanning 20..80 give
                // (20 + 80) / 2 = 50 and pass. Members spanning 20..90 give 55 and fail.
                RouterDyadic laneCentre = near + width.Half();
                RouterDyadic groupCentre = (low[i] + high[i]).Half();
                return groupCentre == laneCentre
                    ? null
                    : Fail("LaneCentre", null, $"Lane '{l.Id}' member group centre differs from the lane centre on the cross axis.");
            });
        }

        /// <summary>
        /// Validates the fixed aggregate. First it looks for duplicate route ids. Then, per route,
        /// it resolves endpoints and checks point shape. Next it confirms labels and arrowheads
        /// name routes and occupied ports name nodes. After that come label sizes, triangle shape
        /// and band membership, and finally arrowhead ownership. Fills _fixedLookup, _fixedFrom and
        /// _fixedTo for later passes.
        /// </summary>
        private ValidationFailure? CheckFixed()
        {
            FixedAggregate aggregate = _p.Fixed;
            ImmutableArray<FixedRoute> routes = aggregate.Routes;

            _fixedLookup = OrdinalLookup.Build(_gate, CollectIds(routes, r => r.EdgeId));
            string? duplicateFixed = _fixedLookup.FirstDuplicate(_gate);
            if (duplicateFixed is not null)
            {
                return Fail("DuplicateId", null, $"Fixed route edge ID '{duplicateFixed}' occurs more than once.");
            }

            _gate.Charge(MeterGate.Multiply(routes.Length, 2), IntCheck);
            _fixedFrom = new int[routes.Length];
            _fixedTo = new int[routes.Length];

            // From is resolved before To, and a missing From stops the route before To is looked
            // up. Every route's endpoints are resolved before any route's points are checked.
            ValidationFailure? finding = Each(routes, IntCheck, (r, i) =>
            {
                _fixedFrom[i] = _nodeLookup.Find(_gate, r.From);
                if (_fixedFrom[i] < 0)
                {
                    return Fail("UnknownReference", null, $"Fixed route '{r.EdgeId}' field From '{r.From}' names no node.");
                }

                _fixedTo[i] = _nodeLookup.Find(_gate, r.To);
                return _fixedTo[i] < 0
                    ? Fail("UnknownReference", null, $"Fixed route '{r.EdgeId}' field To '{r.To}' names no node.")
                    : null;
            })
                ?? Each(routes, IntCheck, (r, i) =>
                {
                    ValidationFailure? pointFinding = FixedRoutePoints(r, i);
                    return pointFinding;
                })
                ?? Each(aggregate.Labels, IntCheck, (l, i) => _fixedLookup.Find(_gate, l.EdgeId) < 0
                    ? Fail("FixedConflict", null, $"Fixed.Labels[{i}] field EdgeId '{l.EdgeId}' names no fixed route.")
                    : null)
                ?? Each(aggregate.Arrowheads, IntCheck, (a, i) => Each(a.EdgeIds, IntCheck, (id, k) =>
                    _fixedLookup.Find(_gate, id) < 0
                        ? Fail("FixedConflict", null, $"Fixed.Arrowheads[{i}].EdgeIds[{k}] '{id}' names no fixed route.")
                        : null))
                ?? Each(aggregate.OccupiedPorts, IntCheck, (o, i) => _nodeLookup.Find(_gate, o.NodeId) < 0
                    ? Fail("UnknownReference", null, $"Fixed.OccupiedPorts[{i}] field NodeId '{o.NodeId}' names no node.")
                    : null);

            if (finding is not null)
            {
                return finding;
            }

            ValidationFailure? labelFinding = Each(aggregate.Labels, FixedLabelUnits, (l, i) =>
                D(l.Box.Width) > RouterDyadic.Zero && D(l.Box.Height) > RouterDyadic.Zero
                    ? null
                    : Fail("NonPositiveSize", null, $"Fixed label of edge '{l.EdgeId}' field Box must have positive Width and Height."));
            if (labelFinding is not null)
            {
                return labelFinding;
            }

            // A triangle must have exactly three points and non-zero area. The expression is twice
            // the signed area. For (0,0), (1,1), (2,2) it is 1*2 - 1*2 = 0, so collinear points
            // fail.
            ValidationFailure? triangleFinding = Each(aggregate.Arrowheads, TriangleUnits, (a, i) =>
            {
                if (a.Triangle.Length != 3)
                {
                    return Fail("FixedArrowMalformed", null, $"Fixed.Arrowheads[{i}] field Triangle has {a.Triangle.Length} points; exactly 3 are required.");
                }

                Point p = a.Triangle[0], q = a.Triangle[1], r = a.Triangle[2];
                RouterDyadic twiceArea =
                    (D(q.X) - D(p.X)) * (D(r.Y) - D(p.Y)) - (D(q.Y) - D(p.Y)) * (D(r.X) - D(p.X));
                return twiceArea.IsZero
                    ? Fail("FixedArrowMalformed", null, $"Fixed.Arrowheads[{i}] field Triangle has zero area.")
                    : null;
            });
            if (triangleFinding is not null)
            {
                return triangleFinding;
            }

            // Runs after all endpoints and point shapes pass. FixedRouteBands reads _fixedFrom and
            // _fixedTo and builds exact paths from the points.
            ValidationFailure? bandFinding = Each(routes, FoldMembershipUnits, FixedRouteBands);
            if (bandFinding is not null)
            {
                return bandFinding;
            }

            // Ownership is checked last, because it assumes every route's points and every
            // triangle's length are already valid.
            return CheckArrowOwners();
        }

        /// <summary>The arrowhead ownership facts: every route owned exactly once and the triangles canonical.</summary>
        private ValidationFailure? CheckArrowOwners()
        {
            FixedAggregate aggregate = _p.Fixed;
            ImmutableArray<FixedRoute> routes = aggregate.Routes;
            _gate.Charge(routes.Length, IntCheck);
            var ownerOf = new int[routes.Length];
            // -1 marks a route no arrowhead has claimed yet. Otherwise ownerOf holds the position
            // of the claiming arrowhead.
            Array.Fill(ownerOf, -1);

            // The first arrowhead, in position order, naming a route owns it.
            ValidationFailure? ownership = Each(aggregate.Arrowheads, IntCheck, (a, i) =>
            {
                // An arrowhead with no owners fails even though its triangle passed the earlier
                // shape checks.
                if (a.EdgeIds.Length == 0)
                {
                    return Fail("FixedArrowNoOwner", null, $"Fixed.Arrowheads[{i}] field EdgeIds is empty; every arrowhead has at least one owner.");
                }

                return Each(a.EdgeIds, IntCheck, (id, k) =>
                {
                    int route = _fixedLookup.Find(_gate, id);
                    // An owner equal to the current arrowhead means the same id appears twice in
                    // its own EdgeIds, as in ["a", "a"]. An owner that is a different arrowhead
                    // means two arrowheads claim one route.
                    if (ownerOf[route] == i)
                    {
                        return Fail("FixedArrowDuplicateOwner", null, $"Fixed.Arrowheads[{i}].EdgeIds[{k}] repeats owner '{id}'.");
                    }

                    if (ownerOf[route] >= 0)
                    {
                        return Fail("FixedRouteArrowTwice", null, $"Fixed route '{id}' is owned by Fixed.Arrowheads[{ownerOf[route]}] and Fixed.Arrowheads[{i}].");
                    }

                    ownerOf[route] = i;
                    return null;
                });
            });
            if (ownership is not null)
            {
                return ownership;
            }

            // After ownership is assigned, each route must have exactly one arrowhead, and a route
            // nobody claimed fails here.
            ValidationFailure? uncovered = Each(routes, IntCheck, (r, i) =>
                ownerOf[i] >= 0 ? null : Fail("FixedRouteArrowMissing", null, $"Fixed route '{r.EdgeId}' is owned by no listed arrowhead."));
            if (uncovered is not null)
            {
                return uncovered;
            }

            // Each owner's final segment must yield the listed triangle. An arrowhead shared by
            // several routes must match the shape derived from each of them.
            ValidationFailure? shapes = Each(aggregate.Arrowheads, IntCheck, (a, i) =>
                Each(a.EdgeIds, ArrowMatchUnits, (id, k) =>
                {
                    FixedRoute r = routes[_fixedLookup.Find(_gate, id)];
                    return TriangleMatches(a.Triangle, r.Points)
                        ? null
                        : Fail("FixedArrowMismatch", null, $"Fixed.Arrowheads[{i}] field Triangle differs from the triangle derived from the final segment of owner '{id}'.");
                }));
            // Duplicate triangles are looked for only after every triangle matches its owners.
            return shapes
                ?? ArrowListedOnce(aggregate.Arrowheads);
        }

        /// <summary>
        /// Tells whether a listed triangle is the shape derived from its owners' final
        /// segment: every vertex of the arrowhead at the segment end appears in the
        /// listed triangle.
        /// </summary>
        private static bool TriangleMatches(ImmutableArray<Point> triangle, ImmutableArray<Point> points)
        {
            // Reads the last two points. FixedRoutePoints proved there are at least two, that they
            // differ, and that the segment is axis-aligned. When end is (10,20) and before is
            // (10,5), the X values match, so the axis is Y and the sign is +1 because 20 > 5.
            ExactPoint end = ExactPoint.FromPoint(points[points.Length - 1]);
            ExactPoint before = ExactPoint.FromPoint(points[points.Length - 2]);
            var axis = end.X == before.X ? Axis.Y : Axis.X;
            int sign = end.Get(axis) > before.Get(axis) ? +1 : -1;
            // Each vertex of the derived arrow must equal some listed point exactly, in any order.
            // The listed triangle has exactly three points, so the listed order does not matter.
            foreach (ExactPoint p in Shapes.Arrow(end, axis, sign).Vertices)
            {
                bool found = false;
                foreach (Point q in triangle)
                {
                    if (ExactPoint.FromPoint(q) == p)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>No two arrowheads list the same triangle, whatever the vertex order.</summary>
        private ValidationFailure? ArrowListedOnce(ImmutableArray<FixedArrow> arrowheads)
        {
            // Fewer than two arrowheads cannot contain a duplicate, so nothing is charged and null
            // is returned.
            int count = arrowheads.Length;
            if (count < 2)
            {
                return null;
            }

            _gate.Charge(MeterGate.Multiply(count, 5), IntCheck);
            var keys = new ExactPoint[count][];
            var order = new int[count];
            var units = _gate.AdmitBulk(count, CanonicalTriangleUnits);
            for (int i = 0; i < count; i++)
            {
                units.Tick();
                ImmutableArray<Point> t = arrowheads[i].Triangle;
                // Each triangle's points are sorted into a canonical key, so the same triangle
                // listed in any vertex order gives the same key.
                var key = new[]
                {
                    ExactPoint.FromPoint(t[0]),
                    ExactPoint.FromPoint(t[1]),
                    ExactPoint.FromPoint(t[2]),
                };
                SortThree(key);
                keys[i] = key;
                order[i] = i;
            }

            var comparer = new TriangleKeyComparer(keys);
            // Sorts arrowhead positions by key, so equal keys become adjacent and one linear scan
            // finds any duplicate.
            MeteredSort.Sort(_gate, order, comparer, IntCheck * 6);

            var duplicateUnits = _gate.AdmitBulk(count - 1, IntCheck * 6);
            for (int i = 1; i < count; i++)
            {
                duplicateUnits.Tick();
                // Comparing neighbours finds an equal pair. Min and Max put the lower position
                // first in the message whatever order the sort left the two in.
                if (comparer.Compare(order[i - 1], order[i]) == 0)
                {
                    int first = Math.Min(order[i - 1], order[i]);
                    int second = Math.Max(order[i - 1], order[i]);
                    return Fail("FixedArrowListedTwice", null, $"Fixed.Arrowheads[{first}] and Fixed.Arrowheads[{second}] list the same triangle; a shared triangle is listed once with all its owners.");
                }
            }

            return null;
        }

        /// <summary>Sorts three keys ascending with a fixed compare-and-swap network.</summary>
        private static void SortThree(ExactPoint[] v)
        {
            // Three compare-and-swaps sort any three values. For [3,1,2] the first swap gives
            // [1,3,2], the second gives [1,2,3], and the third leaves it unchanged. For [2,3,1]
            // the steps give [2,3,1], [2,1,3], [1,2,3].
            if (ComparePoints(v[0], v[1]) > 0)
            {
                (v[0], v[1]) = (v[1], v[0]);
            }

            if (ComparePoints(v[1], v[2]) > 0)
            {
                (v[1], v[2]) = (v[2], v[1]);
            }

            if (ComparePoints(v[0], v[1]) > 0)
            {
                (v[0], v[1]) = (v[1], v[0]);
            }
        }

        /// <summary>The vertex order of a triangle key: x first, then y.</summary>
        private static int ComparePoints(ExactPoint a, ExactPoint b)
        {
            // Y decides only when X ties, so (1,5) sorts before (2,0).
            int compared = a.X.CompareTo(b.X);
            return compared != 0 ? compared : a.Y.CompareTo(b.Y);
        }

        /// <summary>Compares two triangle keys vertex by vertex in their fixed vertex order.</summary>
        private sealed class TriangleKeyComparer(ExactPoint[][] keys) : IComparer<int>
        {
            /// <summary>
            /// Compares keys by sorted vertex and returns at the first difference. Zero means all
            /// three vertices are equal, which is the duplicate test in ArrowListedOnce.
            /// </summary>
            public int Compare(int a, int b)
            {
                for (int i = 0; i < 3; i++)
                {
                    int compared = ComparePoints(keys[a][i], keys[b][i]);
                    if (compared != 0)
                    {
                        return compared;
                    }
                }

                return 0;
            }
        }

        /// <summary>
        /// Decides whether a fixed route's endpoints fit its flags. A route without the fold-turn
        /// flag must stay within one band. A fold turn must cross bands, must not be a natural
        /// return, and must run from band b to band b + 1. It must not leave a kind-2 node, and its
        /// path must have a shape allowed for the target band's boundary.
        /// </summary>
        private ValidationFailure? FixedRouteBands(FixedRoute r, int i)
        {
            RouterNode from = _p.Nodes[_fixedFrom[i]];
            RouterNode to = _p.Nodes[_fixedTo[i]];
            int fromBand = from.Band;
            int toBand = to.Band;

            if (!r.FoldTurn)
            {
                if (fromBand == toBand)
                {
                    return null;
                }

                // A cross-band natural return gets its own code, so callers can tell it from a
                // plain edge that lacks the fold-turn flag.
                return r.NaturalReturn
                    ? Fail("ReturnCrossesBands", null, $"Fixed natural return '{r.EdgeId}' joins band {fromBand} to band {toBand}; a natural return cannot cross bands.")
                    : Fail("EdgeCrossesBands", null, $"Fixed route '{r.EdgeId}' joins band {fromBand} to band {toBand} without the fold-turn flag.");
            }

            if (fromBand == toBand)
            {
                return Fail("FoldTurnSameBand", null, $"Fold turn '{r.EdgeId}' has both endpoints in band {fromBand}.");
            }

            if (r.NaturalReturn)
            {
                return Fail("ReturnCrossesBands", null, $"Fold turn '{r.EdgeId}' is a natural return; a natural return cannot cross bands.");
            }

            // Only a step to the next band qualifies. A turn from band 0 to band 2, or from band 1
            // back to band 0, fails.
            if (toBand != fromBand + 1)
            {
                return Fail("FoldTurnBands", null, $"Fold turn '{r.EdgeId}' runs from band {fromBand} to band {toBand}; a turn runs from band b to band b + 1.");
            }

            if (from.Kind == 2)
            {
                return Fail("FoldTurnDecisionBranch", null, $"Fold turn '{r.EdgeId}' leaves decision node '{r.From}'; a forward decision branch cannot be a turn edge.");
            }

            // The points are widened to exact points before classification, so the turn shape is
            // judged on exact coordinates.
            _gate.Charge(r.Points.Length, MeterGate.Add(MeterGate.Add(IntCheck, IntCheck * 4), IntCheck * 6));
            var path = ImmutableArray.CreateBuilder<ExactPoint>(r.Points.Length);
            foreach (var p in r.Points)
            {
                path.Add(ExactPoint.FromPoint(p));
            }

            // The classifier receives the route's sides, both bands' signs and the target band's
            // boundary form, so the same path can be valid at one boundary and invalid at another.
            var shape = FoldTurnShape.Classify(
                new PlanFrame(_p.Flow), path.MoveToImmutable(),
                r.FromSide, r.ToSide, _bandSign[fromBand], _bandSign[toBand], _bandForm[toBand]);
            if (shape == FoldTurnKind.Invalid)
            {
                return Fail("FoldTurnShape", null, $"Fold turn '{r.EdgeId}' with {r.Points.Length - 1} segments is not an allowed turn shape for a {FormName(_bandForm[toBand])} boundary.");
            }

            return null;
        }

        /// <summary>
        /// A fixed route needs at least two points. Consecutive points must differ, and each
        /// segment must be horizontal or vertical, compared exactly. The first point has no
        /// predecessor and is skipped.
        /// </summary>
        private ValidationFailure? FixedRoutePoints(FixedRoute r, int i)
        {
            ImmutableArray<Point> points = r.Points;
            if (points.Length < 2)
            {
                return Fail("FixedRouteMalformed", null, $"Fixed route '{r.EdgeId}' field Points has {points.Length} points; at least 2 are required.");
            }

            return Each(points, FixedPointUnits, (p, k) =>
            {
                if (k == 0)
                {
                    return null;
                }

                Point previous = points[k - 1];
                // Equal X and Y together means a zero-length segment. Otherwise one equal ordinate
                // is enough. (0,0) to (0,5) passes, while (0,0) to (3,4) fails as not
                // axis-aligned.
                bool sameX = D(previous.X) == D(p.X);
                bool sameY = D(previous.Y) == D(p.Y);
                if (sameX && sameY)
                {
                    return Fail("FixedRouteMalformed", null, $"Fixed route '{r.EdgeId}' Points[{k - 1}] and Points[{k}] are equal.");
                }

                return sameX || sameY
                    ? null
                    : Fail("FixedRouteMalformed", null, $"Fixed route '{r.EdgeId}' segment from Points[{k - 1}] to Points[{k}] is not axis-aligned.");
            });
        }

        /// <summary>
        /// Validates free edges: ids unique and distinct from fixed ids, then per edge the
        /// endpoints, self-loop, band, label size, cross band, source offset and return lanes, in
        /// that order. Fills _edgeFrom and _edgeTo for CheckCycle.
        /// </summary>
        private ValidationFailure? CheckEdges()
        {
            ImmutableArray<RouterEdge> edges = _p.Edges;
            string? duplicateId = OrdinalLookup
                .Build(_gate, CollectIds(edges, e => e.Id))
                .FirstDuplicate(_gate);
            if (duplicateId is not null)
            {
                return Fail("DuplicateId", duplicateId, $"Free edge ID '{duplicateId}' occurs more than once.");
            }

            _gate.Charge(MeterGate.Multiply(edges.Length, 2), IntCheck);
            _edgeFrom = new int[edges.Length];
            _edgeTo = new int[edges.Length];
            ImmutableArray<RouterNode> nodes = _p.Nodes;

            return Each(edges, EdgeUnits, (e, i) =>
            {
                // A free edge may not reuse a fixed route's id, so an edge id names at most one
                // route across both sets.
                if (_fixedLookup.Find(_gate, e.Id) >= 0)
                {
                    return Fail("FixedConflict", e.Id, $"Free edge ID '{e.Id}' equals a fixed route's edge ID.");
                }

                _edgeFrom[i] = _nodeLookup.Find(_gate, e.From);
                if (_edgeFrom[i] < 0)
                {
                    return Fail("UnknownReference", e.Id, $"Edge '{e.Id}' field From '{e.From}' names no node.");
                }

                _edgeTo[i] = _nodeLookup.Find(_gate, e.To);
                if (_edgeTo[i] < 0)
                {
                    return Fail("UnknownReference", e.Id, $"Edge '{e.Id}' field To '{e.To}' names no node.");
                }

                // Endpoints are compared by resolved node position. Node ids are unique, so equal
                // positions means the same node.
                if (_edgeFrom[i] == _edgeTo[i])
                {
                    return Fail("SelfLoop", e.Id, $"Edge '{e.Id}' connects node '{e.From}' to itself.");
                }

                // Free edges never cross bands. Crossing bands is allowed only for fixed routes
                // with the fold-turn flag.
                if (nodes[_edgeFrom[i]].Band != nodes[_edgeTo[i]].Band)
                {
                    return Fail("EdgeCrossesBands", e.Id, $"Edge '{e.Id}' joins band {nodes[_edgeFrom[i]].Band} to band {nodes[_edgeTo[i]].Band}.");
                }

                if (e.Label is { } label && (!(D(label.Width) > RouterDyadic.Zero) || !(D(label.Height) > RouterDyadic.Zero)))
                {
                    return Fail("InvalidLabelSize", e.Id, $"Edge '{e.Id}' field Label must have positive Width and Height.");
                }

                if (e.LabelCrossBand is { } crossBand && D(crossBand.Low) > D(crossBand.High))
                {
                    return Fail("InvalidLabelCrossBand", e.Id, $"Edge '{e.Id}' field LabelCrossBand has Low above High.");
                }

                // The source node's kind and both endpoints' lanes come from tables filled by
                // CheckNodes and the lookups resolved above.
                string? labelFailure = LabelCrossBandMismatch(e, nodes[_edgeFrom[i]].Kind, _nodeLane[_edgeFrom[i]], _nodeLane[_edgeTo[i]]);
                if (labelFailure is not null)
                {
                    return Fail("LabelCrossBandMismatch", e.Id, $"Edge '{e.Id}' field LabelCrossBand {labelFailure}");
                }

                // A present offset must equal the departure length exactly, so with a departure of
                // 14 an offset of 14 passes and 8 fails.
                if (e.LabelSourceOffset is { } offset && D(offset) != _departure)
                {
                    return Fail("InvalidLabelSourceOffset", e.Id, $"Edge '{e.Id}' field LabelSourceOffset is {offset}; it must be null or exactly D = {_p.DepartureLength}.");
                }

                // Return lanes are allowed only on a natural return. Each extent must be ordered
                // before it is compared with the lanes' derived extents.
                if (e.ReturnLanes is { } rl)
                {
                    if (!e.NaturalReturn)
                    {
                        return Fail("InvalidReturnLanes", e.Id, $"Edge '{e.Id}' field ReturnLanes is set on an edge that is not a natural return.");
                    }

                    if (D(rl.Source.Low) > D(rl.Source.High))
                    {
                        return Fail("InvalidReturnLanes", e.Id, $"Edge '{e.Id}' field ReturnLanes.Source has Low above High.");
                    }

                    if (rl.Target is { } target && D(target.Low) > D(target.High))
                    {
                        return Fail("InvalidReturnLanes", e.Id, $"Edge '{e.Id}' field ReturnLanes.Target has Low above High.");
                    }

                    string? returnFailure = ReturnLanesMismatch(rl, _nodeLane[_edgeFrom[i]], _nodeLane[_edgeTo[i]]);
                    if (returnFailure is not null)
                    {
                        return Fail("ReturnLanesMismatch", e.Id, $"Edge '{e.Id}' field ReturnLanes {returnFailure}");
                    }
                }

                return null;
            });
        }

        /// <summary>
        /// Why a supplied label cross band does not fit the edge, checked in the order label,
        /// natural return, decision source, lane crossing; null when the band is absent or fits.
        /// The band bounds a return route's front label, so it exists only for a labelled natural
        /// return out of a decision whose return leaves the source node's lane.
        /// </summary>
        private string? LabelCrossBandMismatch(RouterEdge e, int sourceKind, int sourceLane, int targetLane)
        {
            // The gate is charged only when a cross band is present. An absent cross band fits
            // every edge and costs nothing.
            if (e.LabelCrossBand is null)
            {
                return null;
            }

            _gate.Charge(LabelCrossBandUnits);
            if (e.Label is null)
            {
                return "is set on an edge without a label.";
            }

            if (!e.NaturalReturn)
            {
                return "is set on an edge that is not a natural return.";
            }

            if (sourceKind != NodeKind.Decision)
            {
                return "is set although the source node is not a decision.";
            }

            if (sourceLane < 0)
            {
                return "is set although the source node is lane-free.";
            }

            // A lane-free target counts as crossing out of the source lane, as for return lanes.
            return targetLane >= 0 && targetLane == sourceLane
                ? "is set although the return stays in the source lane."
                : null;
        }

        /// <summary>
        /// The first difference between supplied return-lane extents and the facts
        /// derived from the edge's lanes, checked in the order source extent,
        /// cross-lane flag, target extent; null when they agree.
        /// </summary>
        private string? ReturnLanesMismatch(ReturnLanes supplied, int sourceLane, int targetLane)
        {
            // A return from a lane-free source must not carry return lanes at all. Otherwise the
            // Source extent must equal the source lane's cross extent exactly.
            _gate.Charge(ReturnLanesUnits);
            if (sourceLane < 0)
            {
                return "is set although the source node is lane-free, so the derived facts are no lane restriction.";
            }

            if (!Matches(supplied.Source, LaneCross(sourceLane)))
            {
                return "Source differs from the source lane's exact cross extent.";
            }

            // A lane-free target counts as crossing. A target in lane 2 with a source in lane 1
            // also crosses, while both in lane 1 does not.
            bool crosses = targetLane < 0 || targetLane != sourceLane;
            if (supplied.CrossLane != crosses)
            {
                return crosses
                    ? "CrossLane is false although the target is not in the source lane."
                    : "CrossLane is true although the target is in the source lane.";
            }

            // When the return stays in the source lane, or the target is lane-free, Target must be
            // absent. Only a crossing into another lane requires a Target equal to that lane's
            // cross extent.
            if (!crosses)
            {
                return supplied.Target is null ? null : "Target is set although the return stays in the source lane.";
            }

            if (targetLane < 0)
            {
                return supplied.Target is null ? null : "Target is set although the target node is lane-free.";
            }

            return supplied.Target is { } target && Matches(target, LaneCross(targetLane))
                ? null
                : "Target differs from the target lane's exact cross extent.";
        }

        /// <summary>A lane's exact extent on the flow frame's cross axis, from its supplied box.</summary>
        private (RouterDyadic Low, RouterDyadic High) LaneCross(int lane)
        {
            // The extent runs from the box's start on the cross axis to start plus size. With a
            // left-right flow the cross axis is Y, so a box at Y 40 with Height 60 gives 40..100.
            Box b = _p.Lanes[lane].Bounds;
            Axis cross = _frame.CrossAxis;
            RouterDyadic low = D(cross == Axis.X ? b.X : b.Y);
            return (low, low + D(cross == Axis.X ? b.Width : b.Height));
        }

        private static bool Matches(Interval supplied, (RouterDyadic Low, RouterDyadic High) derived) =>
            D(supplied.Low) == derived.Low && D(supplied.High) == derived.High;

        /// <summary>
        /// Orders the graph of free edges and fixed routes, leaving out natural returns, with
        /// Kahn's method, taking the smallest ready node first. Nodes are numbered by their
        /// position in ordinal id order, so the order is fixed for a given input. If fewer nodes
        /// are emitted than exist, there is a cycle, and the first unemitted node in id order is
        /// reported.
        /// </summary>
        private ValidationFailure? CheckCycle()
        {
            RoutingProblem p = _p;
            int count = p.Nodes.Length;
            _gate.Charge(MeterGate.Multiply(count, 2), IntCheck);

            // The position of each node in ordinal id order.
            ImmutableArray<int> ordered = _nodeLookup.OrderedPositions;
            // positionOfId maps a node's array position to its rank in ordinal id order. Every
            // graph array below is indexed by that rank, not by array position.
            var positionOfId = new int[count];
            var nodeUnits = _gate.AdmitBulk(count, IntCheck);
            for (int sortedPosition = 0; sortedPosition < count; sortedPosition++)
            {
                nodeUnits.Tick();
                positionOfId[ordered[sortedPosition]] = sortedPosition;
            }

            ImmutableArray<RouterEdge> edges = p.Edges;
            ImmutableArray<FixedRoute> fixedRoutes = p.Fixed.Routes;

            // Natural returns are left out of the graph; count the remaining references.
            long reversals = 0;
            var referenceUnits = _gate.AdmitBulk(MeterGate.Add(edges.Length, fixedRoutes.Length), IntCheck);
            foreach (RouterEdge edge in edges)
            {
                referenceUnits.Tick();
                reversals += edge.NaturalReturn ? 0 : 1;
            }

            foreach (FixedRoute route in fixedRoutes)
            {
                referenceUnits.Tick();
                reversals += route.NaturalReturn ? 0 : 1;
            }

            // Count out, prefix, then place the fill.
            _gate.Charge(MeterGate.Add(
                MeterGate.Multiply(MeterGate.Add(count, 1), 2), MeterGate.Multiply(reversals, 2)),
                IntCheck);
            // Compressed adjacency arrays. offset[n]..offset[n+1] bounds the outgoing targets of
            // rank n in targetVector. successors holds each rank's count of incoming references,
            // not its successors.
            var offset = new int[count + 1];
            var successors = new int[count];
            var targetVector = new int[reversals];
            var fromVector = new int[reversals];
            var toVector = new int[reversals];

            int reference = 0;
            var fillUnits = _gate.AdmitBulk(MeterGate.Add(edges.Length, fixedRoutes.Length), IntCheck);
            for (int i = 0; i < edges.Length; i++)
            {
                fillUnits.Tick();
                if (!edges[i].NaturalReturn)
                {
                    fromVector[reference] = positionOfId[_edgeFrom[i]];
                    toVector[reference] = positionOfId[_edgeTo[i]];
                    reference++;
                }
            }

            for (int i = 0; i < fixedRoutes.Length; i++)
            {
                fillUnits.Tick();
                if (!fixedRoutes[i].NaturalReturn)
                {
                    fromVector[reference] = positionOfId[_fixedFrom[i]];
                    toVector[reference] = positionOfId[_fixedTo[i]];
                    reference++;
                }
            }

            var countUnits = _gate.AdmitBulk(MeterGate.Add(MeterGate.Multiply(reversals, 2), MeterGate.Multiply(count, 2)), 1L);
            for (int reversal = 0; reversal < reversals; reversal++)
            {
                countUnits.Tick();
                // Outgoing counts go one slot to the right so the prefix sum below turns them into
                // starting offsets. The incoming count of each target rises by one.
                offset[fromVector[reversal] + 1]++;
                successors[toVector[reversal]]++;
            }

            for (int i = 0; i < count; i++)
            {
                countUnits.Tick();
                // After this running sum, offset[i] is the first targetVector slot of rank i. With
                // outgoing counts 2, 0, 1 the offsets become 0, 2, 2, 3.
                offset[i + 1] += offset[i];
            }

            _gate.Charge((long)count, IntCheck);
            var cursor = new int[count];
            for (int i = 0; i < count; i++)
            {
                countUnits.Tick();
                // cursor starts at each rank's first slot and advances as that rank's targets are
                // placed.
                cursor[i] = offset[i];
            }

            for (int reversal = 0; reversal < reversals; reversal++)
            {
                countUnits.Tick();
                // Places each reference's target in its source's block. References keep their list
                // order within a block.
                targetVector[cursor[fromVector[reversal]]++] = toVector[reversal];
            }

            _gate.Charge((long)count, IntCheck);
            var heap = new int[count];
            int heapSize = 0;

            // Each heap operation is charged as one binary search over the nodes.
            long heapGuards = WorkUnits.BinarySearch(count, FloatTest);
            var readyUnits = _gate.AdmitBulk(count, FloatTest);
            // Every node with no incoming reference is ready at the start. With no edges, all
            // nodes are pushed and the order is simply id order.
            for (int i = 0; i < count; i++)
            {
                readyUnits.Tick();
                if (successors[i] == 0)
                {
                    _gate.Charge(heapGuards);
                    Push(heap, ref heapSize, i);
                }
            }

            int emitted = 0;
            _gate.Charge((long)count, FloatTest);
            var emitted_flag = new bool[count];
            var edgePassUnits = _gate.AdmitBulk(reversals, FloatTest);
            // Pops the smallest ready rank, then lowers the incoming count of each of its targets.
            // A target whose count reaches zero becomes ready.
            while (heapSize > 0)
            {
                _gate.Charge(heapGuards);
                int node = Pop(heap, ref heapSize);
                emitted_flag[node] = true;
                emitted++;
                for (int e = offset[node]; e < offset[node + 1]; e++)
                {
                    edgePassUnits.Tick();
                    int target = targetVector[e];
                    successors[target]--;
                    if (successors[target] == 0)
                    {
                        _gate.Charge(heapGuards);
                        Push(heap, ref heapSize, target);
                    }
                }
            }

            // Every node is emitted exactly when the graph has no cycle.
            if (emitted == count)
            {
                return null;
            }

            // The earliest node the order did not reach.
            var stuckUnits = _gate.AdmitBulk(count, FloatTest);
            // Nodes on or behind a cycle never reach zero incoming references. The loop names the
            // lowest-ranked of them, mapped back through ordered to its node id.
            for (int position = 0; position < count; position++)
            {
                stuckUnits.Tick();
                if (!emitted_flag[position])
                {
                    string stuck = p.Nodes[ordered[position]].Id;
                    return Fail("Cycle", null, $"The graph without natural returns has a cycle; node '{stuck}' cannot be ordered.");
                }
            }

            return null;
        }

        /// <summary>
        /// Binary min-heap insertion. The new value is added at the end and moves up while smaller
        /// than its parent, so heap[0] is always the smallest.
        /// </summary>
        private static void Push(int[] heap, ref int size, int value)
        {
            heap[size++] = value;
            for (int child = size - 1; child > 0;)
            {
                int parent = (child - 1) / 2;
                if (heap[parent] <= heap[child])
                {
                    break;
                }

                (heap[parent], heap[child]) = (heap[child], heap[parent]);
                child = parent;
            }
        }

        /// <summary>
        /// Removes the root, moves the last value to the root, and sinks it toward the smaller
        /// child until neither child is smaller. The caller pops only when size is above zero.
        /// </summary>
        private static int Pop(int[] heap, ref int size)
        {
            int result = heap[0];
            heap[0] = heap[--size];
            int position = 0;
            while (true)
            {
                int left = 2 * position + 1;
                if (left >= size)
                {
                    break;
                }

                int child = left + 1 < size && heap[left + 1] < heap[left] ? left + 1 : left;
                if (heap[position] <= heap[child])
                {
                    break;
                }

                (heap[position], heap[child]) = (heap[child], heap[position]);
                position = child;
            }

            return result;
        }

        /// <summary>
        /// Admits the whole array's cost up front, then ticks once per item and stops at the first
        /// item whose check returns a failure. Items after that one are never checked.
        /// </summary>
        private ValidationFailure? Each<T>(ImmutableArray<T> items, long unitsEach, Func<T, int, ValidationFailure?> check)
        {
            var admitted = _gate.AdmitBulk(items.Length, unitsEach);
            for (int i = 0; i < items.Length; i++)
            {
                admitted.Tick();
                ValidationFailure? finding = check(items[i], i);
                if (finding is not null)
                {
                    return finding;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies ids into a plain array in item order, so a lookup's positions equal the source
        /// array's positions.
        /// </summary>
        private string[] CollectIds<T>(ImmutableArray<T> items, Func<T, string> idOf)
        {
            var admitted = _gate.AdmitBulk(items.Length, IntCheck);
            var ids = new string[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                admitted.Tick();
                ids[i] = idOf(items[i]);
            }

            return ids;
        }

        /// <summary>
        /// Builds a failure and charges the finding's own work first: a fixed base
        /// plus one string scan of every string argument of the detail. Nothing is
        /// allocated until the charge returns.
        /// </summary>
        private ValidationFailure Fail(string code, string? edgeId, System.FormattableString detail)
        {
            // The charge is a base of 8 plus a scan of each string argument's length. It is made
            // before the message is formatted, so formatting a long id is paid for first.
            long scanned = 8L;
            foreach (object? argument in detail.GetArguments())
            {
                if (argument is string text)
                {
                    scanned = MeterGate.Add(scanned, WorkUnits.StringScan(text.Length));
                }
            }

            _gate.Charge(scanned);
            // Numbers in details, such as a non-integral DepartureLength, are formatted with the
            // invariant culture, so the text does not depend on the thread's culture.
            return new ValidationFailure(code, edgeId, detail.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The edge's id, or null when it is empty.
        /// </summary>
        private static string? EdgeIdOf(RouterEdge edge)
        {
            // Used before identities are checked, so an empty Id yields null rather than an empty
            // edge id in the failure.
            return !string.IsNullOrEmpty(edge.Id) ? edge.Id : null;
        }

        /// <summary>
        /// Widens a float to an exact dyadic. All comparisons in this class use it, so no
        /// comparison is made in float arithmetic.
        /// </summary>
        private static RouterDyadic D(float value) => RouterDyadic.FromFloat(value);

        /// <summary>
        /// CheckEnums has already rejected undefined forms, so the final arm is reached only for
        /// Newspaper.
        /// </summary>
        private static string FormName(BoundaryForm form) => form switch
        {
            BoundaryForm.None => "None",
            BoundaryForm.Serpentine => "Serpentine",
            BoundaryForm.Staircase => "Staircase",
            _ => "Newspaper",
        };
    }
}
