using System;

/// <summary>
/// A byte cursor over part of an array. Reads move the position; peeks and copies do not.
/// </summary>
internal sealed class BitReader : IDisposable
{
    private byte[] data;
    private int position;
    private int end;

    internal BitReader(byte[] data, int offset, int length)
    {
        this.data = data;
        this.position = offset;
        this.end = offset + length;
    }

    /// <summary>
    /// Reads one byte, or gives -1 when none is left.
    /// </summary>
    internal int ReadByte()
    {
        if (this.position >= this.end)
        {
            return -1;
        }
        return this.data[this.position++];
    }

    /// <summary>
    /// Skips count bytes, at most to the end. A negative count moves nothing.
    /// </summary>
    internal void Skip(int count)
    {
        if (count > 0)
        {
            this.position += Math.Min(count, this.GetRemaining());
        }
    }

    /// <summary>
    /// Reads a big-endian 16-bit value, or gives -1 when fewer than 2 bytes are left.
    /// </summary>
    internal int ReadUInt16()
    {
        var value = this.PeekUInt16();
        if (value >= 0)
        {
            this.position += 2;
        }
        return value;
    }

    /// <summary>
    /// Peeks a big-endian 16-bit value, or gives -1 when fewer than 2 bytes are left.
    /// </summary>
    internal int PeekUInt16()
    {
        if (this.GetRemaining() < 2)
        {
            return -1;
        }
        return this.data[this.position] << 8 | this.data[this.position + 1];
    }

    /// <summary>
    /// Peeks a big-endian 24-bit value, or gives -1 when fewer than 3 bytes are left.
    /// </summary>
    internal int PeekUInt24()
    {
        if (this.GetRemaining() < 3)
        {
            return -1;
        }
        return this.data[this.position] << 16 | this.data[this.position + 1] << 8 | this.data[this.position + 2];
    }

    /// <summary>
    /// Bytes left.
    /// </summary>
    internal int GetRemaining()
    {
        return this.end - this.position;
    }

    /// <summary>
    /// Position in data.
    /// </summary>
    internal int GetPosition()
    {
        return this.position;
    }

    /// <summary>
    /// A copy of the next count bytes, shorter when fewer are left, null for a negative count.
    /// </summary>
    internal byte[] CopyBytes(int count)
    {
        if (count < 0)
        {
            return null;
        }
        var copy = new byte[Math.Min(count, this.GetRemaining())];
        Array.Copy(this.data, this.position, copy, 0, copy.Length);
        return copy;
    }

    /// <summary>
    /// A copy of all bytes that remain.
    /// </summary>
    internal byte[] CopyRemaining()
    {
        return this.CopyBytes(this.GetRemaining());
    }

    public void Dispose()
    {
        this.data = null;
    }
}

/// <summary>
/// Reads bits MSB first from the first bitLength bits of data. Bits past the end read as zero;
/// GetBitsLeft then turns negative, so callers can tell that the data ran short.
/// </summary>
internal sealed class BitReader2
{
    private readonly byte[] data;
    private readonly int bitLength;
    private int position;

    internal BitReader2(byte[] data, int bitLength)
    {
        this.data = data;
        this.bitLength = Math.Min(bitLength, data == null ? 0 : data.Length * 8);
    }

    internal int ReadBit()
    {
        var bit = 0;
        if (this.position >= 0 && this.position < this.bitLength)
        {
            bit = (this.data[this.position >> 3] >> (7 - (this.position & 7))) & 1;
        }
        this.position++;
        return bit;
    }

    /// <summary>
    /// Reads count (at most 32) bits. A 32-bit value with the top bit set comes back negative.
    /// </summary>
    internal int ReadBits(int count)
    {
        return (int)this.ReadLongBits(count);
    }

    internal uint ReadLongBits(int count)
    {
        uint value = 0;
        for (var i = 0; i < count; i++)
        {
            value = value << 1 | (uint)this.ReadBit();
        }
        return value;
    }

    internal void SkipBits(int count)
    {
        this.position += count;
    }

    internal int GetBitsLeft()
    {
        return this.bitLength - this.position;
    }

    /// <summary>
    /// ue(v) as int; -1 past 31 leading zeros.
    /// </summary>
    internal int ReadUnsignedGolomb()
    {
        var zeros = this.CountLeadingZeros(31);
        if (zeros < 0)
        {
            return -1;
        }
        return (int)((1L << zeros) - 1 + this.ReadLongBits(zeros));
    }

    /// <summary>
    /// ue(v) meant for values 0 to 31; -1 past 5 leading zeros.
    /// </summary>
    internal int ReadShortUnsignedGolomb()
    {
        var zeros = this.CountLeadingZeros(5);
        if (zeros < 0)
        {
            return -1;
        }
        return (1 << zeros) - 1 + this.ReadBits(zeros);
    }

    /// <summary>
    /// ue(v) as uint; uint.MaxValue past 31 leading zeros.
    /// </summary>
    internal uint ReadLongUnsignedGolomb()
    {
        var zeros = this.CountLeadingZeros(31);
        if (zeros < 0)
        {
            return uint.MaxValue;
        }
        return (uint)((1L << zeros) - 1 + this.ReadLongBits(zeros));
    }

    /// <summary>
    /// se(v); int.MinValue when the value cannot be read.
    /// </summary>
    internal int ReadSignedGolomb()
    {
        var code = this.ReadLongUnsignedGolomb();
        if (code == uint.MaxValue)
        {
            return int.MinValue;
        }
        var magnitude = (int)((code + 1L) >> 1);
        return (code & 1) == 1 ? magnitude : -magnitude;
    }

    /// <summary>
    /// An independent reader at the same position.
    /// </summary>
    internal BitReader2 Clone()
    {
        var copy = new BitReader2(this.data, this.bitLength);
        copy.position = this.position;
        return copy;
    }

    /// <summary>
    /// Reads count bits without moving.
    /// </summary>
    internal int PeekBits(int count)
    {
        return this.Clone().ReadBits(count);
    }

    /// <summary>
    /// Reads zero bits up to the first 1 bit and gives their count, or -1 when more than limit
    /// zeros come first.
    /// </summary>
    private int CountLeadingZeros(int limit)
    {
        var zeros = 0;
        while (this.ReadBit() == 0)
        {
            zeros++;
            if (zeros > limit)
            {
                return -1;
            }
        }
        return zeros;
    }
}
