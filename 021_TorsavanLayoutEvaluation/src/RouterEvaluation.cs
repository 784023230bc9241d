namespace Torsavan.Layout.Evaluation;

// PRD §§40.7 and 40.8. Each gate's meter charge is a pure closed-form
// cost — selector presence, one kind check per node, one member read per
// edge — bounded by the adjoining closed terms.
public enum RouterGate
{
    /// <summary>
    /// The 40.7 letter tags are references to the spec and not an ordering; the gate code decides
    /// the order checks run in.
    /// </summary>
    None,

    // 40.7(a)
    Capability,

    // 40.7(b)
    LooseScene,

    // 40.7(b)
    UnknownRecord,

    // 40.7(g)
    NotInVersion,

    // 40.7(d)
    NodeKind,

    // (c) — decomposition outputs are supplied, never computed here.
    Analysis,

    // (c')
    PoolNotBinary32,

    // (c')
    KeepoutNotBinary32,

    // (c')
    LabelNotBinary32,

    // (c'')
    PortArithmetic,

    // (c''')
    PortPair,

    // (d)
    Identity,
}

/// <summary>
/// When there is no fault the value is None, the default.
/// </summary>
public enum RouterOutputFault
{
    None,
    ProblemIdentity,

    SearchSpace,

    AlternativeIdentity,

    RouteSet,

    Sides,

    Endpoints,

    LabelSet,

    LabelSize,

    ChangedFixedFact,

    ChangedRoute,

    ChangedLabel,

    // The writer's candidate refusal.
    Writer,
}
