using System.Numerics;

namespace Torsavan.Layout.Candidate;

/// <summary>The exact incoming-groups/2 choice counts over a request's participants: the declared
/// and semantic joint choices of site and construction, the semantic and declared site vectors,
/// and what the declared projection leaves of each (sites, then joint choices).</summary>
public sealed record IncomingChoiceCount(
    BigInteger Declared,
    BigInteger Semantic,
    BigInteger SemanticSites,
    BigInteger DeclaredSites,
    BigInteger SiteRemainder,
    BigInteger Remainder);
