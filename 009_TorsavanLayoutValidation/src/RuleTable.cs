namespace Torsavan.Layout.Validation;

/// <summary>Where each rule's semantics are fixed.</summary>
public static class RuleTable
{
    /// <summary>The normative citation for a rule, or "unknown".</summary>
    public static string Citation(ValidationRule rule) => rule switch
    {
        ValidationRule.UnsupportedNodeKind

            => "contract A d2 s1; v4.4 s6.4 (first domain Process and Decision)",

        ValidationRule.UnsupportedCycle

            => "contract A d2 s1 (DAG only, checked on the request's structure)",

        ValidationRule.UnsupportedPin

            => "contract A d2 s1 (no pins)",

        ValidationRule.UnsupportedObstacle

            => "contract A d2 s1 (no obstacles)",

        ValidationRule.UnsupportedMerge

            => "contract A d2 s1 (no merges)",

        ValidationRule.UnsupportedHeaderSide

            => "contract A d2 s1 with the candidate domain (header bands at plan Top only)",

        ValidationRule.UnsupportedLaneOrientation

            => "pair table d1 s2 (lanes adjacent along the cross axis)",

        ValidationRule.MissingInnerRectangle

            => "pair table d1 s1 (the inner rectangle I)",

        ValidationRule.MalformedDrawing

            => "contract A d2 s5 (reads the final drawing)",

        ValidationRule.DuplicateProperty

            => "contract A d2 s5 (one reading of the drawing: a duplicate property name is refused at any depth)",

        ValidationRule.NegativeBudget

            => "optimizer b1c metering rule (a negative budget is refused before any work)",

        ValidationRule.NotBinary32

            => "contract A d2 s4 step 3; v4.4 s9 (final binary32 geometry)",

        ValidationRule.Identity

            => "v4.4 s11 P01; contract A d2 s5 (completeness and identity, texts and fonts)",

        ValidationRule.Size

            => "contract A d2 s5 (sizes equal to the assignment)",

        ValidationRule.RouteShape

            => "v4.4 s11 P02 and P03; contract A d2 s2.2 (orthogonal, alternating)",

        ValidationRule.MinimumSegment

            => "contract A d2 s2.3 (2 pt minimum for interior segments, no zero-length segment)",

        ValidationRule.DepartureLength

            => "v4.5-r4 delta draft 4, Departure stub, basis OWNER (D declared beside the drawing, 14 or 8, never missing)",

        ValidationRule.DepartureStub

            => "v4.5-r4 delta draft 4, Departure stub, basis OWNER (first segment of a route with more than one segment at least D, equality eligible; a route below D mixes values)",

        ValidationRule.TerminalSegment

            => "v4.4 s2 and s11 P05 (last segment at least 8, 8 k on a uniform-scale rung)",

        ValidationRule.RouteSelfOverlap

            => "pair table d1 s3 (S, S on one route, not consecutive)",

        ValidationRule.PlaceCollapse

            => "v4.4 s9.1 with checker v5.2 PLACE_COLLAPSE (coinciding place points)",

        ValidationRule.EndAtPlace

            => "v4.4 s11 Q4 and s9.1 (ends on the place-f32 points)",

        ValidationRule.Heading

            => "v4.4 s6.4 and s11 Q4 (outward headings)",

        ValidationRule.AuthoredSide

            => "v4.4 s11 Q3; contract A d2 s1 (authored sides honoured)",

        ValidationRule.OwnEndpointContact

            => "v4.4 s11 Q4 and s6.4 (contact segments and arrowhead do not penetrate; at an outline port beyond the 7/8 allowance square, and at PunchedTape's wave ports beyond 3/4 of the port's centreline, the wave's stretch h/10 sqrt(8 s/w - 16 s^2/w^2) at s = 3/4, C-217)",

        ValidationRule.OwnEndpointInk

            => "v4.4 s11 P09 (no ink in the own endpoint outlines away from the contact)",

        ValidationRule.RouteClearance

            => "v4.4 s3 and s11 P09 (8 from non-incident nodes and header bands)",

        ValidationRule.PlaceExclusive

            => "v4.4 s6.5 and s11 Q1, Q5 (place exclusivity)",

        ValidationRule.NeighbouringPlaces

            => "v4.4 s6.5 and s11 Q5 (8 between neighbouring places, arrowheads included)",

        ValidationRule.RouteCollinear

            => "v4.4 s11 P10, P11; pair table d1 s3 (no collinear overlap or touching)",

        ValidationRule.RouteTouch

            => "v4.4 s11 P10, P11; pair table d1 s3 (no touching)",

        ValidationRule.RouteInkClearance

            => "v4.4 s3, s5 and s11 P10 (8 between routes outside crossing regions)",

        ValidationRule.LabelCarrier

            => "v4.4 s8 and s11 P12 (a label lies on a carrier of its own route)",

        ValidationRule.LabelCentred

            => "v4.4 s8 and s11 P12 (centred across its carrier, exactly)",

        ValidationRule.LabelInterval

            => "v4.4 s8 and s11 P12 (inside the eligible interval, 4.75 at each bend end)",

        ValidationRule.CarrierTooShort

            => "contract A d2 s1 and s5; v4.4 s8 (the carrier holds the label with its clearances)",

        ValidationRule.CarrierOwnership

            => "v4.5 Q7 (a segment owned by its edge alone)",

        ValidationRule.TerminalZone

            => "v4.5 Q7 (terminal zone, directed distance d >= 14, equality eligible)",

        ValidationRule.LabelClearance

            => "v4.4 s3 and s11 P12 (4 from boxes, labels, foreign ink, own non-carrier ink and arrowheads)",

        ValidationRule.NodeSeparation

            => "v4.4 s4 and s11 P08 (boxes apart, 16 as the least gap)",

        ValidationRule.LaneOrder

            => "v4.4 s11 P08; pair table d1 s2 (authored order, adjacent, inside I)",

        ValidationRule.HeaderBand

            => "v4.4 s11 P08; pair table d1 s2 (band at its side with its assigned thickness)",

        ValidationRule.HeaderCrossExtent

            => "contract A d2 s5 (the admitted size assignment: a band's length along its side at least its minimum cross extent)",

        ValidationRule.RectangleDomain

            => "contract A d2 s5; v4.4 s9 (every rectangle has a finite, non-negative width and height)",

        ValidationRule.NodeInLane

            => "v4.4 s3 and s11 P08 (8 inside the lane, 8 from its header band)",

        ValidationRule.InnerRectangle

            => "v4.4 s11 P07; pair table d1 s2 (everything inside the inner rectangle)",

        ValidationRule.NumericDomain

            => "contract A d2 s4 (exact arithmetic)",

        ValidationRule.BudgetExhausted

            => "optimizer b1c metering rule",

        ValidationRule.Cancelled

            => "optimizer b1c metering rule",

        ValidationRule.NodeClearance

            => "v4.5-r7 delta draft 8, Node clearance at D, basis OWNER (route ink at least D from every node outline outside the source and target contact regions, actual outline, equality eligible)",

        ValidationRule.LabelNodeClearance

            => "v4.5-r7 delta draft 8, Label clearance to nodes at D, basis OWNER (every label box at least D from every node outline, no exception, actual outline, equality eligible)",

        ValidationRule.CrossLaneLabelOutsideSourceLane

            => "metric domain 03 section 2 and construction 05 section 5.4 (a cross-lane decision label inside its source lane, label clearance 4, equality eligible)",

        ValidationRule.ForwardDecisionBranchNotStraight

            => "metric domain 03 section 4 (every forward decision branch straight along its whole length; only a natural return may bend)",

        ValidationRule.ReturnInkOutsideLane

            => "construction 05 rulings 02 section 3 (natural-return ink inside its lane, or before its final segment inside its source lane, clearance 4)",

        ValidationRule.UnsupportedIrreducibleCycle

            => "architecture note section 3 item 1 (natural-returns capability: every cycle broken by a natural return, checked on the request's structure)",

        ValidationRule.UndefinedConvention

            => "public boundary (an undefined convention value is refused by name before any work, never run as an older profile)",

        ValidationRule.TreeRecord

            => "integrated design 02 section 3.1 with shared-ink design 02 section 2 (rule 1)",

        ValidationRule.TreeOutsideFamily

            => "integrated design 02 section 3.1 with shared-ink design 02 section 2 (rule 2, the family restriction)",

        ValidationRule.TreeAnchor

            => "integrated design 02 section 3.1 with shared-ink design 02 section 2 (rule 3)",

        ValidationRule.TreeSpine

            => "integrated design 02 section 3.1 with shared-ink design 02 section 2 (rule 4)",

        ValidationRule.TreeOrder

            => "integrated design 02 section 3.1 with shared-ink design 02 section 2 (rule 5, travel order)",

        ValidationRule.TreeJunction

            => "integrated design 02 section 3.1 with shared-ink design 02 section 2 (rule 6)",

        ValidationRule.TreeTerminal

            => "integrated design 02 section 3.1 with shared-ink design 02 section 2 (rule 7)",

        ValidationRule.TreeOwnership

            => "integrated design 02 section 3.1 with shared-ink design 02 section 2 (rule 8, interval ownership)",

        ValidationRule.TreeArrowhead

            => "integrated design 02 section 3.1 with shared-ink design 02 section 2 (rule 9)",

        ValidationRule.TreeLabel

            => "integrated design 02 section 3.1 with shared-ink design 02 section 2 (rule 10)",

        ValidationRule.TreeMember

            => "integrated design 02 section 3.1 with shared-ink design 02 section 2 (rule 11); under link-compact-lanes/4 owner rule C-054 admits forward decision branches as members of a join, each label on its own ink before the join",

        ValidationRule.TreeContact

            => "integrated design 02 section 3.1 with shared-ink design 02 section 2 (section 2.2 exemptions and 2.3 crossing squares)",

        ValidationRule.FalseConnectivity

            => "integrated design 02 section 3.1 with shared-ink design 02 section 2 (section 2.4, semantic directed connectivity)",

        ValidationRule.LostConnectivity

            => "integrated design 02 section 3.1 with shared-ink design 02 section 2 (section 2.4, semantic directed connectivity)",

        ValidationRule.ReturnCorridorBlocked

            => "integrated design 02 section 5.3 (return-routes/1, corridor clearance: every corridor D plus half a stroke beyond every node and label box whose flow extent meets it)",

        ValidationRule.BendLicenceRefused

            => "integrated design 02 section 5.5 with addendum 02-bounds (bend-licence/2: every premise of a StrictAlternatePath, InterveningTarget or SpaceOverflow certificate is checked against the request; a refused licence licenses no bend)",

        ValidationRule.Comb2SideOrder

            => "integrated design 02 section 5.2 with threeway-design-02 section 6 (comb/2: on each side of a join's spine a farther member has the smaller run; equal distances on one side are refused)",

        ValidationRule.FoldRecord

            => "integrated design 02 section 5.1 (fold/2: the geometry member fold records per band its index, nodes, sign, boundary form, origin and transform, and its turn edges; the validator rebuilds all of it)",

        ValidationRule.FoldSign

            => "integrated design 02 section 5.1 (signs: band 0 has the request's sign, a serpentine boundary reverses it and the other forms keep it; reconstructed from the direction and the recorded forms, never from parity)",

        ValidationRule.FoldPartition

            => "integrated design 02 section 5.1, fold-reading/2 F1 (bands partition the nodes, forward edges go to the same or the next band, natural returns stay in one band, no forward decision branch is a turn edge, no cut inside a closed three-way block)",

        ValidationRule.FoldOrder

            => "integrated design 02 section 5.1, fold-reading/2 F2 (band boxes disjoint and ordered on the band axis)",

        ValidationRule.FoldMonotone

            => "integrated design 02 section 5.1, fold-reading/2 F3 (every in-band forward route monotone in its own band's sign)",

        ValidationRule.FoldTurn

            => "integrated design 02 section 5.1 with addendum 01 F2, fold-reading/2 F4 (at most the turns a boundary may hold; a straight join, an end-around or an offset join for a serpentine turn, fold 1.4's shapes otherwise; no turn leaves its bands' span; every flow segment of a serpentine turn moves with its piecewise reference sign)",

        ValidationRule.FoldNearSide

            => "integrated design 02 section 5.1, fold-reading/2 F6 (near sides, in band frames, as fold-reading/1)",

        ValidationRule.NodeRatioOffGrid

            => "link-compact-lanes/4 addendum 03 sections 1.1 and 1.2 (kind-ratio/1 and ratio-grid/1: every node box is box(k) = (p k / 4, q k / 4) of its kind's ratio, k an integer of at least 1)",

        ValidationRule.LicensedArrivalOutsideFamily

            => "link-compact-lanes/4 addendum 03 section 4 (licensed-arrival/1: SideDown, LicensedNearSide or LicensedFarSide under a StrictAlternatePath, departure, label, LT, far-side clearance and lane containment)",

        ValidationRule.PairChoiceOutsideFamily

            => "link-compact-lanes/4 addendum 03 section 5.1 (pair-wave/1: eligibility rebuilt from the request, both branches straight across, flow places empty, record matches the drawing)",

        ValidationRule.SameRowReturnOutsideFamily

            => "link-compact-lanes/4 addendum 03 section 5.2 (same-row-return/1: route word, equal rows, places, original-graph dominance, free flow-end sides, corridor and label clearance, lane containment)",

        ValidationRule.ForwardJogOutsideFamily

            => "link-compact-lanes/4 addendum 03 section 5.3 (forward-jog/1: route word, places, monotone flow, stubs, whole-scene clearance; forward-jog/2: the jog may join two lanes)",

        ValidationRule.BusOutsideFamily

            => "link-compact-lanes/4 addendum 03 section 6 (bus-join/1: eligibility, one stem, member paths drop, bus run toward the stem, stem, ownership)",

        ValidationRule.BusLevelSplit

            => "link-compact-lanes/4 addendum 03 section 6 (bus-join/1: the bus lies on exactly one level)",

        ValidationRule.BusCycle

            => "link-compact-lanes/4 addendum 03 section 6 (bus-join/1: the union of member paths, split at every contact, is a connected acyclic orthogonal tree)",

        ValidationRule.DecisionSplitOutsideFamily

            => "link-compact-lanes/4 single-junction tree families (decision-split/1: two or three forward branches of one decision with one admitted label identity, one trunk from one side midpoint to one junction, distinct directions there, one physical label on the trunk mapped to every member, one arrowhead per member at its target)",

        ValidationRule.InLaneSidewaysOutsideFamily

            => "link-compact-lanes/4 placement freedom (decision-roles/1 with in-lane-sideways/1: one decision's whole role assignment; a sideways branch is one straight segment on the decision's row into its target's facing side, its label's near edge D from the decision)",

        ValidationRule.FanInOutsideFamily

            => "link-compact-lanes/4 single-junction tree families (laned-fan-in/1: two or three forward edges from different sources into one side midpoint, one junction on the line through it in the target's lane or the lane-free body, distinct approach directions, one shared tail, private labels; under laned-fold/1 the flow read in the anchor's band)",

        ValidationRule.GridRowNotShared

            => "link-compact-lanes/4 grid-rows/1 (one centre line per logical row across every column of a frame, the row map rebuilt from the drawn arrangement)",

        ValidationRule.GridRowConflict

            => "link-compact-lanes/4 grid-rows/1 (same-row relations from straight across links, forks and SpaceOverflow rows, later-row relations from every other forward edge, no contradiction)",

        ValidationRule.LaneNodesNotCentred

            => "link-compact-lanes/4 lane-node-centering/2 (C_low + C_high = Lane_low + Lane_high for every nonempty lane, exact, while the centred needs fit the pool; otherwise each group's centring translation, clamped so its content stays inside its lane, is zero)",

        ValidationRule.FoldTrackNotShared

            => "link-compact-lanes/4 fold-tracks/1 (a straight join or an end-around puts its exit row and entry row on one column track; rows of one track group on one track share one centre line along the flow)",

        ValidationRule.LaneSpareNotEqual

            => "link-compact-lanes/4 equal-spare-lanes/1 (equal spare widths: W_i = N_i + S with N_i derived from the header minimum and the content's symmetric room, or its reach itself when the symmetric needs exceed the pool, S exact, borders by the cumulative quarter-point floor)",

        ValidationRule.GridRowBandsOverlap

            => "link-compact-lanes/4 grid-rows/2 (every row a band as tall as its tallest member and its across labels, consecutive bands of a frame at least the node separation 16 apart along its flow)",

        ValidationRule.LaneContentOutside

            => "link-compact-lanes/4 equal-spare-lanes/1 (equal spare widths: lane content attributed by edge semantics, every segment and label of an in-lane edge inside its lane with half a stroke and the 4 pt inset)",

        ValidationRule.SubColumnOutsideFamily

            => "link-compact-lanes/4 placement freedom (laned-roles/1 with sub-columns/1: a lane's columns, identity (lane, creating edge), the creator's adjacent position, chain membership by whole-request degree, one centre line per column; sink-rows/1: each declared sink row is the rebuilt row, under laned-fold/1 the band-local row, and with no rebuilt row it fails)",

        ValidationRule.SinkArrivalOutsideFamily

            => "link-compact-lanes/4 placement freedom (sink-arrival/1: a forward route into a true sink that may arrive against the flow, orthogonal, between side midpoints, declared, its label at the minimum source offset on its first segment, without a crossing; under laned-fold/1 inside one band and against that band)",

        ValidationRule.UsableRectangleNotRecomputed

            => "slide-obstacles/1 with usable-rectangle/2 (one maximal free rectangle of the inner rectangle, recomputed from the request's obstacles, clearances and inner rectangle; never read from a candidate)",

        ValidationRule.ObstacleClearance

            => "slide-obstacles/1 obstacle-clearance/1 (every node box, lane bounds, header band, label box, route ink and arrowhead outside the open interior of every foreground keep-out, the obstacle's bounds grown by its clearance; equality legal)",

        ValidationRule.LanedRoleRecordOutsideFamily

            => "link-compact-lanes/4 placement freedom (laned-roles/2: one complete role record per family decision rebuilt from the request, every entry and branch on the side its geometry shows, injective ports outside validated trees, each branch under its own authorization: an ordinary straight rule, a verified licence, a verified tree, the sideways predicate or SinkArrival against the flow, under laned-fold/1 against the decision's band, into an eligible true sink's plan Bottom)",

        ValidationRule.ParallelBundleRule

            => "link-compact-lanes/4 parallel-bundles/1 (parallel edges of one source and one target sharing one side midpoint of the target as a fan-in, of the source as a fan-out, or both, around one straight member, only when the shared node has no free place left; side midpoints only)",

        ValidationRule.ProcessForkOutsideProjection

            => "link-compact-lanes/4 process-bus-fork/1 (an ordinary process root with no original semantic entry, its complete forward outgoing set of at least two unlabelled edges to distinct targets, no natural return, any authored side the fork's own after the frame mapping, leaving its flow-end midpoint)",

        ValidationRule.ProcessForkMembers

            => "link-compact-lanes/4 process-bus-fork/1 (the record lists exactly the source's complete forward outgoing set once each, with every member's original target site and empty label value)",

        ValidationRule.ProcessForkSource

            => "link-compact-lanes/4 process-bus-fork/1 (the record's source is the source of every member)",

        ValidationRule.ProcessForkShape

            => "link-compact-lanes/4 process-bus-fork/1 (one flow-axis stem from the source's flow-end midpoint, one straight cross-flow bus, each member's own straight drop into its target's flow-start midpoint, at most one straight member through the corner, the union one connected acyclic tree)",

        ValidationRule.ProcessForkSplitLevel

            => "link-compact-lanes/4 process-bus-fork/1 (one bus level, one cross run per member, no second split level)",

        ValidationRule.ProcessForkOwnership

            => "link-compact-lanes/4 process-bus-fork/1 (member order with one block per side nearest the stem first, junctions, and shared intervals whose owners are the members whose polylines run along them, one contiguous range of the order, shrinking outward from the stem, equal to the ones rebuilt from the geometry)",

        ValidationRule.IncomingGroupOutsideProjection

            => "link-compact-lanes/4 incoming-groups/2 group (a bank at its target's flow-start place and a side-aligned group at a side, no forward decision branch among its members and no authored side its construction does not use; in a laned request only the bank of every arrival at the back site)",

        ValidationRule.IncomingGroupMembers

            => "link-compact-lanes/4 incoming-groups/2 group record (its members exactly the target's forward arrivals at its place, once each)",

        ValidationRule.IncomingGroupShape

            => "link-compact-lanes/4 incoming-groups/2 group record (a bank: each member's own drop from its source's flow-end midpoint, one collecting bus level, one terminal stem into the flow-start midpoint, at most one straight member through the corner; a side-aligned group: one collecting line on the target's row through the collinear member's one straight segment, every other member its own drop onto it between the place and the collinear source; no cascade or stepped line, the union one connected acyclic tree)",

        ValidationRule.IncomingGroupOwnership

            => "link-compact-lanes/4 incoming-groups/2 group record (a bank's member order with one block per side nearest the stem first, a side-aligned group's drops nearest the place first and its collinear member last, junctions, and shared intervals whose owners are the members whose polylines run along them, one contiguous range of the order, growing toward the terminal, equal to the ones rebuilt from the geometry)",

        ValidationRule.IncomingPartition

            => "link-compact-lanes/4 incoming-groups/2 partition record (one per participating target: its complete forward arrival set in ordinal order once each with source, actual entry site and label carrier; its groups exactly the ones the routes' entry sites make, one per site in the order back, right, left, flow; each group's construction allowed by its site and size, a direct arrival's route of its construction's shape, each nonsingleton group naming its own valid group record, and every group record stated by its target's partition record)",

        ValidationRule.OutlinePort

            => "document-data-disk/1 outline-port/inward-eighth/1 (a Data Left or Right and a Document Bottom place is the exact rational point of the preset outline on the side's midline, moved inward along the normal to the next 1/8 pt grid point, 0 to 1/8 inside the outline; coordinates of magnitude below 2^20; preset-outline-table/1, the Data ports native confirmed, the Document wave analytic)",

        ValidationRule.LooseOutsideFamily

            => "loose-bands/1 family (every loose component a simple path whose links all point one way, at most one in-lane neighbour attached at one path end, and that neighbour in the first or the last lane); under loose-bands/2 the same family with one unlabelled attachment edge at most per component, no two links on one pair of members, and at most two more attachments on one neighbour than the bands beside its lane, at most one out of a Decision for each such band",

        ValidationRule.LooseMembership

            => "loose-bands/1 membership read from the geometry (a loose node outside every lane and at least 8 from the lanes on the stacking axis; a lane node inside the lanes)",

        ValidationRule.LooseBand

            => "loose-bands/1 outer bands (one band per component, an attached component's band adjacent to its neighbour's lane, a non-empty band as thick as its largest node or in-band label cross size with the lanes ending 8 after it, an empty band reserving nothing, attached runs of one band at least the axis gap apart)",

        ValidationRule.LooseBandLink

            => "loose-bands/1 band links (one straight segment: an attachment from the neighbour's side facing the band to the loose node's side facing the lanes, a run link from the downstream side of a member to the upstream side of the next one in flow order)",

        ValidationRule.LooseBandPlacement

            => "loose-bands/1 placement (members centred on their band's centre line, consecutive members of a run exactly their link gap apart, max(D + 8, 16) or Gmin for a labelled link, runs inside the band's body, an unattached block packed in authored order with the axis gap and centred in the largest free stretch of its band)",

        ValidationRule.LaneReading

            => "lane-reorientation/1 effective lanes (one coherent set of authored lanes across the requested axis, read on that axis in authored order, every header on the flow-start side, one band for every headed lane: the greatest of the native 32 pt Top or Bottom or 80 pt Left or Right and each header's measured line height plus 8 or 12 on the quarter grid; the context's reading and header records equal to the ones rebuilt from the original request)",

        ValidationRule.ReturnLabelOutsideFamily

            => "decision-return-labels/1 (a labelled natural return into another lane only under the bound authority, out of a Decision, unfolded, on the BackSide construction: first segment against the flow from the decision's flow-start side midpoint along its column, label centred on it with its near edge exactly D beyond the decision, the segment at least D plus the label's flow extent plus 4.75 long; every other labelled cross-lane return refused); under link-compact-lanes/4 owner rule C-054 lifts it: such a return takes any clean shape other returns may take, its label on its own segment",

        ValidationRule.LooseTwoBand

            => "loose-bands/2 bands (the context's bound band of every component rebuilt from the original request, in the ordinal order of its least member, one the component is offered: the band beside its neighbour's lane when attached, either band when unattached; each component wholly in its bound band; a non-empty band as thick as the largest stacking extent of its members and in-band link labels with the lanes ending 8 after it, an empty band reserving nothing; every band box centred on its band's centre line; each run link one straight segment from the downstream side of a member to the upstream side of the next, consecutive members exactly max(D + 8, 16) apart, or Gmin for a labelled link; every run inside the lanes' body; the components of one band at least max(D + 8, 16) apart along the flow)",

        ValidationRule.LooseTwoAttachment

            => "loose-bands/2 attachments (one straight segment from the neighbour's side facing the band to the loose end's side facing the lanes, the loose end on the neighbour's row; or one bend from the neighbour's flow-end side, the loose end after it, or its flow-start side, the loose end before it, into the loose end's side facing the lanes, the corner at the neighbour's column and the loose end's row, the stub at the neighbour at least D departing and 14 arriving; never from the side away from the band; a site of the neighbour no other entry, exit, return or attachment takes; held by no declared tree, so no shared ink and no junction; an attachment whose source is a Decision straight)",

        ValidationRule.NodeContentRegion

            => "document-data-disk/1 content region (the preset text rectangle on the drawn box holds the node margins, binary32 7.2 and 3.6, k times on a uniform-scale rung under HostTextFit, and the box holds the content need the record assigns through that rectangle; preset-outline-table/1, native confirmed)",

        ValidationRule.LanedFoldRecord

            => "laned-fold/1 record (the geometry member lanedFold: per band its index, sign, form and nodes, every (lane, band, sub-column) region with its members, every band's local rows and every turn edge; laned requests only, never beside fold/2; the validator rebuilds all of it)",

        ValidationRule.LanedFoldPartition

            => "laned-fold/1 bands (consecutive segments of the canonical forward order, every forward edge in its band or into the next, natural returns and three-way blocks inside one band, the turn edges exactly the forward edges between consecutive bands)",

        ValidationRule.LanedFoldRegion

            => "laned-fold/1 regions (one region per node-bearing (lane, band), its members the band's nodes of that lane in reading order, inside the lane, a lane's regions across it in band order)",

        ValidationRule.LanedFoldRow

            => "laned-fold/1 local rows (each band's rows are its frame's grid rows rebuilt from the drawn routes, shared across the lanes of the band)",

        ValidationRule.LanedFoldTurn

            => "laned-fold/1 turns (a straight join is one cross-axis segment from the exit's side facing the entry to the entry's facing side; no node of the exit's region beyond the exit's centre toward the entry, none of the entry's region before the entry's centre; under laned-jogs/1 an end-around is three segments out of the exit's flow-end side, across beyond every node of its two bands, and into the entry's flow-start side)",

        ValidationRule.LanedFoldMonotone

            => "laned-fold/1 band reading (every flow-axis segment of a forward route inside one band travels in that band's direction, except on an independently valid SinkArrival route: declared under laned-roles/2, into a true sink, straight or one cross segment then one flow segment against the band, at the sink's plan Bottom)",

        ValidationRule.LaneColumnsRecord

            => "lane-serpentine/1 record (the geometry member laneColumns: every column with its lane, index, sign and members, every edge with its construction, an h-v-h edge's corridor and the columns its across segments pass; laned requests only, never beside fold/2 or lanedFold; the validator rebuilds all of it)",

        ValidationRule.LaneColumnsPartition

            => "lane-serpentine/1 columns (every node once, in a column of its own lane, each column's members in canonical forward order, not necessarily contiguous in it)",

        ValidationRule.LaneColumnsOrder

            => "lane-serpentine/1 column geometry (a column's members on one axis, a lane's columns across it in index order, consecutive members advancing in the column's direction along the flow)",

        ValidationRule.ProcessReturnLabelOutsideFamily

            => "process-return-labels/1 (a labelled natural return out of another kind than a Decision only under the bound authority listing it, on the carrier a Decision's return label uses: in one lane and unfolded the corridor, its label centred on the run against the flow with its near edge exactly D beyond the source's flow-start side and its far edge at least 7 before the bend into the last segment, 4.75 before another bend; into another lane the BackSide construction of decision-return-labels/1; in one lane of a folded drawing the source run, its label centred on it with its near edge exactly D beyond the source's cross side and its far edge at least 4.75 before the bend; every other such label refused)",

        ValidationRule.LooseParallelLinks

            => "loose-parallel-links/1 (within loose-bands/2, a parallel group of a loose run is parallel-bundles/1's at side midpoints: one straight spine from u's flow-end side to v's flow-start side, every other member a forward U, a fan-in into the spine's join, a fan-out from its fork or a loop through both; every corridor at least the boxes' larger half plus 14.75 from the centre line, corridors of one side nested with the farther one's junctions nearer the shared box; a forward U's or fan-in's label exactly D beyond u's box, a fan-out's or loop's exactly 4.75 after its arm, far edges 7 before a bend into an arrowhead's segment and 4.75 before any other; the pair exactly its group gap apart; each band's centre line its outer reach from the pool edge and the lanes 8 beyond its inner reach)",

        ValidationRule.LaneColumnsEdge

            => "lane-serpentine/1 edges (column: consecutive members, one segment with the column's flow; return: the natural return between consecutive members, one segment against it; handoff: one level segment across the flow between facing sides; h-v-h: a non-decision forward edge as across, along a corridor beside its recorded column, across into the target's side facing it; the crossings every across segment makes in travel order)",

        ValidationRule.LanedFoldSharedStructure

            => "laned-fold/1 shared structures (every tree's anchor and every member's two ends in one band)",

        ValidationRule.MultiwayPartition

            => "multiway-split/1 decision partition (multiway-partition/1): a family decision's every forward branch once, its actual departure site, no flow-start site, one tree or one direct branch per site, every group of two or more exactly the members of one valid split tree at that site, every split tree named by its decision's record, the family premise recomputed from the request",

        ValidationRule.MultiwayTreeShape

            => "multiway-split/1 tree: members of one decision leave one admissible site along its outward direction, distinct targets, no natural return, never against the flow; the union is an orthogonal tree rooted at the anchor with one trunk, every divergence an orthogonal split junction of two to three out-arms (four arms with the trunk), no member meeting another after diverging, private approaches within the approach track family the record names (multiway-tracks/1), junctions inside the body or lane",

        ValidationRule.MultiwayOwnership

            => "multiway-split/1 record: member order with contiguous owner ranges, one private start per member, every split point with its arm set and owner ranges, every shared interval with its owners, equal to the ones rebuilt from the geometry; an unrecorded or invented junction is refused",

        ValidationRule.MultiwayLabelCarrier

            => "private-label-centring/1: a partition member's label lies on its first private straight carrier, rebuilt from ownership, and the eligible interval (4.75 at a junction, ownership boundary or bend, none at a direct source endpoint, 14 at the target) holds it",

        ValidationRule.MultiwayLabelCentre

            => "private-label-centring/1: the label's along-axis centre is the exact midpoint of its eligible interval",

        ValidationRule.LaneTrunkEvenColumn

            => "lane-trunk/1's even column (owner, C-327): each target of a lane trunk that feeds one arrival bank stands evenly, its entry stretch from the tree's bus equal to its exit stretch to the bank's bus",

        ValidationRule.RegionRecord

            => "region-tree/1 record (regionPlacement): rule region-tree/1 and family staggered-regions/1, every region and column once, every node in exactly one column, every column index the canonical rank of its opener among its region's openers",

        ValidationRule.RegionDecomposition

            => "region-tree/1: the split-merge regions rebuilt from dominators and postdominators of the forward skeleton (members strictly dominated by the split and strictly postdominated by its merge, the innermost owner, the root merge when the split dominates it) equal the recorded ones",

        ValidationRule.RegionOwnership

            => "staggered-regions/1: every recorded column is exactly one local column rebuilt from the geometry, the nodes joined by straight forward routes along the flow",

        ValidationRule.RegionColumnOutsideDomain

            => "staggered-regions/1: a column belongs to its opener's region, and every member is owned by that region or a descendant of it",

        ValidationRule.RegionColumnLine

            => "local-rows/1: the members of one column lie on one cross centre line",

        ValidationRule.RegionColumnOrder

            => "local-rows/1: a column lists its members in their order along the flow",

        ValidationRule.RegionRowBands

            => "local-rows/1: consecutive members of one column keep the node separation between their boxes along the flow; a drawing that carries the record declares its regions, and these rules replace the global row rules (GridRowNotShared, GridRowBandsOverlap) for it",

        ValidationRule.UniformScaleFactor

            => "uniform-scale/1 (owner rule C-026): the enlargement is a whole number of 1024ths above 1, at most 2, and every text at or above the request's floor divided by it stays at or above it; a text set below the floor is kept at its size (owner decision 26)",

        ValidationRule.UniformScaleMismatch

            => "uniform-scale/1 (owner rule C-026): every coordinate, extent and font of the drawing is the unscaled drawing's shrunk by the enlargement (the binary32 rounding of the binary64 quotient), every id, side and line count the same",

        ValidationRule.UniformScaleOutOfScope

            => "uniform-scale/1 (owner rule C-026): declared only under link-compact-lanes/4, on a context bound to no rectangle, never nested",

        ValidationRule.FreePlacementRecord

            => "link-compact-lanes/4 free-placement/1 record (owner rules C-017 and C-033: the root member freePlacement names rule free-placement/1 and its runs, each with an id, a direction on the slide (Down, Up, Left or Right) and its members; every node in exactly one run, runs' regions (their members' bounding boxes, one per lane a run has members in) disjoint; never beside another layout record); a drawing that carries the record declares its runs: the grid rows, the straight forward decision branches, the forward-jog and same-row-return shapes, the against-flow sink arrivals and, in a laned drawing, the equal spare lane widths and the centred node groups do not bind it, and with a valid record the run rules and the free layout's lanes do (every lane rule of content and headers holds)",

        ValidationRule.FreePlacementFlow

            => "link-compact-lanes/4 free-placement/1 flow (owner rule C-033: every segment of a forward line along a run's axis that passes through one of the run's regions moves in the run's direction; turns between runs are free and clean)",

        ValidationRule.LineCrossing

            => "the owner's decision C-060 (Rules, Crossings), under link-compact-lanes/4 on every drawing: no line ever crosses another",

        ValidationRule.OrderingRecordMismatch

            => "ordering-constraints/1 (owner decisions 35, 38 and 39): the drawing's brokenOrdering names exactly the entries the drawn boxes break by the host's tests (rightOf target.left >= anchor.right, leftOf target.right <= anchor.left, above target.bottom <= anchor.top, below target.top >= anchor.bottom, sameRow and sameColumn centres within half a point), in turn order, each with its weight and its reason (the admission fact, else notHonoured); the count is a report and never refuses",

        ValidationRule.ForwardAroundOutsideFamily

            => "link-compact-lanes/4 forward-around/1 (owner rule C-041): a declared around route is a forward route between two lanes, out of its source's side away from its target's lane, along the flow, across, back against the flow and into its target's side away from its source's lane, crossing no other line; it relates no rows, and a target only around routes enter takes the row whose centre line it lies on",

        ValidationRule.IconMemberMismatch

            => "node-icons/1 icon member (every icon node states its icon {box, sizePt}, and no text node states one)",

        ValidationRule.IconSizeMismatch

            => "node-icons/1 icon size (sizePt is the policy's size at the drawn font, fixedPt or max(1, round half to even(font x fontRatio) x scale) in binary32, capped against the drawn box above 16 pt as the product caps it; the box is that size square)",

        ValidationRule.IconGapViolated

            => "node-icons/1 icon place (the product's group centring: the icon, the gap and the label centred along the icon's axis, no nearer the box's edge than 0, the icon centred across; so it lies one gap from the label)",

        ValidationRule.IconOutsideContent

            => "node-icons/1 icon inside the content (the icon box inside the node's text area, the product's FlowchartTextArea fraction of the drawn box centred on it, exact; touching allowed)",

        ValidationRule.IconMarginMissing

            => "node-icons/1 text margins (an icon node states margins, and they are the product's: for iconText the icon side's min(size + gap, 0.9 of that axis of the box) and the other three 0, for iconOnly all four 0)",

        _ => "unknown",
    };
}
