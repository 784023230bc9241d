using System.Collections.Generic;

namespace OfficePlatform.Contracts
{
    /// <summary>
    /// Finds a slide's shapes by name.
    /// </summary>
    public interface IShapeLookup
    {
        /// <summary>Null when no shape has the name.</summary>
        IShape FindByName(string name);
        IShape FindFirstByPrefix(string prefix);
        IReadOnlyList<IShape> FindAllByPrefix(string prefix);
        IReadOnlyList<IShape> GetAll();
        bool Exists(string name);
    }
}
