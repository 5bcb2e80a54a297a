using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

/// <summary>
/// FLV tag types. The upper-case names are the ones Downloader uses for the same values.
/// </summary>
internal enum ItemKind {
	Audio = 8,
	Video = 9,
	Script = 18,
	AUDIO_FRAME = Audio,
	VIDEO_FRAME = Video,
	MetaData = Script,
}

/// <summary>
/// What the first bytes of a tag body say about it.
/// </summary>
[Flags]
internal enum ItemFlags {
	/// <summary>AAC, AVC or codec-12 packet type 0.</summary>
	SequenceHeader = 1,
	/// <summary>Video frame type 1.</summary>
	KeyFrame = 2,
	/// <summary>AAC raw data (packet type 1).</summary>
	AUDIO_FRAME_AUDIO_DATA = 4,
	/// <summary>Sound formats 4 to 6.</summary>
	AUDIO_FRAME_NELLYMOSER = 8,
	/// <summary>AVC or codec-12 packet type 1.</summary>
	VIDEO_FRAME_AVC_NALU = 16,
	/// <summary>Video codec 2.</summary>
	VIDEO_FRAME_H263 = 32,
	/// <summary>Disposable inter frame (frame type 3).</summary>
	IsSkip = 64,
	/// <summary>End of sequence (packet type 2).</summary>
	IsNext = 128,
	AUDIO_FRAME_AUDIO_HEADER = SequenceHeader,
	VIDEO_FRAME_AVC_HEADER = SequenceHeader,
	VIDEO_FRAME_KEYFRAME = KeyFrame,
	IsAudioBuffer = AUDIO_FRAME_AUDIO_DATA,
	IsVideoBuffer = VIDEO_FRAME_AVC_NALU,
}

/// <summary>
/// Why FlvWriter held back the last media frame before audio and video were in sync.
/// </summary>
[Flags]
internal enum SyncFlags {
	VideoAudioSync_AudioBeforeVideoKeyFrame = 1,
	VideoAudioSync_WaitVideoHeader = 2,
	VideoAudioSync_WaitAudioHeader = 4,
	VideoAudioSync_WaitAudioFrame = 8,
	VideoAudioSync_WaitVideoKeyFrame = 16,
}

/// <summary>
/// One run of rising timestamps: video and audio start and end (-1 while unset) and the number of
/// records seen.
/// </summary>
internal sealed class TimedSample {
	long videoStart = -1;
	long videoEnd = -1;
	long audioStart = -1;
	long audioEnd = -1;
	int sampleCount = 0;
	internal long GetVideoStart() { return this.videoStart; }
	internal void SetVideoStart(long value) { this.videoStart = value; }
	internal long GetVideoEnd() { return this.videoEnd; }
	internal void SetVideoEnd(long value) { this.videoEnd = value; }
	internal long GetAudioStart() { return this.audioStart; }
	internal void SetAudioStart(long value) { this.audioStart = value; }
	internal long GetAudioEnd() { return this.audioEnd; }
	internal void SetAudioEnd(long value) { this.audioEnd = value; }
	internal int GetSampleCount() { return this.sampleCount; }
	internal void SetSampleCount(int value) { this.sampleCount = value; }
}

/// <summary>
/// Reads an FLV stream record by record. Every byte read is also written to the raw copy when one
/// is given.
/// </summary>
internal sealed class PacketReader {
	BigEndianReader reader;
	Stream rawCopy;
	byte[] header = null;
	long position = 0;
	int sequence = 0;

	internal PacketReader(Stream input, Stream rawCopy) {
		this.reader = new BigEndianReader(input);
		this.rawCopy = rawCopy;
	}

	byte[] read(int count) {
		var bytes = this.reader.ReadBytes(count);
		this.position += bytes.Length;
		if (this.rawCopy != null && bytes.Length > 0) {
			this.rawCopy.Write(bytes, 0, bytes.Length);
		}
		return bytes;
	}

	/// <summary>
	/// The 9-byte file header. It is read on the first call; later calls return the same bytes.
	/// </summary>
	internal byte[] ReadHeader() {
		if (this.header == null) {
			this.header = this.read(9);
		}
		return this.header;
	}

	/// <summary>
	/// Reads one PreviousTagSize, tag header and body. state is false after a whole record, true at
	/// the end of the input (the record then holds only the last PreviousTagSize, or nothing), and
	/// null for a record cut short, whose bytes are dropped.
	/// </summary>
	internal RecordHeader ReadRecord(out bool? state) {
		this.ReadHeader();
		var record = new RecordHeader();
		record.Sequence = this.sequence++;
		record.Position = this.position;
		var previousSizeBytes = this.read(4);
		if (previousSizeBytes.Length == 0) {
			state = true;
			return record;
		}
		if (previousSizeBytes.Length < 4) {
			state = null;
			return new RecordHeader();
		}
		record.PreviousTagSize = (previousSizeBytes[0] << 24) | (previousSizeBytes[1] << 16) | (previousSizeBytes[2] << 8) | previousSizeBytes[3];
		var tagHeader = this.read(11);
		if (tagHeader.Length == 0) {
			record.Payload = previousSizeBytes;
			state = true;
			return record;
		}
		if (tagHeader.Length < 11) {
			state = null;
			return new RecordHeader();
		}
		record.Kind = (ItemKind)(tagHeader[0] & 0x1F);
		record.DataSize = (tagHeader[1] << 16) | (tagHeader[2] << 8) | tagHeader[3];
		record.Timestamp = (uint)((tagHeader[7] << 24) | (tagHeader[4] << 16) | (tagHeader[5] << 8) | tagHeader[6]);
		record.StreamId = (tagHeader[8] << 16) | (tagHeader[9] << 8) | tagHeader[10];
		var body = this.read(record.DataSize);
		if (body.Length < record.DataSize) {
			state = null;
			return new RecordHeader();
		}
		record.Payload = new byte[15 + body.Length];
		Array.Copy(previousSizeBytes, 0, record.Payload, 0, 4);
		Array.Copy(tagHeader, 0, record.Payload, 4, 11);
		Array.Copy(body, 0, record.Payload, 15, body.Length);
		record.Flags = GetFlags(record.Kind, body);
		state = false;
		return record;
	}

	static ItemFlags GetFlags(ItemKind kind, byte[] body) {
		ItemFlags flags = 0;
		if (body.Length == 0) { return flags; }
		int packetType = body.Length > 1 ? body[1] : -1;
		if (kind == ItemKind.Audio) {
			int format = body[0] >> 4;
			if (format == 10) {
				if (packetType == 0) { flags |= ItemFlags.SequenceHeader; }
				if (packetType == 1) { flags |= ItemFlags.AUDIO_FRAME_AUDIO_DATA; }
			}
			if (format >= 4 && format <= 6) { flags |= ItemFlags.AUDIO_FRAME_NELLYMOSER; }
		}
		else if (kind == ItemKind.Video) {
			int frameType = body[0] >> 4;
			int codec = body[0] & 0x0F;
			if (frameType == 1) { flags |= ItemFlags.KeyFrame; }
			if (frameType == 3) { flags |= ItemFlags.IsSkip; }
			if (codec == 2) { flags |= ItemFlags.VIDEO_FRAME_H263; }
			if (codec == 7 || codec == 12) {
				if (packetType == 0) { flags |= ItemFlags.SequenceHeader; }
				if (packetType == 1) { flags |= ItemFlags.VIDEO_FRAME_AVC_NALU; }
				if (packetType == 2) { flags |= ItemFlags.IsNext; }
			}
		}
		return flags;
	}
}

/// <summary>
/// Orders records by timestamp, then by the order they were read.
/// </summary>
internal sealed class DescriptorComparer : IComparer<RecordHeader> {
	public int Compare(RecordHeader x, RecordHeader y) {
		int result = x.Timestamp.CompareTo(y.Timestamp);
		if (result == 0) { result = x.Sequence.CompareTo(y.Sequence); }
		return result;
	}
}

internal sealed class ValidationException : Exception {
	internal ValidationException(string message) : base(message) { }
}

internal static class NetworkOrderExtensions {
	/// <summary>
	/// Turns host-order bytes into big-endian ones and back: reversed in place on little-endian
	/// hosts.
	/// </summary>
	internal static byte[] ToNetworkOrder(this byte[] bytes) {
		if (BitConverter.IsLittleEndian) { Array.Reverse(bytes); }
		return bytes;
	}
}

/// <summary>
/// Converts with the invariant culture; null or a failed conversion gives the default.
/// </summary>
internal static class NumberConverter {
	internal static uint Convert(object value, uint defaultValue) {
		if (value == null) { return defaultValue; }
		try { return System.Convert.ToUInt32(value, CultureInfo.InvariantCulture); }
		catch { return defaultValue; }
	}
	internal static int Convert(object value, int defaultValue) {
		if (value == null) { return defaultValue; }
		try { return System.Convert.ToInt32(value, CultureInfo.InvariantCulture); }
		catch { return defaultValue; }
	}
	internal static double Convert(object value, double defaultValue) {
		if (value == null) { return defaultValue; }
		try { return System.Convert.ToDouble(value, CultureInfo.InvariantCulture); }
		catch { return defaultValue; }
	}
	internal static string Convert(object value, string defaultValue) {
		if (value == null) { return defaultValue; }
		try { return System.Convert.ToString(value, CultureInfo.InvariantCulture); }
		catch { return defaultValue; }
	}
}
