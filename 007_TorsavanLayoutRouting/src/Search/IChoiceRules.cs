using Torsavan.Layout.Routing.Model;

namespace Torsavan.Layout.Routing.Search;

/// <summary>The compatibility and admissibility rules the coupled search asks of a partial assignment.</summary>
internal interface IChoiceRules
{
    bool IsRouteCompatible(RouteShape route, IChoiceView chosen);

    bool IsLabelCompatible(LabelPlacement label, IChoiceView chosen);

    bool PartialAdmissible(IChoiceView chosen);

    bool CompleteAdmissible(IChoiceView chosen);
}
