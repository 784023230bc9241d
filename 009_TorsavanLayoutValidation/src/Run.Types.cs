/*
 * Declares helper types nested inside Run: a record with six deconstructable properties, small
 * value carriers for keepouts and obstacles, comparers, an exact rational type and a mutable
 * per-tree record. EntryOrder sorts obstacle entries by id, DyadicOrder sorts Dyadic values, and
 * RectangleOrder sorts boxes by area, then closeness to a centre, then coordinates. Rat turns
 * Dyadic values and outline fractions into exact rationals, does arithmetic and comparison on
 * them, and turns results back into Dyadic values. It can round to the eighth above or below, or
 * convert exactly when the denominator is a power of two.
 */
using System.Globalization;
using System.Numerics;
using D = Torsavan.Layout.Solver.Dyadic;

namespace Torsavan.Layout.Validation;

internal sealed partial class Run
{
    private sealed partial record LooseRun
    {
        /// <summary>
        /// Each property starts from the constructor parameter of the same name; init still lets a
        /// with-expression replace it.
        /// </summary>
        public List<string> Links { get; init; } = Links;
        public List<string> Attachments { get; init; } = Attachments;
        public string Neighbour { get; init; } = Neighbour;
        public int AttachedEnd { get; init; } = AttachedEnd;
        public int NeighbourLane { get; init; } = NeighbourLane;

        /// <summary>
        /// Returns the six values in the order Members, Links, Attachments, Neighbour, AttachedEnd,
        /// NeighbourLane, so deconstructing assignments and positional patterns must list them in
        /// that order.
        /// </summary>
        public void Deconstruct(out List<string> Members, out List<string> Links, out List<string> Attachments,
            out string Neighbour, out int AttachedEnd, out int NeighbourLane)
        {
            Members = this.Members;
            Links = this.Links;
            Attachments = this.Attachments;
            Neighbour = this.Neighbour;
            AttachedEnd = this.AttachedEnd;
            NeighbourLane = this.NeighbourLane;
        }
    }

    /// <summary>
    /// An immutable value whose three properties are set only by its constructor.
    /// </summary>
    internal readonly struct Keepout
    {
        public Keepout(string id, D clearance, Box grown)
        {
            Id = id;
            Clearance = clearance;
            Grown = grown;
        }

        public string Id { get; }
        public D Clearance { get; }
        public Box Grown { get; }
    }

    private readonly struct ObstacleEntry
    {
        public ObstacleEntry(string id, Torsavan.Layout.Scoring.RequestObstacle obstacle)
        {
            Id = id;
            Obstacle = obstacle;
        }

        public string Id { get; }
        public Torsavan.Layout.Scoring.RequestObstacle Obstacle { get; }
    }

    private sealed class EntryOrder : IComparer<ObstacleEntry>
    {
        public static EntryOrder Instance { get; } = new();

        /// <summary>
        /// Ordinal comparison ignores culture, so the order is the same on every machine; entries
        /// with equal ids compare as 0.
        /// </summary>
        public int Compare(ObstacleEntry a, ObstacleEntry b) => string.CompareOrdinal(a.Id, b.Id);
    }

    private sealed class DyadicOrder : IComparer<D>
    {
        public static DyadicOrder Instance { get; } = new();

        /// <summary>
        /// Wraps Dyadic's own CompareTo so sorting and searching APIs that take an IComparer can
        /// use it.
        /// </summary>
        public int Compare(D a, D b) => a.CompareTo(b);
    }

    /// <summary>Larger boxes first, then those nearer the given doubled centre, then by coordinates.</summary>
    private sealed class RectangleOrder : IComparer<Box>
    {
        private D _cx;
        private D _cy;

        public RectangleOrder(D cx, D cy)
        {
            _cx = cx;
            _cy = cy;
        }

        public int Compare(Box a, Box b)
        {
            // The arguments are swapped for area so the larger box sorts first: if a has area 6
            // and b has area 4, this gives -1 and a comes first. The last four coordinate checks
            // make two boxes compare equal only when all four coordinates match.
            var c = Area(b).CompareTo(Area(a));
            if (c != 0)
                return c;
            if ((c = Distance(a).CompareTo(Distance(b))) != 0)
                return c;
            if ((c = a.Y1.CompareTo(b.Y1)) != 0)
                return c;
            if ((c = a.X1.CompareTo(b.X1)) != 0)
                return c;
            if ((c = a.Y2.CompareTo(b.Y2)) != 0)
                return c;
            return a.X2.CompareTo(b.X2);
        }

        private static D Area(Box r) => X.Mul(X.Sub(r.X2, r.X1), X.Sub(r.Y2, r.Y1));

        private D Distance(Box r) =>
            X.Add(X.Abs(X.Sub(X.Add(r.X1, r.X2), _cx)), X.Abs(X.Sub(X.Add(r.Y1, r.Y2), _cy)));
    }

    /// <summary>An exact rational in lowest terms with a positive denominator.</summary>
    internal readonly record struct Rat : IComparable<Rat>
    {
        private readonly BigInteger _num;
        private readonly BigInteger _den;

        /// <summary>
        /// Moves the sign onto the numerator and divides out the gcd. For example, (4, -6) becomes
        /// (-4, 6), then -2/3, and (0, 6) becomes 0/1. So equal values have equal fields, and
        /// record equality matches numeric equality.
        /// </summary>
        public Rat(BigInteger num, BigInteger den)
        {
            if (den.IsZero)
                throw new NumericDomainException("a rational with denominator 0");
            if (den.Sign < 0)
            {
                num = -num;
                den = -den;
            }
            var gcd = BigInteger.GreatestCommonDivisor(num, den);
            if (!gcd.IsZero && !gcd.IsOne)
            {
                num /= gcd;
                den /= gcd;
            }
            _num = num;
            _den = den;
        }

        public Rat(BigInteger num) : this(num, BigInteger.One) { }

        public BigInteger Num => _num;
        public BigInteger Den => _den;

        /// <summary>
        /// A Dyadic is Mantissa·2^Exponent. Mantissa 5 with exponent -3 gives 5/8; with exponent 2
        /// it gives 20/1.
        /// </summary>
        public static Rat Of(D d) =>
            d.Exponent < 0
                ? new Rat(d.Mantissa, BigInteger.One << -d.Exponent)
                : new Rat(d.Mantissa << d.Exponent, BigInteger.One);

        public static Rat Of(Torsavan.Layout.Solver.PresetOutlineTable.Fraction f) => new(f.Numerator, f.Denominator);

        public static Rat operator +(Rat a, Rat b) => new(a.Num * b.Den + b.Num * a.Den, a.Den * b.Den);
        public static Rat operator -(Rat a, Rat b) => new(a.Num * b.Den - b.Num * a.Den, a.Den * b.Den);
        public static Rat operator *(Rat a, Rat b) => new(a.Num * b.Num, a.Den * b.Den);
        /// <summary>
        /// Dividing by a zero Rat makes the new denominator zero, so the constructor throws
        /// NumericDomainException.
        /// </summary>
        public static Rat operator /(Rat a, Rat b) => new(a.Num * b.Den, a.Den * b.Num);

        /// <summary>
        /// Cross-multiplying is valid only because both denominators are positive. Comparing 1/3
        /// with 2/5 compares 5 with 6, so the result is less.
        /// </summary>
        public int CompareTo(Rat other) => (Num * other.Den).CompareTo(other.Num * Den);

        public static bool operator <(Rat a, Rat b) => a.CompareTo(b) < 0;
        public static bool operator >(Rat a, Rat b) => a.CompareTo(b) > 0;
        public static bool operator <=(Rat a, Rat b) => a.CompareTo(b) <= 0;
        public static bool operator >=(Rat a, Rat b) => a.CompareTo(b) >= 0;

        public static Rat Min(Rat a, Rat b) => a <= b ? a : b;
        public static Rat Max(Rat a, Rat b) => a >= b ? a : b;

        /// <summary>
        /// DivRem truncates toward zero, and the remainder takes the sign of the dividend. So only
        /// a positive value with a fractional part is rounded up. 3/5 gives 24/5 = 4 remainder 4,
        /// so 5/8; -3/5 gives -4 remainder -4, so it stays at -4/8.
        /// </summary>
        public D CeilingEighth()
        {
            var quotient = BigInteger.DivRem(Num * 8, Den, out var remainder);
            if (!D.TryCreate(remainder.Sign > 0 ? quotient + 1 : quotient, -3, out var eighth))
                throw new NumericDomainException("an eighth");
            return eighth;
        }

        /// <summary>
        /// A negative remainder means truncation rounded up, so one is subtracted: -3/5 gives -4
        /// remainder -4, which becomes -5/8; 3/5 stays at 4/8.
        /// </summary>
        public D FloorEighth()
        {
            var quotient = BigInteger.DivRem(Num * 8, Den, out var remainder);
            if (!D.TryCreate(remainder.Sign < 0 ? quotient - 1 : quotient, -3, out var eighth))
                throw new NumericDomainException("an eighth");
            return eighth;
        }

        /// <summary>
        /// When the denominator is 2^k, its bit length is k+1, so shift is k. For 3/8, the bit
        /// length is 4 and the shift is 3, giving mantissa 3 and exponent -3. A denominator of 1
        /// gives shift 0.
        /// </summary>
        public D ToDyadic()
        {
            if (!Den.IsPowerOfTwo)
                throw new NumericDomainException($"a scaled outline coordinate {this} that is not dyadic");
            var shift = (int)(Den.GetBitLength() - 1);
            if (!D.TryCreate(Num, -shift, out var value))
                throw new NumericDomainException("a scaled outline coordinate");
            return value;
        }

        /// <summary>
        /// Uses the invariant culture, so the text inside the exception messages does not depend on
        /// locale.
        /// </summary>
        public override string ToString() =>
            Den.IsOne
                ? Num.ToString(CultureInfo.InvariantCulture)
                : Num.ToString(CultureInfo.InvariantCulture) + "/" + Den.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The verifier's state for one drawn tree.</summary>
    internal sealed class TreeInfo
    {
        /// <summary>
        /// Properties marked init are fixed when the object is built; those marked set can be
        /// filled in later. The array properties start empty, so readers can loop over them without
        /// null checks, while Blocks, MemberIndex, Family and Place may be null.
        /// </summary>
        public required DrawnTree Declared { get; init; }
        public bool Join { get; init; }
        public bool Multiway { get; init; }
        public string? Family { get; init; }
        public bool Bus { get; init; }
        public bool ProcessFork { get; init; }
        public int Straight { get; set; } = -1;
        public P[] Junctions { get; set; } = [];
        public int[]? Blocks { get; set; }
        public bool Incoming { get; init; }
        public bool SideAligned { get; init; }
        public Dictionary<string, int>? MemberIndex { get; init; }
        public P Junction { get; set; }
        public P Corner { get; set; }
        public PlaceName? Place { get; init; }
        public P Anchor { get; set; }
        public int Dx { get; init; }
        public int Dy { get; init; }
        public bool Valid { get; set; }
        public int Index { get; set; }
        public int Offset { get; set; }
        public int Component { get; set; }
        public string Node { get; init; } = "";
        public string[] Members { get; set; } = [];
        public D[] Runs { get; set; } = [];
        public MultiwaySplitPoint[] SplitPoints { get; set; } = [];
        public P[] PrivateAt { get; set; } = [];
        public D[] Private { get; set; } = [];
        public MultiwayPiece[] Shared { get; set; } = [];
    }
}
