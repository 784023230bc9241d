/*
 * Encodes an identity as its kind byte followed by the fields that the identity writes back
 * through this writer. Strings are a 4-byte big-endian length plus two big-endian bytes per UTF-16
 * unit, and integers are 4 big-endian bytes. With a null buffer every write only advances
 * Position, so one pass sizes the array and a second pass over the same identity fills it exactly.
 */
using System.Buffers.Binary;

namespace Torsavan.Layout.Model.Identity;

/// <summary>Writes the canonical encoding of identities through a byte cursor into an exact-size array; a null buffer computes the canonical length with no allocation.</summary>
internal sealed class CanonicalWriter
{
    public CanonicalWriter(byte[]? buffer) => Buffer = buffer;

    public byte[]? Buffer { get; }

    public long Position { get; private set; }

    public static bool FitsInArray(long length) => length <= Array.MaxLength;

    public void WriteIdentity(ModelIdentity identity)
    {
        WriteByte((byte)identity.Kind);
        // The kind byte comes first, so a nested identity written here carries its own kind ahead
        // of its fields.
        identity.WriteFields(this);
    }

    public void WriteString(string value)
    {
        WriteUInt32((uint)value.Length);

        if (Buffer is null)
        {
            // For example, "abc" takes 4 length bytes plus 6 here, 10 in all.
            Position += (long)2 * value.Length;
            return;
        }

        foreach (var unit in value)
        {
            Buffer[Position++] = unchecked((byte)(unit >> 8));
            Buffer[Position++] = unchecked((byte)unit);
        }
    }

    public void WriteInt32(int value) => WriteUInt32((uint)value);

    public void WriteEnumByte(byte value) => WriteByte(value);

    private void WriteByte(byte value)
    {
        if (Buffer is not null)
        {
            Buffer[Position] = value;
        }

        Position++;
    }

    private void WriteUInt32(uint value)
    {
        if (Buffer is not null)
        {
            BinaryPrimitives.WriteUInt32BigEndian(Buffer.AsSpan((int)Position, 4), value);
        }

        Position += 4;
    }
}
