/*
 * Contract each diagram family implements: its identity, flag key and name prefixes, a container
 * policy lookup by name, companion shape names for a shape, action registration through a
 * registrar, a plus-only name set, a contextual tab flag and notification of shape changes.
 */
using System.Collections.Generic;
using Torsavan.Product.Core.Containers;

namespace Flowcharts.Core.Families
{
    public interface IDiagramFamily
    {
        public DiagramFamily Id { get; }
        public string FlagKey { get; }
        public IReadOnlyList<FamilyPrefix> Prefixes { get; }
        /// <summary>
        /// The nullable result lets a family return no policy for a given container name.
        /// </summary>
        public ContainerKindPolicy? ContainerPolicy(string containerName);
        public IEnumerable<string> Companions(string shapeName, IReadOnlyList<string> slideNames);
        public void RegisterActions(IFamilyActionRegistrar registrar);
        public IReadOnlySet<string> PlusOnly { get; }
        public bool HasContextualTab { get; }
        public void OnShapesChanged(IReadOnlyList<ShapeChange> changes);
    }
}
