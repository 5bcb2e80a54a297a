/*
 * Reads AMF0 script data into a tree of ScriptValue objects and writes the tree back in the same
 * layout. ScriptValue.Read takes the type byte, picks the subclass and recurses into members of
 * objects and arrays. Each subclass's Write emits its type byte through the base Write and then
 * its payload. AmfDocument.Parse reads a String name and then an Object or ECMA array, and ToBytes
 * writes those two values back in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// AMF0 type markers.
/// </summary>
internal enum ValueKind {
	Number = 0,
	Boolean = 1,
	String = 2,
	Object = 3,
	Null = 5,
	Undefined = 6,
	EcmaArray = 8,
	StrictArray = 10,
	Date = 11,
	LongString = 12,
}

/// <summary>
/// One AMF0 value. Null and Undefined carry nothing beyond their kind.
/// </summary>
internal class ScriptValue {
	internal ValueKind Kind;
	internal ScriptValue(ValueKind kind) { this.Kind = kind; }
	internal virtual void Write(Stream output) { output.WriteByte((byte)this.Kind); }

	/// <summary>
	/// Reads one value at the reader's position and recurses for nested members. A type byte
	/// outside the handled kinds is consumed and then throws InvalidDataException.
	/// </summary>
	internal static ScriptValue Read(BigEndianReader reader) {
		var kind = (ValueKind)reader.ReadByte();
		switch (kind) {
			case ValueKind.Number:
				return new NumberValue() { Number = reader.ReadDouble() };
			case ValueKind.Boolean:
				return new BooleanValue() { Value = reader.ReadByte() != 0 };
			case ValueKind.String:
				return new StringValue2(kind) { Text = ReadText(reader, reader.ReadUInt16()) };
			case ValueKind.LongString:
				return new StringValue2(kind) { Text = ReadText(reader, (int)reader.ReadUInt32()) };
			case ValueKind.Object:
			case ValueKind.EcmaArray:
				var container = new ObjectValue(kind);
				// Only the ECMA array carries a 32-bit stated length before its properties. It is
				// kept as read and not checked against the number of properties that follow.
				if (kind == ValueKind.EcmaArray) { container.Count = reader.ReadUInt32(); }
				while (true) {
					var name = ReadText(reader, reader.ReadUInt16());
					// The property list ends with an empty name followed by byte 9, and the 9 is
					// consumed here so the next read starts after it. An empty name followed by
					// anything else is read as an ordinary property with an empty key, and a
					// repeated name overwrites the earlier value.
					if (name.Length == 0 && reader.PeekChar() == 9) {
						reader.ReadByte();
						break;
					}
					container.Properties[name] = Read(reader);
				}
				return container;
			case ValueKind.StrictArray:
				var array = new ArrayValue();
				var count = reader.ReadUInt32();
				for (uint i = 0; i < count; i++) { array.Items.Add(Read(reader)); }
				return array;
			case ValueKind.Date:
				return new DateValue() { Time = reader.ReadDouble(), Zone = reader.ReadInt16() };
			case ValueKind.Null:
			case ValueKind.Undefined:
				return new ScriptValue(kind);
		}
		throw new InvalidDataException(kind.ToString());
	}

	static string ReadText(BigEndianReader reader, int length) {
		var bytes = reader.ReadBytes(length);
		// A result shorter than length means the data ended early, so it becomes an exception
		// instead of a truncated string.
		if (bytes.Length < length) { throw new EndOfStreamException(); }
		return Encoding.UTF8.GetString(bytes);
	}

	internal static void WriteNumber(Stream output, byte[] hostOrder) {
		var bytes = NetworkOrderExtensions.ToNetworkOrder(hostOrder);
		output.Write(bytes, 0, bytes.Length);
	}

	internal static void WriteText(Stream output, string text, bool isLong) {
		// A null text is written as an empty string. The prefix is the UTF-8 byte count, not the
		// character count: "abc" gives a 16-bit 3 and then three bytes, or a 32-bit 3 for a long
		// string.
		var bytes = Encoding.UTF8.GetBytes(text ?? String.Empty);
		if (isLong) { WriteNumber(output, BitConverter.GetBytes((uint)bytes.Length)); }
		else { WriteNumber(output, BitConverter.GetBytes((ushort)bytes.Length)); }
		output.Write(bytes, 0, bytes.Length);
	}
}

internal sealed class NumberValue : ScriptValue {
	internal double Number;
	internal NumberValue() : base(ValueKind.Number) { }
	internal override void Write(Stream output) {
		base.Write(output);
		WriteNumber(output, BitConverter.GetBytes(this.Number));
	}
}

internal sealed class BooleanValue : ScriptValue {
	internal bool Value;
	internal BooleanValue() : base(ValueKind.Boolean) { }
	internal override void Write(Stream output) {
		base.Write(output);
		output.WriteByte(this.Value ? (byte)1 : (byte)0);
	}
}

/// <summary>
/// A String or LongString value.
/// </summary>
internal sealed class StringValue2 : ScriptValue {
	internal string Text;
	internal StringValue2(ValueKind kind) : base(kind) { }
	internal override void Write(Stream output) {
		base.Write(output);
		WriteText(output, this.Text, this.Kind == ValueKind.LongString);
	}
}

/// <summary>
/// An Object or ECMA array: properties in stream order, then the end marker. Count is the ECMA
/// array's stated length, written back as read.
/// </summary>
internal sealed class ObjectValue : ScriptValue {
	internal uint Count;
	internal Dictionary<string, ScriptValue> Properties = new Dictionary<string, ScriptValue>();
	internal ObjectValue(ValueKind kind) : base(kind) { }
	internal override void Write(Stream output) {
		base.Write(output);
		// Writes back the stated length kept from Read, not the current number of properties, so
		// adding or removing properties leaves it unchanged.
		if (this.Kind == ValueKind.EcmaArray) { WriteNumber(output, BitConverter.GetBytes(this.Count)); }
		foreach (var property in this.Properties) {
			WriteText(output, property.Key, false);
			property.Value.Write(output);
		}
		// The two zero bytes form the empty name, and 9 is the end marker that Read's loop stops
		// on.
		output.Write(new byte[] { 0, 0, 9 }, 0, 3);
	}
}

internal sealed class ArrayValue : ScriptValue {
	internal List<ScriptValue> Items = new List<ScriptValue>();
	internal ArrayValue() : base(ValueKind.StrictArray) { }
	internal override void Write(Stream output) {
		base.Write(output);
		// Unlike the ECMA array, the strict array takes its count from Items, so the count always
		// matches the items written after it.
		WriteNumber(output, BitConverter.GetBytes((uint)this.Items.Count));
		foreach (var item in this.Items) { item.Write(output); }
	}
}

internal sealed class DateValue : ScriptValue {
	internal double Time;
	internal short Zone;
	internal DateValue() : base(ValueKind.Date) { }
	internal override void Write(Stream output) {
		base.Write(output);
		WriteNumber(output, BitConverter.GetBytes(this.Time));
		WriteNumber(output, BitConverter.GetBytes(this.Zone));
	}
}

/// <summary>
/// AMF0 script data as a script tag carries it: a String name, then an Object or ECMA array of
/// properties.
/// </summary>
internal sealed class AmfDocument {
	StringValue2 name;
	ObjectValue body;

	/// <summary>
	/// Null when the data is not a name followed by an Object or ECMA array.
	/// </summary>
	internal static AmfDocument Parse(byte[] body) {
		if (body == null) { return null; }
		// Any exception from reading, such as an unknown type byte or data that ends early, is
		// caught and turned into null.
		try {
			using (var reader = new BigEndianReader(new MemoryStream(body), Encoding.UTF8)) {
				var name = ScriptValue.Read(reader) as StringValue2;
				// A LongString name is rejected here even though Read accepts it as a
				// StringValue2.
				if (name == null || name.Kind != ValueKind.String) { return null; }
				// Only an Object or ECMA array becomes an ObjectValue, so a strict array or a
				// scalar here gives null. Bytes after this second value are not read or checked.
				var properties = ScriptValue.Read(reader) as ObjectValue;
				if (properties == null) { return null; }
				return new AmfDocument() { name = name, body = properties };
			}
		}
		catch { return null; }
	}

	internal StringValue2 GetName() { return this.name; }

	/// <summary>
	/// Property name to value, in stream order.
	/// </summary>
	internal Dictionary<string, ScriptValue> GetProperties() { return this.body.Properties; }

	/// <summary>
	/// Writes the same name and body objects that Parse stored, so edits made through GetProperties
	/// or GetName show up in the output.
	/// </summary>
	internal byte[] ToBytes() {
		using (var output = new MemoryStream()) {
			this.name.Write(output);
			this.body.Write(output);
			return output.ToArray();
		}
	}
}
