/*
 * Extracts H.264 sequence parameter sets either from an AVC decoder configuration record or from a
 * run of 4-byte length-prefixed NAL units, and stores the decoded fields in
 * frame.Metadata.SequenceInfo. Both entry points share one pipeline: each unit is copied out,
 * emulation-prevention bytes are stripped, the bit length is cut before the RBSP stop bit, a bit
 * reader is attached, and the NAL header is read. Only units of type 7 are then decoded, including
 * VUI and HRD data. Success sets frame.IsValid, and failures leave negative codes in
 * frame.ErrorCode. CropRegion and ScalingMatrix are plain field holders with dictionary export and
 * field-by-field equality.
 */
using System;
using System.Collections.Generic;

internal static class NalParameterParser {
	/// <summary>
	/// The record is walked bit by bit from the start: a version byte, four skipped bytes, 3
	/// reserved bits, a 5-bit SPS count, then a 16-bit length and payload for each SPS, then an
	/// 8-bit PPS count and its units.
	/// </summary>
	internal static void ParseParameterSets(AudioFrame frame, byte[] data) {
		try {
			if (data != null && data.Length != 0) {
				var bitPosition = 0;
				// The version byte must be 1. This return and the ones for -1402 to -1404 skip the
				// final IsParsed check, so IsValid is left untouched.
				if (ReadBits(8, data, ref bitPosition) != 1) { frame.ErrorCode = -1401; return; }
				bitPosition += 8; // uint8 avcProfileIndication
				bitPosition += 8; // uint8 profile_compatibility
				bitPosition += 8; // uint8 AVCLevelIndication
				bitPosition += 8; // bit(6) reserved, unsigned int(2) lengthSizeMinusOne
				bitPosition += 3; // bit(3) reserved ('111'b)
				var units = new List<TagBuffer>();
				var spsCount = ReadBits(5, data, ref bitPosition);
				if (spsCount <= 0) { frame.ErrorCode = -1402; return; }
				int index, length; TagBuffer unit; byte[] payload;
				for (index = 0; index < spsCount; index++) {
					var skipTrailingZeros = 1;
					// Worked position: 8 version bits plus 32 skipped bits plus 3 reserved bits
					// plus 5 count bits is 48, so the first length occupies bytes 6 and 7 and its
					// payload starts at byte 8. Every later read stays byte-aligned, which the
					// division by 8 below depends on.
					length = ReadBits(16, data, ref bitPosition);
					if (length <= 0) { frame.ErrorCode = -1403; return; }
					payload = new byte[length];
					// A length that runs past the end of data makes Array.Copy throw, and the
					// catch below turns that into -500.
					Array.Copy(data, bitPosition / 8, payload, 0, payload.Length);
					bitPosition += length * 8;
					unit = new TagBuffer();
					unit.Payload = payload;
					// Escape bytes are removed first, so the bit length and the reader see the
					// unescaped payload, not the copied bytes.
					RemoveEmulationPrevention(ref unit);
					unit.PayloadBitLength = GetPayloadBitLength(ref unit, skipTrailingZeros);
					unit.Reader = new BitReader2(unit.Payload, unit.PayloadBitLength);
					if (ParseNalHeader(ref unit) < 0) { frame.ErrorCode = -1404; return; }
					units.Add(unit);
				}
				var ppsCount = ReadBits(8, data, ref bitPosition);
				if (ppsCount > 0) {
					for (index = 0; index < ppsCount; index++) {
						var skipTrailingZeros = 1;
						length = ReadBits(16, data, ref bitPosition);
						// Unlike SPS failures, a bad PPS length or header only ends the PPS loop,
						// and the units already collected are still processed.
						if (length <= 0) { break; }
						payload = new byte[length];
						Array.Copy(data, bitPosition / 8, payload, 0, payload.Length);
						bitPosition += length * 8;
						unit = new TagBuffer();
						unit.Payload = payload;
						RemoveEmulationPrevention(ref unit);
						unit.PayloadBitLength = GetPayloadBitLength(ref unit, skipTrailingZeros);
						unit.Reader = new BitReader2(unit.Payload, unit.PayloadBitLength);
						if (ParseNalHeader(ref unit) < 0) { break; }
						units.Add(unit);
					}
				}
				if (units.Count > 0) {
					for (index = 0; index < units.Count; index++) {
						var current = units[index];
						// Only type 7 is decoded; PPS units are collected but ignored. Every SPS
						// writes into the same SequenceInfo object, so a later one overwrites the
						// fields of an earlier one.
						switch (current.UnitType) {
							case 7: {
								var result = ParseSequenceParameterSet(ref current, frame.Metadata.SequenceInfo);
								if (result == 0) { frame.Metadata.SequenceInfo.IsParsed = true; break; }
								// ParseError keeps the code of the last failing SPS, even when an
								// earlier SPS already set IsParsed.
								frame.Metadata.SequenceInfo.ParseError = result;
								break;
							}
						}
					}
				}
			}
		} catch { frame.ErrorCode = -500; }

		// IsParsed takes precedence, so one good SPS marks the frame valid even if ErrorCode was
		// set to -500 or a later SPS failed. ParseError is copied only when it is negative.
		if (frame.Metadata.SequenceInfo.IsParsed) { frame.IsValid = true; return; }
		if (frame.Metadata.SequenceInfo.ParseError < 0) { frame.ErrorCode = frame.Metadata.SequenceInfo.ParseError; }
	}
	/// <summary>
	/// The data is a sequence of units, each preceded by a 32-bit big-endian length. The loop bound
	/// on data.Length is only a ceiling, because the real exit is the check on the remaining byte
	/// count.
	/// </summary>
	internal static void ParseLengthPrefixedUnits(AudioFrame frame, byte[] data) {
		try {
			if (data != null && data.Length != 0) {
				var units = new List<TagBuffer>();
				var bitPosition = 0; int index, length; TagBuffer unit;
				for (index = 0; index < data.Length; index++) {
					// The loop continues only while more than 4 bytes remain after the current
					// byte. For example, with 10 bytes of data and the next unit starting at byte
					// 6, 6 + 4 >= 10 ends the loop.
					if ((bitPosition / 8 + 4) >= data.Length) { break; }
					var skipTrailingZeros = 1;
					// A length of 0x80000000 or more wraps negative in ReadBits and is rejected as
					// -1403, as a zero length is.
					length = ReadBits(32, data, ref bitPosition);
					if (length <= 0) { frame.ErrorCode = -1403; return; }
					var payload = new byte[length];
					Array.Copy(data, bitPosition / 8, payload, 0, payload.Length);
					bitPosition += length * 8;
					unit = new TagBuffer();
					unit.Payload = payload;
					RemoveEmulationPrevention(ref unit);
					unit.PayloadBitLength = GetPayloadBitLength(ref unit, skipTrailingZeros);
					unit.Reader = new BitReader2(unit.Payload, unit.PayloadBitLength);
					if (ParseNalHeader(ref unit) < 0) { break; }
					units.Add(unit);
				}
				if (units.Count > 0) {
					for (index = 0; index < units.Count; index++) {
						var current = units[index];
						switch (current.UnitType) {
							case 7: {
								var result = ParseSequenceParameterSet(ref current, frame.Metadata.SequenceInfo);
								if (result == 0) { frame.Metadata.SequenceInfo.IsParsed = true; break; }
								frame.Metadata.SequenceInfo.ParseError = result;
								break;
							}
						}
					}
				}
			}
		} catch { frame.ErrorCode = -500; }
		if (frame.Metadata.SequenceInfo.IsParsed) { frame.IsValid = true; return; }
		if (frame.Metadata.SequenceInfo.ParseError < 0) { frame.ErrorCode = frame.Metadata.SequenceInfo.ParseError; }
	}
	/// <summary>
	/// Reads SPS fields in bitstream order from a reader already past the 1-byte NAL header, and
	/// returns 0 or the negative code of the first check that fails. Fields assigned before a
	/// failure stay set on sps.
	/// </summary>
	private static int ParseSequenceParameterSet(ref TagBuffer unit, AudioComparer sps) {
		var reader = unit.Reader; var constraintFlags = 0; int index, hScale, vScale, cropLeft, cropRight, cropTop, cropBottom, frameNumBits; uint spsId;
		int pocLsbBits;
		var profile = reader.ReadBits(8);
		// The six constraint flags are packed with the first flag read in bit 0, so the bits
		// 1,1,0,0,0,0 give 3.
		constraintFlags |= reader.ReadBit() << 0;
		constraintFlags |= reader.ReadBit() << 1;
		constraintFlags |= reader.ReadBit() << 2;
		constraintFlags |= reader.ReadBit() << 3;
		constraintFlags |= reader.ReadBit() << 4;
		constraintFlags |= reader.ReadBit() << 5;
		reader.SkipBits(2); // reserved
		var level = reader.ReadBits(8);
		spsId = (uint)reader.ReadShortUnsignedGolomb();
		// The cast to uint means a negative value also fails this check. Valid ids are 0 to 31.
		if (spsId >= 0x20) { return -1405; }
		sps.SpsId = spsId;
		// TimeOffsetLength is a default that ParseHrd overwrites. FullRange stays -1 unless the
		// VUI signals a video type.
		sps.TimeOffsetLength = 24;
		sps.ProfileIdc = profile;
		sps.ConstraintFlags = constraintFlags;
		sps.LevelIdc = level;
		sps.FullRange = -1;
		sps.ScalingMatrixPresent = 0;
		sps.MatrixCoefficients = ColorSpace.AVCOL_SPC_UNSPECIFIED;	// unknown colorspace
		// Only these profile values carry chroma format, bit depth and scaling matrix fields. All
		// other profiles get 4:2:0 (ChromaFormatIdc 1) at 8 bits.
		if (sps.ProfileIdc == 100 || sps.ProfileIdc == 110 ||
			sps.ProfileIdc == 122 || sps.ProfileIdc == 244 ||
			sps.ProfileIdc == 44  || sps.ProfileIdc == 83  ||
			sps.ProfileIdc == 86  || sps.ProfileIdc == 118 ||
			sps.ProfileIdc == 128 || sps.ProfileIdc == 138 ||
			sps.ProfileIdc == 144
			) {
			sps.ChromaFormatIdc = reader.ReadShortUnsignedGolomb();
			if (sps.ChromaFormatIdc > 3) { return -1406; }
			if (sps.ChromaFormatIdc == 3) {
				sps.SeparateColourPlane = reader.ReadBit();
				if (sps.SeparateColourPlane > 0) { return -1407; }
			}
			sps.LumaBitDepth = reader.ReadUnsignedGolomb() + 8;
			sps.ChromaBitDepth = reader.ReadUnsignedGolomb() + 8;
			if (sps.ChromaBitDepth != sps.LumaBitDepth) { return -1408; }
			if (sps.LumaBitDepth < 8 || sps.LumaBitDepth > 14 || sps.ChromaBitDepth < 8 || sps.ChromaBitDepth > 14) { return -1409; }
			sps.TransformBypass = reader.ReadBit();
			// This bit is the seq_scaling_matrix_present_flag. When it is set the SPS is rejected,
			// so scaling lists are never parsed and ScalingMatrixPresent keeps its 0.
			if (reader.ReadBit() > 0) { return -1410; }
		} else {
			sps.ChromaFormatIdc = 1;
			sps.LumaBitDepth = 8;
			sps.ChromaBitDepth = 8;
		}
		frameNumBits = reader.ReadUnsignedGolomb();
		// log2_max_frame_num_minus4 must be 0 to 12, so Log2MaxFrameNum falls between 4 and 16.
		if (frameNumBits < 0 || frameNumBits > 12) { return -1411; }
		sps.Log2MaxFrameNum = frameNumBits + 4;
		sps.PocType = reader.ReadShortUnsignedGolomb();
		if (sps.PocType == 0) {
			pocLsbBits = reader.ReadUnsignedGolomb();
			if (pocLsbBits > 12) { return -1412; }
			sps.Log2MaxPocLsb = pocLsbBits + 4;
		} else if (sps.PocType == 1) {
			sps.DeltaPicOrderAlwaysZero = reader.ReadBit();
			sps.OffsetForNonRefPic = reader.ReadSignedGolomb();
			sps.OffsetForTopToBottomField = reader.ReadSignedGolomb();
			if (sps.OffsetForNonRefPic == int.MinValue || sps.OffsetForTopToBottomField == int.MinValue)
			{ return -1413; }
			sps.PocCycleLength = reader.ReadUnsignedGolomb();
			// The cycle length must be below the array length so that the loop below stays inside
			// OffsetForRefFrame.
			if (sps.PocCycleLength >= sps.OffsetForRefFrame.Length) { return -1414; }
			for (index = 0; index < sps.PocCycleLength; index++) {
				sps.OffsetForRefFrame[index] = reader.ReadSignedGolomb();
				if (sps.OffsetForRefFrame[index] == int.MinValue) { return -1415; }
			}
		} else if (sps.PocType != 2) { return -1416; }
		sps.RefFrameCount = reader.ReadShortUnsignedGolomb();
		sps.GapsInFrameNumAllowed = reader.ReadBit();
		sps.MbWidth = reader.ReadUnsignedGolomb() + 1;
		sps.MbHeight = reader.ReadUnsignedGolomb() + 1;
		sps.FrameMbsOnly = reader.ReadBit();
		// The bound is checked before the doubling below, so the doubled height still stays under
		// 2^31.
		if (sps.MbHeight >= (1U << 30) - 1) { return -1417; }
		// The coded height is in map units. When FrameMbsOnly is 0 it is doubled, so 34 map units
		// become 68 macroblocks, or 1088 luma rows.
		sps.MbHeight *= 2 - sps.FrameMbsOnly; // interlaced
		if (sps.FrameMbsOnly <= 0) {
			sps.MbAff = reader.ReadBit();
		} else {
			sps.MbAff = 0;
		}
		sps.Direct8x8Inference = reader.ReadBit();
		sps.CropFlag = reader.ReadBit();
		// Crop offsets are coded in chroma units. hScale is 2 for 4:2:0 and 4:2:2, and vScale is
		// (2 - FrameMbsOnly) shifted by 1 for 4:2:0. For example, progressive 4:2:0 with MbHeight
		// 68 and cropBottom 4 gives CropBottom 8, leaving 1080 of 1088 rows.
		if (sps.CropFlag > 0) {
			cropLeft = reader.ReadUnsignedGolomb();
			cropRight = reader.ReadUnsignedGolomb();
			cropTop = reader.ReadUnsignedGolomb();
			cropBottom = reader.ReadUnsignedGolomb();
			var width = 16 * sps.MbWidth;
			var height = 16 * sps.MbHeight;
			var vShift = sps.ChromaFormatIdc == 1 ? 1 : 0;
			var hShift = sps.ChromaFormatIdc == 1 || sps.ChromaFormatIdc == 2 ? 1 : 0;
			hScale = 1 << hShift;
			vScale = (2 - sps.FrameMbsOnly) << vShift;
			// The division tests keep each multiplication from overflowing. The last two tests
			// require the cropped width and height to stay above zero.
			if (cropLeft > ((1 << 30) - 1) / hScale ||
				cropRight > ((1 << 30) - 1) / hScale ||
				cropTop > ((1 << 30) - 1) / vScale ||
				cropBottom > ((1 << 30) - 1) / vScale ||
				(cropLeft + cropRight) * hScale >= width ||
				(cropTop + cropBottom) * vScale >= height) {
				return -1418;
			}
			sps.CropLeft = cropLeft * hScale;
			sps.CropRight = cropRight * hScale;
			sps.CropTop = cropTop * vScale;
			sps.CropBottom = cropBottom * vScale;
		} else {
			sps.CropFlag = 0;
			sps.CropBottom = 0;
			sps.CropTop = 0;
			sps.CropRight = 0;
			sps.CropLeft = 0;
		}
		sps.VuiPresent = reader.ReadBit();
		if (sps.VuiPresent > 0 && ParseVui(sps, reader) < 0) { return -1419; }
		return 0;
	}
	/// <summary>
	/// Finds the lowest set bit through the binary string: 0x80 ("10000000") gives 7, 0x01 gives 0,
	/// and 0 gives 8.
	/// </summary>
	private static int CountTrailingZeros(byte value) {
		var count = -1;
		var bits = Convert.ToString(value, 2);
		for (var index = bits.Length - 1; index >= 0; index--) {
			if (bits[index] == '1') {
				count = bits.Length - index - 1;
				break;
			}
		}
		if (count < 0) { count = 0x08; }
		return count;
	}
	/// <summary>
	/// Removes trailing zero bytes when skipTrailingZeros is positive, then drops the stop bit and
	/// everything after it in the last byte. For example, 10 bytes ending in 0x80 give 80 - (7 + 1)
	/// = 72 bits, and an all-zero payload gives 0.
	/// </summary>
	private static int GetPayloadBitLength(ref TagBuffer unit, int skipTrailingZeros) {
		var length = unit.Payload.Length;
		for (; skipTrailingZeros > 0 && (length > 0 && unit.Payload[length - 1] == 0); length--) { }
		if (length <= 0) { return 0; }
		var lastByte = unit.Payload[length - 1];
		// Above this size the multiplication by 8 would not fit in an int, so -1 is returned
		// instead.
		if (length > (1 << 28) - 1) { return -1; }
		length *= 8;
		if (lastByte > 0) { length -= CountTrailingZeros(lastByte) + 1; }
		return length;
	}
	private static int ParseVui(AudioComparer sps, BitReader2 reader) {
		int aspectIndex;
		// Indices 0 to 16 map to fixed ratios and 255 selects explicit 16-bit values. Any other
		// index returns -1, which the caller reports as -1419.
		var aspectRatios = new Coordinate[] {
			new Coordinate() { Width = 0, Height = 1 }, new Coordinate() { Width = 1, Height = 1 }, new Coordinate() { Width = 12, Height = 11 },
			new Coordinate() { Width = 10, Height = 11 }, new Coordinate() { Width = 16, Height = 11 }, new Coordinate() { Width = 40, Height = 33 },
			new Coordinate() { Width = 24, Height = 11 }, new Coordinate() { Width = 20, Height = 11 }, new Coordinate() { Width = 32, Height = 11 },
			new Coordinate() { Width = 80, Height = 33 }, new Coordinate() { Width = 18, Height = 11 }, new Coordinate() { Width = 15, Height = 11 },
			new Coordinate() { Width = 64, Height = 33 }, new Coordinate() { Width = 160, Height = 99 }, new Coordinate() { Width = 4, Height = 3 },
			new Coordinate() { Width = 3, Height = 2 }, new Coordinate() { Width = 2, Height = 1 }
		};
		if (reader.ReadBit() > 0) {
			aspectIndex = reader.ReadBits(8);
			if (aspectIndex == 255) {
				sps.SampleAspectRatio.Width = reader.ReadBits(16);
				sps.SampleAspectRatio.Height = reader.ReadBits(16);
			} else if (aspectIndex < aspectRatios.Length) {
				sps.SampleAspectRatio = aspectRatios[aspectIndex];
			} else { return -1; }
		} else {
			sps.SampleAspectRatio.Width = sps.SampleAspectRatio.Height = 0;
		}
		// When overscan information is present, its single flag is read and discarded.
		if (reader.ReadBit() > 0) { reader.ReadBit(); }
		sps.VideoSignalTypePresent = reader.ReadBit();
		if (sps.VideoSignalTypePresent > 0) {
			reader.ReadBits(3); // video_format
			sps.FullRange = reader.ReadBit();
			sps.ColourDescriptionPresent = reader.ReadBit();
			if (sps.ColourDescriptionPresent > 0) {
				sps.Primaries = (ColorPrimaries)reader.ReadBits(8);
				sps.Transfer = (TransferCharacteristics)reader.ReadBits(8);
				sps.MatrixCoefficients = (ColorSpace)reader.ReadBits(8);
				// A value that GetName cannot name is reset to the UNSPECIFIED member.
				if (string.IsNullOrEmpty(GetName(sps.Primaries))) { sps.Primaries = ColorPrimaries.AVCOL_PRI_UNSPECIFIED; }
				if (string.IsNullOrEmpty(GetName(sps.Transfer))) { sps.Transfer = TransferCharacteristics.AVCOL_TRC_UNSPECIFIED; }
				if (string.IsNullOrEmpty(GetName(sps.MatrixCoefficients))) { sps.MatrixCoefficients = ColorSpace.AVCOL_SPC_UNSPECIFIED; }
			}
		}
		if (reader.ReadBit() > 0) {
			reader.ReadUnsignedGolomb(); reader.ReadUnsignedGolomb(); // chroma_sample_loc_type_top_field, chroma_sample_loc_type_bottom_field
		}
		sps.TimingInfoPresent = reader.ReadBit();
		if (sps.TimingInfoPresent > 0) {
			// A zero tick or scale clears TimingInfoPresent and leaves the old NumUnitsInTick and
			// TimeScale in place. fixed_frame_rate is still read so that the bit position stays
			// correct.
			var unitsInTick = reader.ReadLongBits(32); var timeScale = reader.ReadLongBits(32);
			if (unitsInTick <= 0 || timeScale <= 0) {
				sps.TimingInfoPresent = 0;
			} else {
				sps.NumUnitsInTick = unitsInTick;
				sps.TimeScale = timeScale;
			}
			sps.FixedFrameRate = reader.ReadBit();
		}
		sps.NalHrdPresent = reader.ReadBit();
		// The NAL and VCL parameter blocks write the same sps fields, so when both are present the
		// VCL values win.
		if (sps.NalHrdPresent > 0 && ParseHrd(sps, reader) < 0) { return -1; }
		sps.VclHrdPresent = reader.ReadBit();
		if (sps.VclHrdPresent > 0 && ParseHrd(sps, reader) < 0) { return -1; }
		if (sps.NalHrdPresent > 0 || sps.VclHrdPresent > 0) {
			reader.ReadBit(); // low_delay_hrd
		}
		sps.PicStructPresent = reader.ReadBit();
		// A VUI that ends right after the pic_struct flag is accepted, and the
		// bitstream-restriction block is skipped.
		if (reader.GetBitsLeft() <= 0) { return 0; }
		sps.BitstreamRestriction = reader.ReadBit();
		if (sps.BitstreamRestriction > 0) {
			// The reads are, in order: the motion-vector boundary flag, the bytes-per-picture and
			// bits-per-macroblock denominators, the two log2 motion-vector lengths,
			// max_num_reorder_frames (kept), and max_dec_frame_buffering.
			reader.ReadBit();
			reader.ReadUnsignedGolomb();
			reader.ReadUnsignedGolomb();
			reader.ReadUnsignedGolomb();
			reader.ReadUnsignedGolomb();
			sps.NumReorderFrames = reader.ReadUnsignedGolomb();
			reader.ReadUnsignedGolomb();
			if (reader.GetBitsLeft() < 0) {
				sps.NumReorderFrames = sps.BitstreamRestriction = 0;
			}
			// The value is clamped to 16 but still treated as a failure, which makes the SPS fail
			// with -1419.
			if (sps.NumReorderFrames > 16) {
				sps.NumReorderFrames = 16;
				return -1;
			}
		}
		return 0;
	}
	/// <summary>
	/// Reads HRD parameters: a CPB count of 1 to 32, two 4-bit scales, and per CPB two Golomb
	/// values and a flag, all discarded. It then reads four 5-bit lengths, where the first three
	/// are stored plus 1 and the time offset length is stored as read.
	/// </summary>
	private static int ParseHrd(AudioComparer sps, BitReader2 reader) {
		var cpbCount = reader.ReadShortUnsignedGolomb() + 1;
		if (cpbCount > 32) { return -1; }
		reader.ReadBits(4);
		reader.ReadBits(4);
		for (var index = 0; index < cpbCount; index++) {
			reader.ReadLongUnsignedGolomb();
			reader.ReadLongUnsignedGolomb();
			reader.ReadBit();
		}
		sps.InitialCpbRemovalDelayLength = reader.ReadBits(5) + 1;
		sps.CpbRemovalDelayLength = reader.ReadBits(5) + 1;
		sps.DpbOutputDelayLength = reader.ReadBits(5) + 1;
		sps.TimeOffsetLength = reader.ReadBits(5);
		sps.CpbCount = cpbCount;
		return 0;
	}
	/// <summary>
	/// The table is rebuilt on every call. Both RESERVED entries share one resource id.
	/// </summary>
	private static string GetName(ColorPrimaries value) {
		var names = new Dictionary<ColorPrimaries, string>() {
			{ ColorPrimaries.AVCOL_PRI_RESERVED0		, ResourceStrings.GetString(-1150869066) },
			{ ColorPrimaries.AVCOL_PRI_BT709			, ResourceStrings.GetString(-1150869177) },
			{ ColorPrimaries.AVCOL_PRI_UNSPECIFIED		, ResourceStrings.GetString(-1150869173) },
			{ ColorPrimaries.AVCOL_PRI_RESERVED			, ResourceStrings.GetString(-1150869066) },
			{ ColorPrimaries.AVCOL_PRI_BT470M			, ResourceStrings.GetString(-1150869155) },
			{ ColorPrimaries.AVCOL_PRI_BT470BG			, ResourceStrings.GetString(-1150869152) },
			{ ColorPrimaries.AVCOL_PRI_SMPTE170M		, ResourceStrings.GetString(-1150869134) },
			{ ColorPrimaries.AVCOL_PRI_SMPTE240M		, ResourceStrings.GetString(-1150869246) },
			{ ColorPrimaries.AVCOL_PRI_FILM				, ResourceStrings.GetString(-1150869230) },
			{ ColorPrimaries.AVCOL_PRI_BT2020			, ResourceStrings.GetString(-1150869209) },
			{ ColorPrimaries.AVCOL_PRI_SMPTE428			, ResourceStrings.GetString(-1150869206) },
			{ ColorPrimaries.AVCOL_PRI_SMPTE431			, ResourceStrings.GetString(-1150869189) },
			{ ColorPrimaries.AVCOL_PRI_SMPTE432			, ResourceStrings.GetString(-1150867764) },
			{ ColorPrimaries.AVCOL_PRI_JEDEC_P22		, ResourceStrings.GetString(-1150867747) }
		};
		// Values at or past the count, and in-range values missing from the dictionary, have no
		// entry.
		if (value >= ColorPrimaries.AVCOL_PRI_NB) { return null; }
		// In-range values that have no entry give null here through TryGetValue.
		return names.TryGetValue(value, out var name) ? name : null;
	}
	private static string GetName(TransferCharacteristics value) {
		var names = new Dictionary<TransferCharacteristics, string>() {
			{ TransferCharacteristics.AVCOL_TRC_RESERVED0		, ResourceStrings.GetString(-1150869066) },
			{ TransferCharacteristics.AVCOL_TRC_BT709			, ResourceStrings.GetString(-1150869177) },
			{ TransferCharacteristics.AVCOL_TRC_UNSPECIFIED		, ResourceStrings.GetString(-1150869173) },
			{ TransferCharacteristics.AVCOL_TRC_RESERVED		, ResourceStrings.GetString(-1150869066) },
			{ TransferCharacteristics.AVCOL_TRC_GAMMA22			, ResourceStrings.GetString(-1150869155) },
			{ TransferCharacteristics.AVCOL_TRC_GAMMA28			, ResourceStrings.GetString(-1150869152) },
			{ TransferCharacteristics.AVCOL_TRC_SMPTE170M		, ResourceStrings.GetString(-1150869134) },
			{ TransferCharacteristics.AVCOL_TRC_SMPTE240M		, ResourceStrings.GetString(-1150869246) },
			{ TransferCharacteristics.AVCOL_TRC_LINEAR			, ResourceStrings.GetString(-1150867731) },
			{ TransferCharacteristics.AVCOL_TRC_LOG				, ResourceStrings.GetString(-1150867728) },
			{ TransferCharacteristics.AVCOL_TRC_LOG_SQRT		, ResourceStrings.GetString(-1150867837) },
			{ TransferCharacteristics.AVCOL_TRC_IEC61966_2_4	, ResourceStrings.GetString(-1150867818) },
			{ TransferCharacteristics.AVCOL_TRC_BT1361_ECG		, ResourceStrings.GetString(-1150867805) },
			{ TransferCharacteristics.AVCOL_TRC_IEC61966_2_1	, ResourceStrings.GetString(-1150867787) },
			{ TransferCharacteristics.AVCOL_TRC_BT2020_10		, ResourceStrings.GetString(-1150867902) },
			{ TransferCharacteristics.AVCOL_TRC_BT2020_12		, ResourceStrings.GetString(-1150867886) },
			{ TransferCharacteristics.AVCOL_TRC_SMPTE2084		, ResourceStrings.GetString(-1150867870) },
			{ TransferCharacteristics.AVCOL_TRC_SMPTE428		, ResourceStrings.GetString(-1150869206) },
			{ TransferCharacteristics.AVCOL_TRC_ARIB_STD_B67	, ResourceStrings.GetString(-1150867854) }
		};
		if (value >= TransferCharacteristics.AVCOL_TRC_NB) { return null; }
		return names[value];
	}
	private static string GetName(ColorSpace value) {
		var names = new Dictionary<ColorSpace, string>() {
			{ ColorSpace.AVCOL_SPC_RGB				, ResourceStrings.GetString(-1150867953) },
			{ ColorSpace.AVCOL_SPC_BT709			, ResourceStrings.GetString(-1150869177) },
			{ ColorSpace.AVCOL_SPC_UNSPECIFIED		, ResourceStrings.GetString(-1150869173) },
			{ ColorSpace.AVCOL_SPC_RESERVED		, ResourceStrings.GetString(-1150869066) },
			{ ColorSpace.AVCOL_SPC_FCC				, ResourceStrings.GetString(-1150867947) },
			{ ColorSpace.AVCOL_SPC_BT470BG			, ResourceStrings.GetString(-1150869152) },
			{ ColorSpace.AVCOL_SPC_SMPTE170M		, ResourceStrings.GetString(-1150869134) },
			{ ColorSpace.AVCOL_SPC_SMPTE240M		, ResourceStrings.GetString(-1150869246) },
			{ ColorSpace.AVCOL_SPC_YCGCO			, ResourceStrings.GetString(-1150867941) },
			{ ColorSpace.AVCOL_SPC_BT2020_NCL		, ResourceStrings.GetString(-1150867921) },
			{ ColorSpace.AVCOL_SPC_BT2020_CL		, ResourceStrings.GetString(-1150867920) },
			{ ColorSpace.AVCOL_SPC_SMPTE2085		, ResourceStrings.GetString(-1150867518) },
			{ ColorSpace.AVCOL_SPC_CHROMA_DERIVED_NCL, ResourceStrings.GetString(-1150867502) },
			{ ColorSpace.AVCOL_SPC_CHROMA_DERIVED_CL, ResourceStrings.GetString(-1150867478) },
			{ ColorSpace.AVCOL_SPC_ICTCP			, ResourceStrings.GetString(-1150867581) }
		};
		if (value >= ColorSpace.AVCOL_SPC_NB) { return null; }
		return names[value];
	}
	/// <summary>
	/// One-byte header: forbidden bit, then a 2-bit reference indicator in RefIdc, then a 5-bit unit
	/// type in UnitType.
	/// </summary>
	private static int ParseNalHeader(ref TagBuffer unit) {
		// The reader is shared with the unit, so once these 8 header bits are consumed,
		// ParseSequenceParameterSet starts at the first payload bit.
		var reader = unit.Reader;
		// forbidden_zero_bit
		if (reader.ReadBit() != 0) { return -1; }
		unit.RefIdc = reader.ReadBits(2);
		unit.UnitType = reader.ReadBits(5);
		return 0;
	}
	/// <summary>
	/// Removes the 0x03 from every 00 00 03 sequence by shifting the rest of the buffer left in
	/// place, which also changes the original array. For example, 65 00 00 03 00 01 becomes 65 00
	/// 00 00 01.
	/// </summary>
	private static void RemoveEmulationPrevention(ref TagBuffer unit) {
		var buffer = unit.Payload; var length = unit.Payload.Length;
		for (var index = 0; index < length - 2; index++) {
			// After a removal the index moves past the two zeros, so the next test starts at the
			// byte that followed the 0x03.
			if ((buffer[index] + buffer[index + 1] + (buffer[index + 2] ^ 0x03)) == 0) {
				for (var shiftIndex = index + 2; shiftIndex < length - 1; shiftIndex++) { buffer[shiftIndex] = buffer[shiftIndex + 1]; }
				length--;
				index++;
			}
		}
		// A trimmed copy is made only when something was removed. Otherwise Payload keeps its
		// original array.
		if (length < unit.Payload.Length) {
			var trimmed = new byte[length];
			Array.Copy(buffer, 0, trimmed, 0, trimmed.Length);
			unit.Payload = trimmed;
		}
	}
	/// <summary>
	/// Reads count bits with the most significant bit first and advances bitPosition. The long is
	/// cast to int, so a 32-bit value at or above 2^31 comes out negative. Reading past data throws
	/// IndexOutOfRangeException.
	/// </summary>
	private static int ReadBits(int count, byte[] data, ref int bitPosition) {
		long value = 0;
		for (var index = 0; index < count; index++) {
			value <<= 1;
			if (((data[bitPosition / 8]) & (0x80 >> (bitPosition % 8))) > 0) { value++; }
			bitPosition++;
		}
		return (int)value;
	}
}

/// <summary>
/// The four values are stored as given. AreEqual compares them field by field.
/// </summary>
internal sealed class CropRegion {
	internal int CropLeft;
	internal int CropRight;
	internal int CropTop;
	internal int CropBottom;
	public CropRegion() { }
	/// <summary>
	/// Each key comes from the resource string table, and each value is the field's integer.
	/// </summary>
	internal Dictionary<string, object> ToDictionary() {
		return new Dictionary<string, object>() {
			[ResourceStrings.GetString(-1150873353)] = CropLeft,
			[ResourceStrings.GetString(-1150873467)] = CropRight,
			[ResourceStrings.GetString(-1150873454)] = CropTop,
			[ResourceStrings.GetString(-1150873439)] = CropBottom
		};
	}
	public override string ToString() {
		return string.Format(ResourceStrings.GetString(-1150873411), CropLeft, CropRight, CropTop, CropBottom);
	}
	internal static bool AreEqual(CropRegion first, CropRegion second) {
		var equal = true;
		// Two null regions compare as unequal, as does a null region against a non-null one.
		if (first == null && second == null) {
			equal = false;
		} else if (first != null && second != null) {
			equal = first.CropLeft == second.CropLeft && first.CropRight == second.CropRight && first.CropTop == second.CropTop && first.CropBottom == second.CropBottom;
		} else {
			equal = false;
		}
		return equal;
	}
}

internal sealed class ScalingMatrix {
	internal int NumNegativePics;
	internal int NumDeltaPocs;
	internal int RpsIdxNumDeltaPocs;
	/// <summary>
	/// The arrays start at 32 entries each, and AreEqual compares them element by element.
	/// </summary>
	internal int[] DeltaPocs = new int[32];
	internal byte[] UsedByCurrPic = new byte[32];
	public ScalingMatrix() { }
	internal Dictionary<string, object> ToDictionary() {
		// The array values are the live references to this object's arrays, not copies.
		return new Dictionary<string, object>() {
			[ResourceStrings.GetString(-1150874415)] = NumNegativePics,
			[ResourceStrings.GetString(-1150874391)] = NumDeltaPocs,
			[ResourceStrings.GetString(-1150874492)] = RpsIdxNumDeltaPocs,
			[ResourceStrings.GetString(-1150874457)] = DeltaPocs,
			[ResourceStrings.GetString(-1150874441)] = UsedByCurrPic
		};
	}
	internal static bool AreEqual(ScalingMatrix first, ScalingMatrix second) {
		var equal = true;
		// As with CropRegion, two nulls compare as unequal here, but ArraysEqual treats two null
		// arrays as equal.
		if (first == null && second == null) {
			equal = false;
		} else if (first != null && second != null) {
			equal = first.NumNegativePics == second.NumNegativePics && first.NumDeltaPocs == second.NumDeltaPocs && first.RpsIdxNumDeltaPocs == second.RpsIdxNumDeltaPocs && ArraysEqual(first.DeltaPocs, second.DeltaPocs) && ArraysEqual(first.UsedByCurrPic, second.UsedByCurrPic);
		} else {
			equal = false;
		}
		return equal;
	}
	internal static bool ArraysEqual(int[] first, int[] second) {
		var equal = true;
		// The same reference, including both being null, counts as equal. If exactly one is null
		// or the lengths differ, the result is unequal.
		if (first != second) {
			if (first != null && second != null) {
				if (first.Length == second.Length) {
					for (var index = 0; index < first.Length; index++) {
						if (first[index] != second[index]) {
							equal = false;
							break;
						}
					}
				} else { equal = false; }
			} else { equal = false; }
		}
		return equal;
	}
	internal static bool ArraysEqual(byte[] first, byte[] second) {
		var equal = true;
		// This follows the same rules as the int[] overload: the same reference or both null
		// counts as equal.
		if (first != second) {
			if (first != null && second != null) {
				if (first.Length == second.Length) {
					for (var index = 0; index < first.Length; index++) {
						if (first[index] != second[index]) {
							equal = false;
							break;
						}
					}
				} else { equal = false; }
			} else { equal = false; }
		}
		return equal;
	}
	internal static Dictionary<string, object>[] ToDictionaries(ScalingMatrix[] matrices) {
		// A null or empty input gives null rather than an empty array. Null entries stay null in
		// the result.
		if (matrices == null || matrices.Length == 0) { return null; }
		var result = new Dictionary<string, object>[matrices.Length];
		for (var index = 0; index < matrices.Length; index++) {
			if (matrices[index] != null) {
				result[index] = matrices[index].ToDictionary();
			}
		}
		return result;
	}
}
