using System.Collections.Generic;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The band proposals of one band of a fold: the band's slice of the chain as its own request,
/// the band view it is built under (the sides its turn edges hold reserved), and the proposals
/// built so far, arrangement by arrangement. A built proposal is retained when it has a layout
/// that bends under no licence and passes the unit's local re-check; retained proposals are read
/// by index, and the stream builds further arrangements only when an index past its retained ones
/// is asked for.
/// </summary>
internal sealed class BandStream
{
    public BandStream(List<NodeId> nodes, bool reversed, AdaptedRequest adapted, BandView view, int arrangements)
    {
        Nodes = nodes;
        Reversed = reversed;
        Adapted = adapted;
        View = view;
        Arrangements = arrangements;
    }

    public List<NodeId> Nodes { get; }

    /// <summary>Whether the band is read against the flow.</summary>
    public bool Reversed { get; }

    /// <summary>The band's own request: its nodes and the edges with both ends among them.</summary>
    public AdaptedRequest Adapted { get; }

    public BandView View { get; }

    /// <summary>How many arrangements the structural producer offers for the band.</summary>
    public int Arrangements { get; }

    /// <summary>The next arrangement not yet built.</summary>
    public int Cursor { get; set; }

    /// <summary>The slots of the retained proposals, in the order they were retained.</summary>
    public List<ProposalSlot> RetainedSlots { get; } = new();

    /// <summary>The retained layouts with a line naming where each came from.</summary>
    public List<(BandLayout Layout, string Hint)> Retained { get; } = new();

    /// <summary>Band proposals built, retained or not.</summary>
    public int Built { get; set; }

    /// <summary>Built proposals the local re-check refused.</summary>
    public int RefusedLocally { get; set; }

    /// <summary>The first local refusal, or empty.</summary>
    public string FirstLocal { get; set; } = "";

    public bool Exhausted => Cursor >= Arrangements;
}
