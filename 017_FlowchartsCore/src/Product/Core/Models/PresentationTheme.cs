namespace Torsavan.Product.Core.Models;

/// <summary>The colours of the presentation's theme.</summary>
public sealed class PresentationTheme
{
    /// <summary>Theme slot name (Dark1, Light1, Dark2, Light2, Accent1..Accent6) to its <c>#RRGGBB</c> hex.</summary>
    public IReadOnlyDictionary<string, string> Colors { get; init; } = new Dictionary<string, string>();
}
