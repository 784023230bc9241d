/*
 * Contract for starting a new diagram, either from a listed template entry plus its data or from a
 * starter, with both paths returning a NewDiagramOutcome.
 */
using System.Collections.Generic;
using Torsavan.Product.Core.Services;

namespace Flowcharts.Core.Families
{
    public interface IDiagramCreation
    {
        IReadOnlyList<TemplateEntry> Templates { get; }
        NewDiagramOutcome CreateFromTemplate(TemplateEntry entry, string templateData);
        NewDiagramOutcome CreateStarter();
    }
}
