/*
 * Decides when the staged layout search may stop early, and counts how many descriptors after a
 * given one still need a visit. A Run starts with empty collections and int.MaxValue wave markers,
 * then compares the incumbent Result's key against per-stage floors (lane, folded or unfolded)
 * built from the request's sized nodes. Under the "link-compact-lanes/4" profile a stop needs
 * floor quality, while other profiles stop at the first zero-crossing result. Open discounts
 * descriptors that are already proved by recorded assignments or dominated by a bound, and charges
 * that work to a shared remaining budget. Breach keeps the first lost premise, and
 * InvalidateBounds later rewrites the unit rows that relied on bounds.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Search;

internal static partial class ThirdProfileSearch {
    private sealed partial class Run {
        /// <summary>
        /// The int.MaxValue wave and placement markers sit above any real stage index until they
        /// are assigned. _assigned and _adaptCost compare keys ordinally, and _groupNotes compares
        /// by reference.
        /// </summary>
        public Run(AdmittedContext context, CancellationToken token, StructuralOptions opt, ISizeProvider provider, AdaptedRequest adapted, int arrangements) {
            _context = context;
            _token = token;
            _options = opt;
            _sizes = provider;
            _request = adapted;
            _arrangements = arrangements;
            Rows = new();
            Units = new();
            _needs = new();
            _missingNeeds = new();
            _lines = new();
            _assigned = new(StringComparer.Ordinal);
            _brackets = new();
            _blocks = new();
            _rechecks = new();
            // Ratio-based class counting is on only for the compact-lanes profile, and text-box
            // grouping also needs NodeSizing to be set.
            _ratio = _options.Profile == "link-compact-lanes/4";
            _textBox = _options.Profile == "link-compact-lanes/4" && _options.NodeSizing != null;
            _textNeeds = new();
            _textBoxes = new();
            _tableWork = -1;
            _chainAreas = new();
            LabelWidths = new();
            // The memo uses the bank from the options when one is given, and otherwise a fresh
            // WorkBank owned by this run.
            _solveMemo = new SideSolveMemo { ProbesOff = _options.WithoutProbeMemo, Bank = _options.Bank ?? new WorkBank() };
            _chains = new();
            _assignments = new();
            Clock = Stopwatch.StartNew();
            Descriptors = new();
            Names = StageNames;
            ExistingStages = 2;
            UnitCeiling = UnitProposalCeiling;
            PairWaveStart = int.MaxValue;
            PairReached = new();
            TreeWaveStart = int.MaxValue;
            TreeWaveEnd = int.MaxValue;
            PlacementStart = int.MaxValue;
            PlacementSinks = new();
            RolesStart = int.MaxValue;
            RoleCounts = ImmutableArray<int>.Empty;
            ForkStart = int.MaxValue;
            ForkRoots = Array.Empty<string>();
            IncomingTargets = Array.Empty<string>();
            IncomingSizes = Array.Empty<int>();
            ForkOverCapacity = Array.Empty<string>();
            TreeReached = new();
            TreeProofCovered = ImmutableArray<bool>.Empty;
            TreeProofSkipped = new();
            _needCost = new();
            _adaptCost = new(StringComparer.Ordinal);
            BoundRows = new();
            ClosedByFloor = new();
            _nogoods = new();
            _routerOn = _options.Router.Mode != default;
            _tally = new RouterRunSummary();
            _groupNotes = new(ReferenceEqualityComparer.Instance);
            Diagnostic = new();
            _regionLearned = new();
            _poolRefused = new(StringComparer.Ordinal);
            SharedLadderOpen = true;
        }

        /// <summary>
        /// The with expression returns a changed copy, so the caller's request stays as it was.
        /// </summary>
        private AdaptedRequest Controlled(AdaptedRequest a)
            => _options.WithoutOffCentreLanes ? a with { CentredLanesOnly = true } : a;

        /// <summary>
        /// Every callback from BendLicences.Compute costs one step, and the steps are subtracted
        /// after the call, so remaining can go below zero. The result is true when any licence is
        /// of kind SpaceOverflow.
        /// </summary>
        private bool SpaceOverflowLicensed(ref long remaining) {
            var steps = 0L;
            var licences = BendLicences.Compute(_ad.Request, _ctx, _ad.Sizes.Inner, () => steps++);
            remaining -= steps;
            return licences.Any(l => l.Kind == BendLicenceKind.SpaceOverflow);
        }

        /// <summary>
        /// Stages 6 and 7 are lane stages, so new stages are 4, 5 and 8 onward.
        /// </summary>
        private static bool IsNew(int stage) => stage >= 4 && !IsLane(stage);

        private static bool IsLane(int stage) => stage >= 6 && stage < 8;

        private static int Base(int stage) => BaseOf[stage];

        /// <summary>
        /// A stage is folded when it is not a lane stage and BaseOf maps it to 2 or 3.
        /// </summary>
        private static bool Folded(int stage) => !IsLane(stage) && Base(stage) is 2 or 3;

        /// <summary>
        /// The class count is the number of distinct node kinds, unless WithClassFloors selects
        /// ClassFloor. Need terms are 1 and one per sized node only when the size provider
        /// implements IContentNeedProvider. The last argument is 0 for base 2 and 1 for base 3.
        /// </summary>
        private StageQuality FoldedFloor(int stage) {
            var kinds = new HashSet<int>();
            foreach (var node in _request.SizedNodes) {
                kinds.Add((int)node.Kind);
            }
            var needs = _sizes is IContentNeedProvider ? 1 : 0;
            return new StageQuality(0, _options.WithClassFloors ? ClassFloor : kinds.Count, needs, needs * _request.SizedNodes.Length,
                Dyadic.Zero, 2, Base(stage) == 2 ? 0 : 1) { AgainstFlow = AgainstFlowFloor, Version = QualityName(_options) };
        }

        /// <summary>
        /// Once the premise is broken this is always 0. Otherwise the return count is read once and
        /// cached, and a missing analysis gives 0.
        /// </summary>
        private int AgainstFlowFloor
            => _afPremiseBroken ? 0 : _returnCount ??= _request.Request.Analysis?.Returns.Length ?? 0;

        /// <summary>
        /// The checks run in order. Any crossings means no stop, and other profiles stop at once.
        /// The profile then needs the class floor, stops on a lower stage class, and refuses a
        /// higher class or a missing quality. Only the same class goes on to the quality
        /// comparison.
        /// </summary>
        private bool DeclaredStageStopReached(Result incumbent, int stage, int reachableFrom, Schedule plan) {
            if (incumbent?.Key is not { Crossings: 0 }) {
                return false;
            }
            if (_options.Profile != "link-compact-lanes/4") {
                return true;
            }
            if (!AtClassFloor(incumbent)) {
                return false;
            }
            if (incumbent.Key.StageClass < ClassOf(stage)) {
                return true;
            }
            if (incumbent.Key.StageClass > ClassOf(stage) || incumbent.Key.Quality is not { } quality) {
                return false;
            }
            var floor = IsLane(stage) ? LaneFloor(stage) : Folded(stage) ? FoldedFloor(stage) : UnfoldedFloor(stage);
            var order = quality.CompareTo(floor);
            // Equal quality still stops when the incumbent's descriptor is at or below
            // reachableFrom, for example descriptor 3 with reachableFrom 5. Descriptor 6 would not
            // stop.
            var reached = order < 0 || order == 0 && incumbent.Key.Descriptor <= reachableFrom;
            if (reached) {
                plan?.BoundReached.Add(stage);
                FloorStops++;
            }
            return reached;
        }

        /// <summary>
        /// The base-0 floor drops the need terms and turns LinesCompared off. Other bases add needs
        /// the same way FoldedFloor does.
        /// </summary>
        private StageQuality UnfoldedFloor(int stage) {
            var kinds = new HashSet<int>();
            foreach (var node in _request.SizedNodes) {
                kinds.Add((int)node.Kind);
            }
            var classes = _options.WithClassFloors ? ClassFloor : kinds.Count;
            if (Base(stage) == 0) {
                return new StageQuality(0, classes, 0, 0, Dyadic.Zero, 1, 0) { AgainstFlow = AgainstFlowFloor, LinesCompared = false, Version = QualityName(_options) };
            }
            var needs = _sizes is IContentNeedProvider ? 1 : 0;
            return new StageQuality(0, classes, needs, needs * _request.SizedNodes.Length, Dyadic.Zero, 1, 1) { AgainstFlow = AgainstFlowFloor, Version = QualityName(_options) };
        }

        /// <summary>
        /// Only base-0 and base-1 stages of the compact-lanes profile must reach AtFloor. Every
        /// other stage stops unconditionally, and floor stops are counted.
        /// </summary>
        private bool UnitStops(int stage, Result best) {
            if (_options.Profile != "link-compact-lanes/4" || Base(stage) is not (0 or 1)) {
                return true;
            }
            var atFloor = AtFloor(best);
            if (atFloor) {
                FloorStops++;
                _unitFloorStop = true;
            }
            return atFloor;
        }

        /// <summary>
        /// A null best or a quality with licensed bends fails. Otherwise the against-flow count
        /// must be within the floor and every geometry count must be zero.
        /// </summary>
        private bool AtFloor(Result best)
            => best?.Key.Quality is { LicensedBends: 0 } quality && quality.AgainstFlow <= AgainstFlowFloor
               && best.Key.Bends == 0 && best.Key.Joins == 0 && best.Key.OffsetSpines == 0 && best.Key.Around == 0 && best.Key.Runs == 0;

        /// <summary>
        /// With no reach the result counts as judged, and with no best it never does. Defer records
        /// a pending stop and still answers false.
        /// </summary>
        private bool StopsAt(int stage, Result best, ProposalSlot group, bool placing, RowReach reach) {
            var unitStage = _options.Profile == "link-compact-lanes/4" && Base(stage) is 0 or 1;
            var judged = best != null && (reach?.JudgedBelow(best.Key.Slot.Rows) ?? true);
            switch (StopDecision(best?.Key.Slot, group, placing, ReturnFamily, judged, unitStage, AtFloor(best), _vectorsOpen)) {
                case GroupStop.Stop:
                    return UnitStops(stage, best);
                case GroupStop.Defer:
                    _deferredStop = true;
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The first reason given is kept, because ??= leaves an existing ProofLost alone.
        /// </summary>
        private void RowPremise(RowReach reach) {
            if (reach?.LeastMoved is { } why) {
                Breach(why);
            }
        }

        private void Breach(string why) => ProofLost ??= why;

        /// <summary>
        /// This does nothing until a proof is lost. Rows skipped by design become Unreached, other
        /// outcomes stay, and every bound row gets the reason appended. The return value tells
        /// whether any bound or floor claim was affected.
        /// </summary>
        public bool InvalidateBounds() {
            if (ProofLost is not { } why) {
                return false;
            }
            foreach (var i in BoundRows) {
                var row = Units[i];
                Units[i] = row with {
                    Outcome = row.Outcome == UnitOutcome.SkippedByDesign ? UnitOutcome.Unreached : row.Outcome,
                    Detail = row.Detail + "; its bound lost its proof (" + why + "), so it is invalidated and no completeness is claimed on it"
                };
            }
            return BoundRows.Count > 0 || FloorStops > 0 || PhaseNSkippedByBound;
        }

        /// <summary>
        /// This is computed once: it counts the distinct class units among the sized nodes. With
        /// text boxes, kinds that share a TextBoxSizing group count once. Otherwise each kind is
        /// paired with 0 and counts alone.
        /// </summary>
        public int ClassFloor
            => _classFloor ??= _request.SizedNodes.Select(n => ClassUnit(n.Kind)).Distinct().Count();

        private (int, int) ClassUnit(ShapeKind kind)
            => _textBox ? TextBoxSizing.GroupOf(kind, null) : ((int)kind, 0);

        /// <summary>
        /// The class limit applies only under the compact-lanes profile, and the geometry counts
        /// must be zero in every profile.
        /// </summary>
        private bool AtClassFloor(Result r)
            => r.Key.Bends == 0 && r.Key.Joins == 0 && r.Key.OffsetSpines == 0 && r.Key.Around == 0 && r.Key.Runs == 0
               && (_options.Profile != "link-compact-lanes/4" || r.Key.Classes <= ClassFloor);

        public bool Closes(Result r) => r?.Key is { Crossings: 0 } && AtClassFloor(r);

        /// <summary>
        /// A stage name missing from Names gives index -1, which stops the search, as folded and
        /// lane stages do. Unfolded stages must also meet AtFloor.
        /// </summary>
        public bool StopsSearch(Result r) {
            if (!Closes(r)) {
                return false;
            }
            if (_options.Profile != "link-compact-lanes/4" || r.Key.Quality is null) {
                return true;
            }
            var stage = Array.IndexOf(Names, r.StageName);
            if (stage < 0 || Folded(stage) || IsLane(stage)) {
                return true;
            }
            return AtFloor(r);
        }

        private string ClosedDetail(int stage) {
            if (_options.Profile != "link-compact-lanes/4" || !Folded(stage) && !IsLane(stage)) {
                return "after the stage's first zero-crossing result";
            }
            return QualityName(_options) + ": the incumbent meets the folded stage's floor, so no reachable unit can improve the total key";
        }

        /// <summary>
        /// Base 0 maps to class 0, bases 1 and 2 to class 1, and everything else to class 2.
        /// </summary>
        private static int ClassOf(int stage) => Base(stage) switch {
            0 => 0,
            1 or 2 => 1,
            _ => 2
        };

        /// <summary>
        /// The plan can only lower the next index, down to its first entry for the stage.
        /// </summary>
        private static int Reachable(Schedule plan, int stage, int next)
            => plan != null ? Math.Min(next, plan.First(stage)) : next;

        private int Open(Schedule plan, int stage, int from, ref long remaining)
            => Open(plan, stage, from, null, ref remaining);

        /// <summary>
        /// Without a second-pass plan, or with at most one descriptor open, this is the raw count.
        /// Otherwise the work is one per open descriptor plus one per sized node for each
        /// assignment key not cached yet. If that exceeds the budget, ProofsUnfunded is counted and
        /// the raw count is returned with nothing charged.
        /// </summary>
        private int Open(Schedule plan, int stage, int from, Result bound, ref long remaining) {
            var open = Descriptors.Count - from;
            if (plan == null || !plan.Second || open <= 1) {
                return open;
            }
            long work = open;
            for (var j = from + 1; j < Descriptors.Count; j++) {
                var descriptor = Descriptors[j];
                if (_chains.TryGetValue(descriptor.Level, out var chain) && descriptor.Split < chain.Count
                    && !plan.Keys.ContainsKey((descriptor.Level, descriptor.Split))) {
                    work += _request.SizedNodes.Length;
                }
            }
            if (work > remaining) {
                plan.ProofsUnfunded++;
                return open;
            }
            remaining -= work;
            plan.Bookkeeping += work;
            // The descriptor at from is counted as reached. For example, with from 2, six
            // descriptors, one proved and one dominated, the result is 2.
            var reached = 1;
            for (var j = from + 1; j < Descriptors.Count; j++) {
                var descriptor = Descriptors[j];
                var proved = false;
                if (_chains.TryGetValue(descriptor.Level, out var chain)) {
                    // A split past the end of its chain has no assignment left, so it counts as
                    // proved.
                    if (descriptor.Split >= chain.Count) {
                        proved = true;
                    } else {
                        if (!plan.Keys.TryGetValue((descriptor.Level, descriptor.Split), out var key)) {
                            plan.Keys[(descriptor.Level, descriptor.Split)] = key = AssignmentKey(chain[descriptor.Split]);
                        }
                        proved = _assignments.Contains((stage, key));
                    }
                }
                if (proved) {
                    plan.Proved++;
                } else if (bound != null && Dominated(bound, stage, j)) {
                    plan.Dominated++;
                } else {
                    reached++;
                }
            }
            return reached;
        }

        /// <summary>
        /// Falls back to the request-wide ClassFloor when the class premise is broken or no
        /// assignment count exists.
        /// </summary>
        private int UnitClasses(int j)
            => !_classPremiseBroken && AssignmentClasses(j) is { } classes ? classes : ClassFloor;

        /// <summary>
        /// This applies only to synthetic size providers under the ratio profile with a valid chain
        /// split. It counts the distinct pairs of class unit and need among the nodes that the
        /// assignment covers, and nodes absent from the assignment add nothing.
        /// </summary>
        private int? AssignmentClasses(int j) {
            var descriptor = Descriptors[j];
            if (_sizes is not ISyntheticSizeProvider || !_ratio || !_chains.TryGetValue(descriptor.Level, out var chain) || descriptor.Split >= chain.Count) {
                return null;
            }
            var units = new HashSet<((int, int), Dyadic, Dyadic)>();
            foreach (var node in _request.SizedNodes) {
                if (chain[descriptor.Split].TryGetValue(node.Id, out var need)) {
                    units.Add((ClassUnit(node.Kind), need.Item1, need.Item2));
                }
            }
            return units.Count;
        }

        private Dyadic? UnitArea(int j) {
            var descriptor = Descriptors[j];
            if (!_textBox || _classPremiseBroken || !_chainAreas.TryGetValue((descriptor.Level, descriptor.Split), out var area)) {
                return null;
            }
            return area;
        }

        /// <summary>
        /// Without text boxes SizeArea is null. With them, a missing area becomes zero.
        /// </summary>
        private StageQuality UnitBound(StageQuality floor, int j) {
            var bound = floor with { Classes = UnitClasses(j),
                SizeArea = _textBox ? UnitArea(j) ?? Dyadic.Zero : (Dyadic?)null };
            return bound;
        }

        /// <summary>
        /// The terms are compared in order: classes, stage class, quality against the unit bound,
        /// family group against 1, then descriptor against j. The first term where the incumbent is
        /// strictly better is returned. A worse term, or a tie on every term, gives null.
        /// </summary>
        private string DominationTerm(Result inc, int stage, int j) {
            if (inc?.Key is not { Crossings: 0 } key || _options.Profile != "link-compact-lanes/4" || !IsNew(stage)) {
                return null;
            }
            if (key.Bends != 0 || key.Joins != 0 || key.OffsetSpines != 0 || key.Around != 0 || key.Runs != 0) {
                return null;
            }
            var classes = UnitClasses(j);
            if (key.Classes != classes) {
                return key.Classes < classes ? "classes" : null;
            }
            if (key.StageClass != ClassOf(stage)) {
                return key.StageClass < ClassOf(stage) ? "stage class" : null;
            }
            if (key.Quality is { } quality) {
                var order = quality.CompareTo(UnitBound(UnfoldedFloor(stage), j));
                if (order != 0) {
                    return order < 0 ? "stage quality" : null;
                }
            }
            if (key.FamilyGroup != 1) {
                return key.FamilyGroup < 1 ? "family group" : null;
            }
            return key.Descriptor < j ? "descriptor" : null;
        }

        public bool Dominated(Result inc, int stage, int j) => DominationTerm(inc, stage, j) != null;

        /// <summary>
        /// All numbers use the invariant culture. The final term is whatever DominationTerm returns
        /// for the same arguments.
        /// </summary>
        private string DominatedDetail(Result inc, int stage, int j) {
            static string N(long v) => v.ToString(CultureInfo.InvariantCulture);
            var key = inc.Key;
            var classes = UnitClasses(j);
            var source = _classPremiseBroken || !AssignmentClasses(j).HasValue ? "the request-kind floor" : "its size assignment's";
            return "family-phases/1: bound-dominated, not out of scope; the unit bound is zero crossings, classes " + N(classes)
                + " (" + source + "), stage class " + N(ClassOf(stage))
                + ", quality at least " + UnitBound(UnfoldedFloor(stage), j)?.ToString()
                + ", family group 1, descriptor " + N(j)
                + "; the incumbent " + inc.StageName
                + " (crossings 0, classes " + N(key.Classes)
                + ", stage class " + N(key.StageClass)
                + (key.Quality is { } quality ? ", " + quality : "")
                + ", family group " + N(key.FamilyGroup)
                + ", descriptor " + N(key.Descriptor)
                + ") wins every candidate of the unit at the " + DominationTerm(inc, stage, j) + " term";
        }
    }
}
