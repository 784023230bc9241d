/*
 * Gives the It family slide access: it lists all zones and It resources and reads or writes a
 * string tag on a named shape.
 */
using System.Collections.Generic;

namespace Flowcharts.Core.Families.It
{
    public interface IItShapeAdapter
    {
        IReadOnlyList<ExistingZoneInfo> GetAllZones();
        IReadOnlyList<ExistingItResourceInfo> GetAllItResources();
        ShapeTagRead ReadTag(string shapeName, string tagKey);
        bool WriteTag(string shapeName, string tagKey, string value);
    }
}
