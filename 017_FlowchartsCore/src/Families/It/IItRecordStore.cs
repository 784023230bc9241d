/*
 * Reads and writes It resource and zone records keyed by shape name; reads return an ItRecordRead
 * wrapper and writes return a bool.
 */
namespace Flowcharts.Core.Families.It
{
    public interface IItRecordStore
    {
        ItRecordRead<ItResourceRecord> ReadResource(string shapeName);
        bool WriteResource(string shapeName, ItResourceRecord record);
        ItRecordRead<ItZoneRecord> ReadZone(string shapeName);
        bool WriteZone(string shapeName, ItZoneRecord record);
    }
}
