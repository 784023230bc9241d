using System.Collections.Generic;

namespace Flowcharts.Core.Families.It;

/// <summary>
/// The IT library's template picklist, in the order it is presented.
/// </summary>
public static class ItTemplateCatalog
{
    /// <summary>
    /// Order is the display order of the picklist; each Id also names both layout files, so
    /// "hybrid-cloud" needs hybrid-cloud.json and hybrid-cloud.4x3.json.
    /// </summary>
    public static readonly IReadOnlyList<ItTemplate> All =
    [
        new("web-app-aws", "Web app on AWS"),
        new("on-premises-network", "On-premises network"),
        new("hybrid-cloud", "Hybrid cloud"),
        new("small-office-network", "Small office network"),
        new("microservices", "Microservices"),
        new("serverless-api", "Serverless API"),
    ];
}
