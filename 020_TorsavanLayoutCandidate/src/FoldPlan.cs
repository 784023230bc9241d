using System.Collections.Immutable;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>A fold of a candidate into bands: each node's band, the band count, the form, and
/// the reading order of the bands (position p holds band BandOrder[p]). Under the serpentine
/// form every other band in reading order runs against the flow; a structural fold's own signs
/// say so band by band.</summary>
public sealed class FoldPlan
{
    /// <param name="bandOrder">The reading order of the bands, or null for 0..bandCount-1.</param>
    public FoldPlan(IEnumerable<KeyValuePair<NodeId, int>> bands, int bandCount, FoldForm form,
        ImmutableArray<int>? bandOrder)
    {
        Bands = bands.ToImmutableDictionary();
        BandCount = bandCount;
        Form = form;
        BandOrder = bandOrder ?? [.. Enumerable.Range(0, Math.Max(0, bandCount))];
    }

    public ImmutableDictionary<NodeId, int> Bands { get; }

    public int BandCount { get; }

    public FoldForm Form { get; }

    public ImmutableArray<int> BandOrder { get; }

    /// <summary>The fold/2 record, when a structural fold unit built the plan.</summary>
    public StructuralFold? Structural { get; set; }

    /// <summary>Whether <paramref name="band"/> runs against the flow.</summary>
    public bool IsReversed(int band)
    {
        if (Structural is { } s && band >= 0 && band < s.Signs.Length) return s.Signs[band] < 0;
        if (Form != FoldForm.Serpentine) return false;
        var position = BandOrder.IndexOf(band);
        return position >= 0 && position % 2 == 1;
    }

    /// <summary>The plan that cuts <paramref name="order"/> before each index in
    /// <paramref name="cuts"/> (ascending, strictly inside the order): band i holds the nodes
    /// from cut i-1 up to cut i.</summary>
    public static FoldPlan FromCuts(ImmutableArray<NodeId> order, ImmutableArray<int> cuts, FoldForm form)
    {
        var bands = new List<KeyValuePair<NodeId, int>>(order.Length);
        var band = 0;
        for (var i = 0; i < order.Length; i++)
        {
            while (band < cuts.Length && i >= cuts[band]) band++;
            bands.Add(new(order[i], band));
        }
        return new FoldPlan(bands, cuts.Length + 1, form, null);
    }
}
