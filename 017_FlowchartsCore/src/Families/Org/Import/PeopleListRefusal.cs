using System.Collections.Generic;

namespace Flowcharts.Core.Families.Org.Import;

/// <summary>
/// Why a list could not be turned into a chart: the names in the reporting loop, in order,
/// and the message to show for it.
/// </summary>
public sealed record PeopleListRefusal(IReadOnlyList<string> LoopNames, string Message);
