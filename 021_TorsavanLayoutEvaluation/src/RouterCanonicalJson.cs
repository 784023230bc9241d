/*
 * Spells a canonical JSON document byte by byte, charging a RouterMeter as it goes, and hashes the
 * same bytes with SHA-256 in 64-byte blocks; when given a buffer it also copies the bytes into it.
 * Callers drive it with BeginObject, Name, value and EndObject calls. The depth, a per-depth
 * bitmask of levels that already hold an element, the last name at each depth and a pending-name
 * flag decide where commas go and which calls are refused. The first refusal sticks and turns
 * later calls into no-ops, so TryFinish then returns false instead of a hash. Floats are spelled
 * by an exact BigInteger search for the shortest digits that round back to the same bits.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

namespace Torsavan.Layout.Evaluation;

/// <summary>
/// The writer of the Router identity (F.6): it emits the canonical document, charging the runtime meter as it spells it,
/// and folds the same bytes into SHA-256 as it goes. When handed a document it also writes those bytes into it.
/// The buffer is only ever written; the walk is identical either way.
/// </summary>
internal sealed class RouterCanonicalJson : IDisposable
{
    /// <summary>
    /// Bytes are gathered into blocks of this size, and the meter is charged one unit for each
    /// block handed to the hash, plus one for a final partial block.
    /// </summary>
    private const int BlockSize = 64;
    /// <summary>
    /// _hasElement keeps one bit per open level in a ulong, and Open refuses any level past this
    /// depth.
    /// </summary>
    private const int MaxDepth = 16;
    private const int NumberCapacity = 32;

    private readonly RouterMeter _meter;
    private readonly byte[]? _document;
    private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private readonly byte[] _block = new byte[BlockSize];
    private readonly byte[] _number = new byte[NumberCapacity];
    /// <summary>
    /// Slot d-1 holds the last field name written at depth d; it is reset to null when a container
    /// opens there, so the ordering check starts fresh in each object.
    /// </summary>
    private readonly string?[] _lastName = new string?[MaxDepth];
    private int _blockUsed;
    private int _depth;
    /// <summary>
    /// Bit d-1 is set once depth d has an element, so Separate puts a comma before the next one;
    /// Open clears the bit.
    /// </summary>
    private ulong _hasElement;
    /// <summary>
    /// Set between a name and its value: the value then skips the comma, and a second name or a
    /// close in this state is refused.
    /// </summary>
    private bool _afterName;

    /// <summary>
    /// A null document is the planned form: nothing is written and <see cref="Length"/> only counts, so the charge is
    /// settled before the buffer that holds the document is taken. A document is only ever written, never read, so the
    /// bytes walked are those of the planned form and the identity is read straight off them.
    /// </summary>
    internal RouterCanonicalJson(RouterMeter meter, byte[]? document = null)
    {
        _meter = meter;
        _document = document;
    }

    internal RouterIdentityRefusal Refusal { get; private set; }

    /// <summary>
    /// Counts every byte spelled, with or without a document, and stops growing once a refusal is
    /// set.
    /// </summary>
    internal long Length { get; private set; }

    internal void BeginObject() => Open((byte)'{');

    internal void EndObject() => Close((byte)'}');

    internal void BeginArray() => Open((byte)'[');

    internal void EndArray() => Close((byte)']');

    /// <summary>An object's fields must follow one ordering, so the writer refuses a repeated or a backwards name.</summary>
    internal void Name(string name)
    {
        // Name charges nothing itself; only values, container openings and hash blocks cost meter
        // units.
        if (Refusal != RouterIdentityRefusal.None)
        {
            return;
        }
        if (_depth == 0 || _afterName)
        {
            Refuse(RouterIdentityRefusal.NotCanonical);
            return;
        }
        var last = _lastName[_depth - 1];
        // Ordinal and strictly increasing: "a" then "b" passes, while "b" then "a", or "a" twice,
        // is NotCanonical.
        if (last is not null && string.CompareOrdinal(last, name) >= 0)
        {
            Refuse(RouterIdentityRefusal.NotCanonical);
            return;
        }
        _lastName[_depth - 1] = name;
        // The comma goes before the name, and the value that follows sees _afterName and adds
        // none.
        Separate();
        WriteString(name);
        Put((byte)':');
        _afterName = true;
    }

    /// <summary>A finite number in its shortest round-trip spelling, without the ".0" that would fork the identity.</summary>
    internal void Number(float value)
    {
        if (!BeginValue())
        {
            return;
        }
        // FormatNumber gives -1 for NaN and the infinities.
        var length = FormatNumber(value, _number);
        if (length < 0)
        {
            Refuse(RouterIdentityRefusal.NotFinite);
            return;
        }
        for (var i = 0; i < length; i++)
        {
            Put(_number[i]);
        }
    }

    /// <summary>
    /// The int takes the float path, so it is spelled exactly like the equal float, e.g. 3 as "3"
    /// and 10 as "1e1".
    /// </summary>
    internal void Integer(int value) => Number(value);

    internal void String(string? value)
    {
        // A null string is refused before BeginValue, so it costs no meter unit.
        if (value is null)
        {
            Refuse(RouterIdentityRefusal.MissingValue);
            return;
        }
        if (!BeginValue())
        {
            return;
        }
        WriteString(value);
    }

    internal void Bool(bool value)
    {
        if (!BeginValue())
        {
            return;
        }
        var text = value ? "true" : "false";
        foreach (var c in text)
        {
            Put((byte)c);
        }
    }

    internal void Null()
    {
        if (!BeginValue())
        {
            return;
        }
        const string Text = "null";
        foreach (var c in Text)
        {
            Put((byte)c);
        }
    }

    /// <summary>
    /// Later refusals leave the first one in place, so the outcome names the earliest cause.
    /// </summary>
    internal void Refuse(RouterIdentityRefusal refusal)
    {
        if (Refusal == RouterIdentityRefusal.None)
        {
            Refusal = refusal;
        }
    }

    internal bool TryFinish(byte[] sha256)
    {
        // A container still open at the end leaves the document incomplete.
        if (_depth != 0)
        {
            Refuse(RouterIdentityRefusal.NotCanonical);
        }
        if (Refusal != RouterIdentityRefusal.None)
        {
            return false;
        }
        // The last partial block is charged and hashed here; if the meter is exhausted the result
        // is a Stopped refusal and no hash.
        if (_blockUsed > 0)
        {
            if (!Pay(1))
            {
                return false;
            }
            _hash.AppendData(_block, 0, _blockUsed);
            _blockUsed = 0;
        }
        // sha256 must have room for the 32-byte digest.
        _hash.GetHashAndReset(sha256);
        return true;
    }

    public void Dispose() => _hash.Dispose();

    private void Open(byte bracket)
    {
        if (!BeginValue())
        {
            return;
        }
        // This check comes after BeginValue, so a container that is too deep has already cost one
        // unit.
        if (_depth >= MaxDepth)
        {
            Refuse(RouterIdentityRefusal.NotCanonical);
            return;
        }
        Put(bracket);
        _depth++;
        // Clears the new level's element bit and name slot, which may hold values left by an
        // earlier container at the same depth.
        _hasElement &= ~(1UL << (_depth - 1));
        _lastName[_depth - 1] = null;
    }

    private void Close(byte bracket)
    {
        if (Refusal != RouterIdentityRefusal.None)
        {
            return;
        }
        // Closing with nothing open, or right after a name that has no value, is NotCanonical.
        if (_depth == 0 || _afterName)
        {
            Refuse(RouterIdentityRefusal.NotCanonical);
            return;
        }
        _depth--;
        Put(bracket);
    }

    private bool BeginValue()
    {
        // Each value and each container opening costs one unit, paid before anything is written.
        if (Refusal != RouterIdentityRefusal.None || !Pay(1))
        {
            return false;
        }
        if (_afterName)
        {
            _afterName = false;
        }
        else
        {
            Separate();
        }
        // Writing the comma can itself refuse, by running past the document or out of meter, so
        // the state is checked again.
        return Refusal == RouterIdentityRefusal.None;
    }

    private void Separate()
    {
        // Values at depth 0 get no separator.
        if (_depth == 0)
        {
            return;
        }
        var bit = 1UL << (_depth - 1);
        if ((_hasElement & bit) != 0)
        {
            Put((byte)',');
        }
        _hasElement |= bit;
    }

    private void WriteString(string value)
    {
        Put((byte)'"');
        foreach (var c in value)
        {
            switch (c)
            {
                case '"':
                    Put((byte)'\\');
                    Put((byte)'"');
                    continue;
                case '\\':
                    Put((byte)'\\');
                    Put((byte)'\\');
                    continue;
                case '\b':
                    Put((byte)'\\');
                    Put((byte)'b');
                    continue;
                case '\f':
                    Put((byte)'\\');
                    Put((byte)'f');
                    continue;
                case '\n':
                    Put((byte)'\\');
                    Put((byte)'n');
                    continue;
                case '\r':
                    Put((byte)'\\');
                    Put((byte)'r');
                    continue;
                case '\t':
                    Put((byte)'\\');
                    Put((byte)'t');
                    continue;
            }
            if (c < 0x20 || c >= 0x7F)
            {
                Put((byte)'\\');
                Put((byte)'u');
                for (var shift = 12; shift >= 0; shift -= 4)
                {
                    Put(LowerHexDigit((c >> shift) & 0xF));
                }
            }
            else
            {
                Put((byte)c);
            }
        }
        Put((byte)'"');
    }

    /// <summary>
    /// For example, 10 gives 'a' and 15 gives 'f'.
    /// </summary>
    private static byte LowerHexDigit(int nibble) => (byte)(nibble < 10 ? '0' + nibble : 'a' + nibble - 10);

    private void Put(byte b)
    {
        if (Refusal != RouterIdentityRefusal.None)
        {
            return;
        }
        if (_document is not null)
        {
            // A document shorter than the bytes spelled is refused as NotReproducible instead of
            // being written past its end.
            if (Length >= _document.Length)
            {
                Refuse(RouterIdentityRefusal.NotReproducible);
                return;
            }
            _document[Length] = b;
        }
        Length++;
        _block[_blockUsed++] = b;
        // A full block is charged and then hashed; if the charge fails, the refusal halts every
        // later Put.
        if (_blockUsed == BlockSize)
        {
            if (!Pay(1))
            {
                return;
            }
            _hash.AppendData(_block, 0, BlockSize);
            _blockUsed = 0;
        }
    }

    private bool Pay(long units)
    {
        if (_meter.TryCharge(units))
        {
            return true;
        }
        Refuse(RouterIdentityRefusal.Stopped);
        return false;
    }

    /// <summary>
    /// The shortest digit string that reads back as the same 32-bit float, laid into <paramref name="into"/>. A spelling
    /// that fits the float's own digit count (9) picks out exactly one float, so the search closes. The spelling of a
    /// float is unique, which makes the identity a function of the number: the literal the caller wrote cannot fork it.
    /// </summary>
    internal static int FormatNumber(float value, Span<byte> into)
    {
        if (!float.IsFinite(value))
        {
            return -1;
        }
        // The sign bit is split off, so +0 and -0 both spell "0".
        var bits = BitConverter.SingleToUInt32Bits(value);
        var magnitude = bits & 0x7FFF_FFFF;
        if (magnitude == 0)
        {
            into[0] = (byte)'0';
            return 1;
        }
        var negative = bits != magnitude;
        // m × 10^e equals the float exactly, and exponent is the decimal place of m's leading
        // digit; for 0.1f, m = 100000001490116119384765625 (27 digits), e = -27 and exponent = -1.
        var (m, e) = ExactDecimal(magnitude);
        var digits = DecimalDigits(m);
        var exponent = digits - 1 + e;
        // Tries p = 1, 2, … significant digits, rounding m half to even; a carry up to 10^p (e.g.
        // 9996 at 3 digits) becomes 10^(p-1) with the exponent one higher.
        for (var p = 1; p <= 17; p++)
        {
            var x = exponent;
            BigInteger u;
            if (digits <= p)
            {
                u = m * BigInteger.Pow(10, p - digits);
            }
            else
            {
                var q = BigInteger.Pow(10, digits - p);
                u = BigInteger.DivRem(m, q, out var r);
                var c = (r << 1).CompareTo(q);
                if (c > 0 || (c == 0 && !u.IsEven))
                {
                    u += BigInteger.One;
                }
                if (u == BigInteger.Pow(10, p))
                {
                    u = BigInteger.Pow(10, p - 1);
                    x += 1;
                }
            }
            // The candidate u × 10^scale is rounded back to binary32; for 0.1f, p = 1 gives u = 1
            // and scale = -1, and 1/10 rounds to the same bits, so the spelling is "0.1".
            var scale = x - (p - 1);
            var spelled = scale >= 0
                ? RoundToBinary32(u * BigInteger.Pow(10, scale), BigInteger.One)
                : RoundToBinary32(u, BigInteger.Pow(10, -scale));
            if (spelled == magnitude)
            {
                return Spell(negative, (ulong)u, p, x, into);
            }
        }
        return -1;
    }

    private static int Spell(bool negative, ulong digits, int p, int exponent, Span<byte> into)
    {
        var length = 0;
        if (negative)
        {
            into[length++] = (byte)'-';
        }
        // Trailing zeros among the p digits are dropped; last is the index of the final digit
        // kept.
        var last = p - 1;
        while (last > 0 && Digit(digits, p, last) == 0)
        {
            last--;
        }
        // Scientific form is used when the leading digit is below 10^-4 or at or above 10^p: 100f
        // (found at p = 1) is "1e2" and 1e-5f is "1e-5", while 12f (p = 2) stays "12" and 0.0001f
        // stays "0.0001".
        if (exponent < -4 || exponent >= p)
        {
            into[length++] = Digit(digits, p, 0);
            if (last > 0)
            {
                into[length++] = (byte)'.';
                for (var i = 1; i <= last; i++)
                {
                    into[length++] = Digit(digits, p, i);
                }
            }
            into[length++] = (byte)'e';
            var x = exponent;
            if (x < 0)
            {
                into[length++] = (byte)'-';
                x = -x;
            }
            if (x >= 100)
            {
                into[length++] = (byte)('0' + (x / 100));
            }
            if (x >= 10)
            {
                into[length++] = (byte)('0' + ((x / 10) % 10));
            }
            into[length++] = (byte)('0' + (x % 10));
        }
        else if (exponent >= 0)
        {
            for (var i = 0; i <= exponent; i++)
            {
                into[length++] = Digit(digits, p, i);
            }
            if (last > exponent)
            {
                into[length++] = (byte)'.';
                for (var i = exponent + 1; i <= last; i++)
                {
                    into[length++] = Digit(digits, p, i);
                }
            }
        }
        else
        {
            // A value below 1 becomes "0.", then -exponent-1 zeros, then the kept digits.
            into[length++] = (byte)'0';
            into[length++] = (byte)'.';
            for (var k = 0; k < -exponent - 1; k++)
            {
                into[length++] = (byte)'0';
            }
            for (var i = 0; i <= last; i++)
            {
                into[length++] = Digit(digits, p, i);
            }
        }
        return length;
    }

    private static byte Digit(ulong digits, int p, int index)
    {
        // Index 0 is the most significant of the p digits; for digits 125 with p = 3, index 1
        // divides by 10 and yields '2'.
        var divisor = 1UL;
        for (var i = index + 1; i < p; i++)
        {
            divisor *= 10;
        }
        return (byte)('0' + ((digits / divisor) % 10));
    }

    private static (BigInteger Mantissa, int Exponent) ExactDecimal(uint magnitude)
    {
        // Decodes binary32: a biased exponent of 0 is subnormal, with no hidden bit and scale
        // 2^-149; otherwise the hidden bit 2^23 is added and the scale is 2^(e-150).
        var e = (int)(magnitude >> 23);
        var f = magnitude & 0x7F_FFFF;
        var mantissa = (BigInteger)(e == 0 ? f : f | 0x80_0000);
        var exponent = e == 0 ? -149 : e - 150;
        // A negative binary exponent is made decimal with 2^-n = 5^n / 10^n, which keeps the
        // mantissa an exact integer.
        return exponent < 0
            ? (mantissa * BigInteger.Pow(5, -exponent), exponent)
            : (mantissa << exponent, 0);
    }

    private static int DecimalDigits(BigInteger n)
    {
        // Estimates the count from bit length times log10 2, then corrects it in either direction;
        // for 100 (7 bits) the estimate is 2 and the second loop raises it to 3.
        var digits = (int)((n.GetBitLength() - 1) * 0.30102999566398119521) + 1;
        var power = BigInteger.Pow(10, digits - 1);
        while (power > n)
        {
            digits--;
            power /= 10;
        }
        while (power * 10 <= n)
        {
            digits++;
            power *= 10;
        }
        return digits;
    }

    /// <summary>
    /// The 32-bit float nearest the exact ratio, ties to the float whose mantissa is even; a ratio past the largest
    /// float yields the bits of infinity.
    /// </summary>
    private static uint RoundToBinary32(BigInteger numerator, BigInteger denominator)
    {
        // k starts as the bit-length difference and drops by one when numerator < denominator ×
        // 2^k, ending at the floor of log2 of the ratio; for 1/10, k goes from -3 to -4.
        var k = (int)(numerator.GetBitLength() - denominator.GetBitLength());
        if ((k >= 0 ? numerator.CompareTo(denominator << k) : (numerator << -k).CompareTo(denominator)) < 0)
        {
            k--;
        }
        // Below the smallest normal exponent the shift stays at -126, which leaves a subnormal
        // quotient under 2^23.
        var shift = Math.Max(k, -126);
        var scale = 23 - shift;
        var n = scale >= 0 ? numerator << scale : numerator;
        var d = scale >= 0 ? denominator : denominator << -scale;
        // Gives the 24-bit significand rounded half to even; for 1/10, 2^27/10 is 13421772
        // remainder 8, rounded up to 13421773, which ends as bits 0x3DCCCCCD.
        var quotient = BigInteger.DivRem(n, d, out var remainder);
        var c = (remainder << 1).CompareTo(d);
        if (c > 0 || (c == 0 && !quotient.IsEven))
        {
            quotient += BigInteger.One;
        }
        var hidden = BigInteger.One << 23;
        // A carry to 2^24 is renormalised to 2^23 with the exponent one higher; this also turns a
        // rounded-up subnormal into the smallest normal.
        if (quotient == hidden << 1)
        {
            quotient = hidden;
            shift += 1;
        }
        if (shift > 127)
        {
            return 0x7F80_0000;
        }
        // A quotient below the hidden bit is subnormal, with biased exponent 0; otherwise the
        // biased exponent is shift + 127 and the hidden bit is removed.
        return quotient < hidden
            ? (uint)quotient
            : ((uint)(shift + 127) << 23) | (uint)(quotient - hidden);
    }
}

/// <summary>Whether the Router refused the document, and how far it got; <see cref="Identity"/> is the identity when it did not.</summary>
internal sealed class RouterIdentityOutcome
{
    internal RouterIdentityOutcome(string identity, RouterIdentityRefusal refusal, long length)
    {
        Identity = identity;
        Refusal = refusal;
        Length = length;
    }

    public string Identity { get; }

    public RouterIdentityRefusal Refusal { get; }

    public long Length { get; }
}
