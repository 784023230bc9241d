using Torsavan.Product.Core.Ai.Models.Document;

namespace Torsavan.Product.Core.Ai.Interfaces;

/// <summary>
/// Resolves the overrides block of a <see cref="TorsavanDocument"/>, optionally against the
/// prior document.
/// </summary>
public interface IOverrideWriter
{
    /// <summary>
    /// Returns a document with resolved overrides; priorDoc may be null for a first write.
    /// </summary>
    TorsavanDocument Resolve(TorsavanDocument document, TorsavanDocument? priorDoc = null);
}
