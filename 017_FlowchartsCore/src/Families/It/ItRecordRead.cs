namespace Flowcharts.Core.Families.It;

/// <summary>A tri-state read of an IT catalogue record.</summary>
/// <remarks>
/// A read is either a miss (<see cref="ItRecordStatus.Absent"/>), a record that could not be
/// trusted (<see cref="ItRecordStatus.Failed"/>), or a record that was found
/// (<see cref="ItRecordStatus.Found"/>). Only the last carries a payload.
/// </remarks>
public readonly record struct ItRecordRead<T>(ItRecordStatus Status, T? Record) where T : class
{
    /// <summary>The single shared Absent instance — a miss needs no payload.</summary>
    public static ItRecordRead<T> Absent { get; } = new(ItRecordStatus.Absent, null);

    /// <summary>The single shared Failed instance — the record cannot be trusted.</summary>
    public static ItRecordRead<T> Failed { get; } = new(ItRecordStatus.Failed, null);

    /// <summary>Wraps a record that was both found and trusted.</summary>
    public static ItRecordRead<T> Found(T record) => new(ItRecordStatus.Found, record);
}
