using Torsavan.Product.Core.Ai.Interfaces;
using Torsavan.Product.Core.Ai.Models.Document;

namespace Torsavan.Product.Core.Ai.Services;

/// <summary>
/// Default override writer - returns the document unchanged.
/// </summary>
public sealed class DefaultOverrideWriter : IOverrideWriter
{
    /// <summary>
    /// priorDoc is ignored; the same instance is returned, so callers must not assume a copy.
    /// </summary>
    public TorsavanDocument Resolve(TorsavanDocument document, TorsavanDocument? priorDoc = null) => document;
}
