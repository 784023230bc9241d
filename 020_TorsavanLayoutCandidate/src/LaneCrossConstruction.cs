using System.Numerics;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// A lane's cross-axis placement.
///
/// Each lane's need is what it reaches, or what its header demands,
/// whichever is more. The lanes are then budgeted against the pool the way
/// columns are, a border being where one stands. Any spare splits evenly
/// between them, in quarter steps.
///
/// Lanes are centred in their columns. When the centred needs overflow the
/// pool, and off-centre placement is allowed, each lane is instead budgeted
/// by its reach alone and clamped so that its reach stays inside its column.
///
/// The arithmetic is dyadic, so the budget is exact.
public static class LaneCrossConstruction
{
	/// A lane's need: what it reaches, or what its header demands, whichever
	/// is more. `groupLow`/`groupHigh` are the lane's request (null when it
	/// has none); a lane without a request needs only its header.
	public static bool TryNeed(Dyadic headerMinimum, Dyadic? groupLow, Dyadic? groupHigh, Dyadic reachLow, Dyadic reachHigh, out Dyadic need)
	{
		// The larger of the two reaches, rounded up to a quarter:
		//   centred = low + high - 2 * reachLow
		//   floated = 2 * reachHigh - (low + high)
		need = headerMinimum;
		// A lane with only one end of its request is treated as having none, so its header minimum
		// stands as its need.
		if (!groupLow.HasValue || !groupHigh.HasValue)
		{
			return true;
		}
		if (!Dyadic.TryAdd(groupLow.GetValueOrDefault(), groupHigh.GetValueOrDefault(), out var both)
			|| !Dyadic.TryAdd(reachLow, reachLow, out var doubleLow)
			|| !Dyadic.TryAdd(reachHigh, reachHigh, out var doubleHigh))
		{
			return false;
		}
		if (!Dyadic.TrySubtract(both, doubleLow, out var centred)
			|| !Dyadic.TrySubtract(doubleHigh, both, out var floated))
		{
			return false;
		}
		// Example: request 0 to 4 with reach 1 to 6 gives centred 4 - 2 = 2 and floated 12 - 4 =
		// 8, so the need is 8.
		var reach = SizePolicy.RoundUpToQuarter(centred >= floated ? centred : floated);
		if (reach > need)
		{
			need = reach;
		}
		return true;
	}

	/// The borders from cutting the lanes' needs from the pool, the spare
	/// being shared evenly between them, or `false` when the arithmetic
	/// fails. When the needs overflow the pool the spare is negative and the
	/// borders are left untouched.
	public static bool TryBorders(Dyadic poolLow, Dyadic poolHigh, IReadOnlyList<Dyadic> needs, Dyadic[] borders, out Dyadic total, out Dyadic spare)
	{
		ArgumentNullException.ThrowIfNull(needs);
		ArgumentNullException.ThrowIfNull(borders);
		total = Dyadic.Zero;
		spare = Dyadic.Zero;
		for (var group = 0; group < needs.Count; group++)
		{
			if (!Dyadic.TryAdd(total, needs[group], out total))
			{
				return false;
			}
		}
		if (!Dyadic.TrySubtract(poolHigh, poolLow, out var pool) || !Dyadic.TrySubtract(pool, total, out spare))
		{
			return false;
		}
		// An overflowing pool leaves the borders unwritten; callers must check the spare's sign
		// before reading them.
		if (spare.Sign < 0)
		{
			return true;
		}
		var groups = needs.Count;
		// The array must hold one more entry than there are needs; with no needs, borders[0] and
		// borders[0] are both written, ending at poolHigh.
		borders[0] = poolLow;
		var needBefore = Dyadic.Zero;
		for (var border = 1; border < groups; border++)
		{
			if (!Dyadic.TryAdd(needBefore, needs[border - 1], out needBefore))
			{
				return false;
			}
			// Each inner border sits after the needs before it plus its share of the spare, so the
			// spare grows steadily across the lanes and the last column takes any truncation
			// leftovers.
			if (!Dyadic.TryAdd(poolLow, needBefore, out var stepped)
				|| !Dyadic.TryAdd(stepped, QuarterShare(spare, border, groups), out borders[border]))
			{
				return false;
			}
		}
		borders[groups] = poolHigh;
		return true;
	}

	/// A lane's centred offset within its column: the border mid-point less
	/// the group's.
	public static bool TryCentreOffset(Dyadic borderLow, Dyadic borderHigh, Dyadic groupLow, Dyadic groupHigh, out Dyadic offset)
	{
		offset = Dyadic.Zero;
		if (!Dyadic.TryAdd(borderLow, borderHigh, out var borders)
			|| !Dyadic.TryAdd(groupLow, groupHigh, out var group)
			|| !Dyadic.TrySubtract(borders, group, out var middle))
		{
			return false;
		}
		// Halving is exact in dyadic arithmetic, so the offset carries no rounding.
		return middle.TryScaleByPowerOfTwo(-1, out offset); // div2 — dyadic halving
	}

	/// A floated lane's need: the span of its reach rounded up to a quarter,
	/// or what its header demands, whichever is more.
	public static bool TryReachNeed(Dyadic headerMinimum, Dyadic? groupLow, Dyadic reachLow, Dyadic reachHigh, out Dyadic need)
	{
		need = headerMinimum;
		if (!groupLow.HasValue)
		{
			return true;
		}
		// Only the span of the reach counts here, since the lane may slide off-centre to fit it.
		if (!Dyadic.TrySubtract(reachHigh, reachLow, out var span))
		{
			return false;
		}
		var reach = SizePolicy.RoundUpToQuarter(span);
		if (reach > need)
		{
			need = reach;
		}
		return true;
	}

	/// A floated lane's offset within its column: centred on it when the
	/// reach fits, otherwise clamped the least that does, so the reach still
	/// sits inside the column.
	public static bool TryPlacedOffset(Dyadic borderLow, Dyadic borderHigh, Dyadic groupLow, Dyadic groupHigh, Dyadic reachLow, Dyadic reachHigh, out Dyadic offset)
	{
		if (!TryCentreOffset(borderLow, borderHigh, groupLow, groupHigh, out offset))
		{
			return false;
		}
		// Least and most shifts that keep the reach inside the column.
		if (!Dyadic.TrySubtract(borderLow, reachLow, out var least)
			|| !Dyadic.TrySubtract(borderHigh, reachHigh, out var most))
		{
			return false;
		}
		// When the reach is wider than its column, least exceeds most and the upper clamp wins,
		// leaving the reach sticking out below.
		if (offset < least)
		{
			offset = least;
		}
		if (offset > most)
		{
			offset = most;
		}
		return true;
	}

	/// The whole placement, and whether the lanes fit. Centred placement is
	/// tried first. When it overflows the pool and `centredOnly` is not set,
	/// each lane is budgeted by its reach instead and placed off-centre,
	/// clamped so its reach stays inside its column. Lanes without a request
	/// get no offset.
	public static bool TryPlace(
		Dyadic poolLow,
		Dyadic poolHigh,
		IReadOnlyList<Dyadic> headerMinimum,
		IReadOnlyList<Dyadic?> groupLow,
		IReadOnlyList<Dyadic?> groupHigh,
		IReadOnlyList<Dyadic> reachLow,
		IReadOnlyList<Dyadic> reachHigh,
		bool centredOnly,
		out LanePlacement? placement)
	{
		ArgumentNullException.ThrowIfNull(headerMinimum);
		ArgumentNullException.ThrowIfNull(groupLow);
		ArgumentNullException.ThrowIfNull(groupHigh);
		ArgumentNullException.ThrowIfNull(reachLow);
		ArgumentNullException.ThrowIfNull(reachHigh);
		var groups = headerMinimum.Count;
		placement = null;
		var needs = new Dyadic[groups];
		for (var group = 0; group < groups; group++)
		{
			if (!TryNeed(headerMinimum[group], groupLow[group], groupHigh[group], reachLow[group], reachHigh[group], out needs[group]))
			{
				return false;
			}
		}
		var borders = new Dyadic[groups + 1];
		// The centred needs are always budgeted first, so CentredTotal is reported even when
		// off-centre placement follows.
		if (!TryBorders(poolLow, poolHigh, needs, borders, out var total, out var spare))
		{
			return false;
		}
		var placedNeeds = needs;
		var placedTotal = total;
		var placedOffCentre = false;
		if (spare.Sign < 0 && !centredOnly)
		{
			var flexed = new Dyadic[groups];
			for (var group = 0; group < groups; group++)
			{
				if (!TryReachNeed(headerMinimum[group], groupLow[group], reachLow[group], reachHigh[group], out flexed[group]))
				{
					return false;
				}
			}
			// The second budget reuses the same borders array, overwriting the centred borders
			// only if the floated needs fit.
			if (!TryBorders(poolLow, poolHigh, flexed, borders, out placedTotal, out spare))
			{
				return false;
			}
			placedNeeds = flexed;
			placedOffCentre = true;
		}
		var offsets = new Dyadic?[groups];
		// Offsets are only computed when the final budget fits; otherwise every offset stays null.
		if (spare.Sign >= 0)
		{
			for (var group = 0; group < groups; group++)
			{
				if (groupLow[group] is { } low && groupHigh[group] is { } high)
				{
					Dyadic placed;
					if (placedOffCentre
						? !TryPlacedOffset(borders[group], borders[group + 1], low, high, reachLow[group], reachHigh[group], out placed)
						: !TryCentreOffset(borders[group], borders[group + 1], low, high, out placed))
					{
						return false;
					}
					offsets[group] = placed;
				}
			}
		}
		placement = new LanePlacement(spare.Sign >= 0, placedOffCentre, placedNeeds, needs, placedTotal, total, spare, borders, offsets);
		return true;
	}

	/// `spare * i / n`, truncated to a multiple of a quarter. The division is
	/// carried out on whole numbers scaled to quarters, so it cannot fail.
	public static Dyadic QuarterShare(Dyadic spare, int i, int n)
	{
		// Example: spare 3/2 (mantissa 3, exponent -1), i = 1, n = 2: shift 1 gives dividend 6 and
		// divisor 2, so the share is 3 quarters.
		var numerator = spare.Mantissa * i;
		var shift = spare.Exponent + 2;
		var dividend = shift >= 0 ? numerator << shift : numerator;
		// With a finer exponent the shift goes onto the divisor instead, keeping both sides whole
		// numbers.
		var divisor = shift >= 0 ? (BigInteger)n : (BigInteger)n << -shift;
		// BigInteger division truncates toward zero, so a negative spare would round toward zero,
		// not down.
		return Dyadic.Create(BigInteger.Divide(dividend, divisor), -2);
	}
}

/// One lane placement: whether it fits, whether it is off-centre, the needs
/// and total it was placed with, the centred needs and total, the spare,
/// the borders, and where each lane goes.
public sealed record LanePlacement(
	bool Fits,
	bool OffCentre,
	Dyadic[] Needs,
	Dyadic[] CentredNeeds,
	Dyadic Total,
	Dyadic CentredTotal,
	Dyadic Spare,
	Dyadic[] Borders,
	Dyadic?[] Offsets)
{
	/// Why the lanes do not fit, as a report would read them - centred
	/// first, then off-centre when that was tried.
	public string Describe(Dyadic pool)
		=> "the lanes need " + string.Join(" + ", CentredNeeds.Select(x => x.ToFractionString())) + " = " + CentredTotal.ToFractionString()
			+ " across centred" + (OffCentre ? " and " + string.Join(" + ", Needs.Select(x => x.ToFractionString())) + " = " + Total.ToFractionString() + " off-centre" : "")
			+ ", and the pool is " + pool.ToFractionString();
}
