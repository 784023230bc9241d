/*
 * Columns a people list can map to; None is zero, so an unset value means no column, and the other
 * members carry explicit values from 1 to 13.
 */
namespace Flowcharts.Core.Families.Org.Import
{
    public enum PeopleListColumn
    {
        None = 0,
        Name = 1,
        FirstName = 2,
        LastName = 3,
        Title = 4,
        Manager = 5,
        Id = 6,
        ManagerId = 7,
        Email = 8,
        Photo = 9,
        Department = 10,
        Location = 11,
        Description = 12,
        OpenRole = 13,
    }
}
