/*
 * Reads multi-byte numbers from a stream in big-endian byte order by overriding the numeric reads
 * of BinaryReader, while byte, string and boolean reads are inherited unchanged. Each override
 * reads the raw bytes, reverses them on a little-endian host, and converts them with BitConverter.
 * For example, the stream bytes 00 00 00 01 give 1 from ReadInt32.
 */
using System;
using System.IO;
using System.Text;

internal sealed class BigEndianReader : BinaryReader {
	internal BigEndianReader(Stream stream) : base(stream) { }
	internal BigEndianReader(Stream stream, Encoding encoding) : base(stream, encoding) { }
	internal BigEndianReader(Stream stream, Encoding encoding, bool leaveOpen) : base(stream, encoding, leaveOpen) { }
	/// <summary>
	/// Decimal is not byte-swapped: on little-endian hosts this always throws, and elsewhere it
	/// defers to the base reader.
	/// </summary>
	public override decimal ReadDecimal() {
		if (BitConverter.IsLittleEndian) {
			throw new Exception(ResourceStrings.GetString(-1150864262));
		}
		return base.ReadDecimal();
	}
	public override double ReadDouble() {
		// If the stream ends early, ReadBytes returns a shorter array and the BitConverter call
		// throws ArgumentException, not the base reader's EndOfStreamException.
		var bytes = base.ReadBytes(8);
		if (BitConverter.IsLittleEndian) { Array.Reverse(bytes); }
		return BitConverter.Int64BitsToDouble(BitConverter.ToInt64(bytes, 0));
	}
	public override short ReadInt16() {
		var bytes = base.ReadBytes(2);
		if (BitConverter.IsLittleEndian) { Array.Reverse(bytes); }
		return BitConverter.ToInt16(bytes, 0);
	}
	public override int ReadInt32() {
		var bytes = base.ReadBytes(4);
		if (BitConverter.IsLittleEndian) { Array.Reverse(bytes); }
		return BitConverter.ToInt32(bytes, 0);
	}
	public override long ReadInt64() {
		var bytes = base.ReadBytes(8);
		if (BitConverter.IsLittleEndian) { Array.Reverse(bytes); }
		return BitConverter.ToInt64(bytes, 0);
	}
	public override float ReadSingle() {
		var bytes = base.ReadBytes(4);
		if (BitConverter.IsLittleEndian) { Array.Reverse(bytes); }
		return BitConverter.ToSingle(bytes, 0);
	}
	public override ushort ReadUInt16() {
		var bytes = base.ReadBytes(2);
		if (BitConverter.IsLittleEndian) { Array.Reverse(bytes); }
		return BitConverter.ToUInt16(bytes, 0);
	}
	public override uint ReadUInt32() {
		var bytes = base.ReadBytes(4);
		if (BitConverter.IsLittleEndian) { Array.Reverse(bytes); }
		return BitConverter.ToUInt32(bytes, 0);
	}
	public override ulong ReadUInt64() {
		var bytes = base.ReadBytes(8);
		if (BitConverter.IsLittleEndian) { Array.Reverse(bytes); }
		return BitConverter.ToUInt64(bytes, 0);
	}
}
