using Torsavan.Product.Core.Ai.Models.Document;

namespace Torsavan.Product.Core.Ai.Interfaces;

/// <summary>
/// Deterministic layoutability gate ahead of persistence. Returns false when
/// composition would likely fail (missing graph edges, mutually exclusive sizes, etc.).
/// </summary>
public interface ILayoutValidator
{
    /// <summary>
    /// When false, reason carries why the document cannot be laid out.
    /// </summary>
    bool IsLayoutable(TorsavanDocument document, out string reason);
}
