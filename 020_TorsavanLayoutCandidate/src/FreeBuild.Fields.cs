using System;
using System.Collections.Generic;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The free build's state: what it was asked (the request, departure, variant, sweep, rules and
/// rung), the request read into index arrays (nodes 0.._n-1, lines 0.._m-1, in request order), the
/// placement of the current fold, the routing grid, and the routes and labels laid on it.
/// Lengths are in units of 1/4096 point.
/// </summary>
internal sealed partial class FreeBuild
{
    // What the build was asked.
    private readonly AdaptedRequest _a;
    private readonly DomainRequest _req;
    private readonly FrameMap _map;
    private readonly Dyadic _d;
    private readonly int _variant;
    private readonly int _sweep;
    private readonly StageBudget _b;
    private readonly FreeRules _rules;
    private readonly UniformScale? _rung;
    private readonly bool _rowsPerLane;

    public FreeBuild(AdaptedRequest a, Dyadic departure, int variant, int sweep, StageBudget b, FreeRules rules,
        UniformScale? rung, bool rowsPerLane)
    {
        _a = a;
        _req = a.Request;
        _map = _req.Map;
        _d = departure;
        _variant = variant;
        _sweep = sweep;
        _b = b;
        _rules = rules;
        _rung = rung;
        _rowsPerLane = rowsPerLane;
        Cap = b.Ceiling;
    }

    /// <summary>The ceiling this build restores when it ends; the budget's ceiling when not given.</summary>
    internal long Cap { get; init; }

    /// <summary>Builds a drawing without the flow mirror the variant would otherwise apply.</summary>
    internal bool Unmirrored { get; init; }

    /// <summary>The rank count per run and the pass a seeded build keeps to; -1 for none.</summary>
    internal int SeedK { get; init; } = -1;

    internal int SeedPass { get; init; }

    /// <summary>A named reason the build cannot draw the request.</summary>
    internal sealed class Refusal(string name, string detail) : Exception(name + ": " + detail)
    {
        public string Name { get; } = name;
        public string Detail { get; } = detail;
    }

    /// <summary>The sides, joins and claims a fold left, so a replayed fold can put them back.</summary>
    internal sealed partial record MemoSides(Side[] From, Side[] To, int[] JoinOf, bool[] JoinParted, Side[] TrunkTo,
        bool Claims, bool ClaimsBound, bool EdgeSides);

    /// <summary>The plain drawing a room split held, if any.</summary>
    private readonly record struct RoomHeld(FreeOutcome Plain);

    // The request, read: nodes.
    private int _n;
    private NodeId[] _id;
    private ShapeKind[] _kind;
    private long[] _w;
    private long[] _h;
    private int[] _laneOf;
    private int _lanes;
    private int[] _ends;
    private int[] _left;

    // The request, read: lines.
    private int _m;
    private int[] _from;
    private int[] _to;
    private bool[] _ret;
    private bool[] _lab;
    private long[] _lw;
    private long[] _lh;
    private Side?[] _authFrom;
    private Side?[] _authTo;
    private int[] _forkOf;
    private readonly List<(int, List<int>)> _forks = [];

    // The frame: clearances, the inner rectangle, the lane pool and its header.
    private long _dE;
    private long _clear;
    private long _arrive;
    private long _ix0, _iy0, _ix1, _iy1;
    private long _poolX0, _poolY0, _poolX1, _poolY1;
    private long _header;
    private bool _headerAtEnd;
    private long[] _headerMin = [];
    private long _flipSum;
    private bool _noAvoid;
    private RoomHeld _room;

    // How this build reads the variant and the sweep.
    private bool _ring, _mirror, _across, _flip;
    private bool _ripUp, _labelsAfter, _repair, _newspaper;
    private bool _centred, _startMoved, _startSide, _demanded, _wayVote, _sameWays;

    // Ranks, runs, rows and columns of the current fold.
    private int[] _rank;
    private int _ranks;
    private int[] _plainRank;
    private int _plainRanks;
    private int[] _tail = [];
    private bool _sideways;
    private List<int>[] _sideOrder;
    private List<int> _sideRow = [];
    private int _sideBelow = -1;
    private int _k;
    private int _runs;
    private int _rows;
    private int _cols;
    private int[] _run;
    private int[] _row;
    private int[] _col;
    private int[] _span = [];
    private FreeRunWay[] _way = [];
    private int[] _runLane = [];
    private int[] _colLane = [];
    private int[] _laneLo = [];
    private int[] _laneHi = [];
    private List<int>[] _laneRanks;
    private int[] _laneRow;
    private int[] _laneDeep;
    private int _laneTop;
    private int[][] _laneAt;
    private bool _laneFits = true;
    private int[] _gapBefore;
    private int[] _gapAfter;
    private int[] _gapRank;
    private bool _rowsPass;
    private bool[] _rowGutter = [];
    private int[] _rowBan = [];
    private int[] _wideRow;
    private bool _tucking;
    private bool _tuckOff;
    private bool _common;
    private bool _commonFits;
    private string _folds = "";

    // Side steps.
    private int _sideSteps;
    private bool[] _sideLine = [];
    private int[] _stepOf = [];
    private bool[] _sideDirect = [];

    // Geometry of the current fold.
    private long[,] _padLo;
    private long[,] _padHi;
    private int[] _tv;
    private int[] _th;
    private long[] _colW;
    private long[] _colLeft;
    private long[] _rowH;
    private long[] _rowTop;
    private long[] _runH = [];
    private long[] _runTop;
    private long[] _extraLo;
    private long[] _extraHi;
    private long[] _border;
    private long _layoutW, _layoutH;
    private long _ox;
    private long[] _cx, _cy, _x0, _y0, _x1, _y1;
    private long[] _rx0, _ry0, _rx1, _ry1;

    // Ends: sides, claims, bans, banks, joins and trunks.
    private Side[] _sFrom;
    private Side[] _sTo;
    private readonly HashSet<(int, int, Side)> _banned = [];
    private bool _claims, _claimsBound, _claimsOff, _edgeSides;
    private bool _returnsLast;
    private bool _combs;
    private int _aboveBanks;
    private bool _bankable;
    private bool _holding;
    private int[] _bankOf;
    private readonly List<(int, List<int>)> _banks = [];
    private List<int>[] _bankOrder;
    private List<(long X, long Y)>[] _bankPath;
    private int[] _bankTree;
    private int[] _feedOf;
    private int[] _joinOf;
    private readonly List<(int Base, List<int> Arms)> _joins = [];
    private List<int>[] _joinOrder = [];
    private List<int>[] _joinAssigned = [];
    private bool[] _joinParted = [];
    private int _joinFail = -1;
    private int[] _spineAt;
    private readonly List<int> _smallJoins = [];
    private bool[] _smallJoin = [];
    private int _smallFailed = -1;
    private int[] _smallFreed = [];
    private List<int>[] _smallOrder = [];
    private readonly List<int> _wideJoins = [];
    private bool[] _wideJoin = [];
    private List<int>[] _forkOrder;
    private List<(long X, long Y)>[] _forkPath;
    private int _forkFail = -1;
    private string _forkWhy;
    private long[] _trunkBus;
    private bool[] _unevenOf;
    private int[] _treeReach = [];
    private (bool ColumnRow, int Lane, int A, int B)? _treeNeed;
    private (bool ColumnRow, int Lane, int A, int B)? _laneBusNeed;
    private int[] _trunkLead = [];
    private int[] _trunkFollow = [];
    private Side[] _trunkFrom = [];
    private Side[] _trunkTo = [];
    private bool _trunkTrials;
    private long _trunkWork;
    private FreeOutcome _trunkDrawn;
    private FreeOutcome _trunkBest;
    private (int[] Lead, int[] Follow, Side[] From, Side[] To) _trialKept;
    private (Side[] From, Side[] To) _trialSides;
    private bool _keepStubs;
    private int _straightOn = -1;
    private bool _ruleUsed;
    private HashSet<string> _declaring;
    private readonly HashSet<int> _farFrom = [];
    private readonly List<string> _farReleased = [];

    // The routing grid.
    private long[] _xs = [];
    private long[] _ys = [];
    private int _nx, _ny;
    private int[][] _nearX;
    private int[][] _nearY;
    private bool[] _blocked;
    private int[] _owner;
    private int[] _gate;
    private bool[] _hFree, _vFree, _hUsed, _vUsed;
    private bool _gridBuilt;

    // Routes and labels.
    private List<(long X, long Y)>[] _path;
    private List<int>[] _cells;
    private string _why = "";
    private int _unrouted = -1;
    private readonly List<int> _first = [];
    private readonly HashSet<int> _freed = [];
    private (long, long, long, long)?[] _labelBox;
    private int _labelFail = -1;
    private readonly HashSet<int> _labelGrown = [];
    private readonly List<RoutedFold> _routed = [];
    private FreeOutcome _plainBest;
    private FreeOutcome _plainHeld;
    private long _reserve;
    private bool _short;

    // Ring layouts.
    private int[] _ringPath;
    private int[] _ringAnchor;
    private readonly List<RingPlacement.Split> _ringFolds = [];
    private RingPlacement.Arrangement[] _ringArranged;
    private int _ringLaid;
    private readonly HashSet<int> _ringGrown = [];
}
