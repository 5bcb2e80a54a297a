/*
 * Decodes a parameter-set header from a byte buffer and stores its fields in the track's
 * ProfileBundle. The buffer holds either a configuration record of length-prefixed units or units
 * separated by 00 00 01 start codes. DecodeFrame calls ParsePacket, which walks the record or
 * hands the buffer to ParseUnits; SplitUnits cuts and unescapes the units, and each unit of type
 * 33 goes to ParseSequenceHeader. That method reads every field through one BitReader2 in stream
 * order, calling the profile, scaling-list, reference-set and usability helpers where their fields
 * fall. Failures travel as negative return codes or a negative ConfigState.ErrorCode, which
 * DecodeFrame turns into track.ErrorCode and track.IsValid.
 */
using System;
using System.Collections.Generic;

static class FrameHeaderParser
{
    /// <summary>
    /// Passes track.LengthPrefixed and track.LengthSize by ref, so the packing mode and the prefix
    /// size found in the data are written back to the track. A negative status is kept as
    /// ErrorCode, but validity is decided afterwards from the header state alone.
    /// </summary>
    internal static void DecodeFrame(MediaTrackInfo track, byte[] data)
    {
        try
        {
            var status = ParsePacket(data, data.Length, track.Media, ref track.LengthPrefixed, ref track.LengthSize, 0, 1);
            if (status < 0)
            {
                track.ErrorCode = status;
            }
        }
        catch
        {
            // Any exception thrown anywhere in the parse is turned into ErrorCode -500 here
            // instead of escaping to the caller.
            track.ErrorCode = -500;
        }

        // IsValid depends only on the header having passed every check, not on the status stored
        // above. When the header did not finish, its own negative ErrorCode replaces any status or
        // -500 already stored.
        if (track.Media.SequenceParameterSet.IsEnabled)
        {
            track.IsValid = true;
        }
        else
        {
            if (track.Media.SequenceParameterSet.ErrorCode < 0)
            {
                track.ErrorCode = track.Media.SequenceParameterSet.ErrorCode;
            }
        }
    }

    /// <summary>
    /// Picks the input layout from the first three bytes. Data longer than three bytes that does
    /// not begin with 00 00 00 or 00 00 01 is read as a configuration record; anything else is
    /// split by start codes. packed always becomes 1 or 0. lengthSize is changed only on the record
    /// path, where it ends as the record's unit prefix size.
    /// </summary>
    static int ParsePacket(byte[] data, int length, ProfileBundle bundle, ref int packed, ref int lengthSize, int kind, int keepRaw)
    {
        var status = 0;
        using (var reader = new BitReader(data, 0, length))
        {
            if (length > 3 && (data[0] > 0 || data[1] > 0 || data[2] > 1))
            {
                packed = 1;
                // The 21 bytes before the size byte are passed over unread. Only the low two bits
                // of the next byte count: they hold the prefix size minus one, so a byte of 0xFF
                // gives (0xFF & 3) + 1 = 4.
                reader.Skip(21);
                var unitLengthSize = (reader.ReadByte() & 3) + 1;
                var arrayCount = reader.ReadByte();
                // Inside the record each unit carries a two-byte big-endian length, so ParseUnits
                // must split with a two-byte prefix here. The record's own prefix size is stored
                // only after the loop, and that is the value the caller ends up with.
                lengthSize = 2;
                for (var arrayIndex = 0; arrayIndex < arrayCount; arrayIndex++)
                {
                    // Each array starts with one byte that is read and not kept, followed by a
                    // two-byte count of the units in that array.
                    reader.ReadByte();
                    var unitCount = reader.ReadUInt16();
                    for (var j = 0; j < unitCount; j++)
                    {
                        // Two is added so the copied unit keeps its own two-byte length in front.
                        // SplitUnits then reads those two bytes as the length prefix of a packed
                        // buffer that holds one unit. A stored length of 30 gives a 32-byte copy.
                        var unitLength = reader.PeekUInt16() + 2;
                        if (reader.GetRemaining() < unitLength)
                        {
                            return -1501;
                        }
                        var unit = reader.CopyBytes(unitLength);
                        if (unit == null || unit.Length != unitLength)
                        {
                            return -1502;
                        }
                        // Any negative status abandons the whole record with -1503 instead of
                        // passing the inner code on.
                        status = ParseUnits(unit, unitLength, bundle, ref packed, ref lengthSize, kind, keepRaw);
                        if (status < 0)
                        {
                            return -1503;
                        }
                        reader.Skip(unitLength);
                    }
                }
                lengthSize = unitLengthSize;
            }
            else
            {
                packed = 0;
                // With packed set to 0, SplitUnits ignores lengthSize and finds units by their
                // start codes.
                status = ParseUnits(data, length, bundle, ref packed, ref lengthSize, kind, keepRaw);
                if (status < 0)
                {
                    return status;
                }
            }
        }

        return status;
    }

    /// <summary>
    /// Builds a fresh SessionState on every call, so units found in one call are never seen by the
    /// next. Only units whose header type is 33 reach ParseSequenceHeader. Types 32 and 34 to 40,
    /// and every other type, are passed over. The method returns 0 on every path; a header failure
    /// shows up only in bundle.SequenceParameterSet.ErrorCode.
    /// </summary>
    static int ParseUnits(byte[] data, int length, ProfileBundle bundle, ref int packed, ref int lengthSize, int kind, int keepRaw)
    {
        var session = new SessionState();
        // Passing 12 as the kind makes SplitUnits read the two-byte unit header. Without it,
        // unit.UnitType stays unset and the type switch never matches.
        if (SplitUnits(session, data, length, packed, lengthSize, 12, 1, 0) >= 0)
        {
            // When several units of type 33 are present, each is parsed into the same ConfigState,
            // so later units overwrite fields written by earlier ones.
            for (var i = 0; i < session.UnitCount; i++)
            {
                var unit = session.Units[i];
                switch (unit.UnitType)
                {
                    case 32:
                    case 34:
                    case 35:
                    case 36:
                    case 37:
                    case 38:
                    case 39:
                    case 40:
                        continue;
                    case 33:
                        break;
                    default:
                        continue;
                }
                // unit.Reader has already been advanced past the two header bytes by
                // ParseUnitHeader, so the header parse starts at the first field after them.
                ParseSequenceHeader(unit.Reader, unit.Payload, bundle.SequenceParameterSet);
            }
        }

        return 0;
    }

    /// <summary>
    /// Cuts the data into units and appends each usable one to session.Units, with session.UnitCount
    /// counting them. When packed is positive, each unit is found through a length prefix of
    /// lengthSize bytes. Otherwise units are found by scanning for 00 00 01.
    /// </summary>
    static int SplitUnits(SessionState session, byte[] data, int length, int packed, int lengthSize, int kind, int keepRaw, int reserved)
    {
        var status = 0;
        using (var reader = new BitReader(data, 0, length))
        {
            // unitEnd marks where the current length-prefixed unit stops. In packed mode it starts
            // at 0, so the first pass reads a length prefix at position 0. In start-code mode it
            // is the data length, which the loop never reaches while four bytes remain, so every
            // pass scans for a start code.
            int unitEnd;
            if (packed <= 0)
            {
                unitEnd = length;
            }
            else
            {
                unitEnd = 0;
            }

            // Consumed.Length and UnitCount restart at 0 for this call; the Units list itself is
            // not cleared here.
            session.Consumed.Length = 0;
            session.UnitCount = 0;
            // Fewer than four remaining bytes ends the split, so a trailing fragment of up to
            // three bytes never becomes a unit.
            while (reader.GetRemaining() >= 4)
            {
                var unit = new TagBuffer();
                var unitLength = 0;
                // By default, trailing zero bytes are dropped before the payload bit length is
                // measured; this is turned off below when one particular byte pattern follows the
                // unit.
                var trimZeros = 1;
                if (reader.GetPosition() == unitEnd)
                {
                    var position = 0;
                    var remaining = reader.GetRemaining();
                    // The prefix is read from a copy of everything that remains, so position 0 in
                    // that copy is the reader's current position.
                    var rest = reader.CopyBytes(remaining);
                    if (rest == null || rest.Length != remaining)
                    {
                        return -1;
                    }
                    // A negative result stops the whole split with that code. This happens when
                    // there are too few bytes for the prefix, or the length is zero or runs past
                    // the end.
                    unitLength = ReadLengthPrefix(lengthSize, rest, remaining, ref position);
                    if (unitLength < 0)
                    {
                        return unitLength;
                    }
                    reader.Skip(lengthSize);
                    // Example: at position 10 with a 4-byte prefix holding 100, the payload starts
                    // at 14 and unitEnd becomes 114.
                    unitEnd = reader.GetPosition() + unitLength;
                }
                else
                {
                    var pending = reader.CopyRemaining();
                    if (pending == null || pending.Length == 0)
                    {
                        return -1;
                    }
                    // FindStartCode returns the index just past 00 00 01, or -1 when no start code
                    // is found. Skipping by -1 depends on how BitReader.Skip treats a negative
                    // count.
                    var start = FindStartCode(pending, 0);
                    reader.Skip(start);
                    // When nothing is left after the start-code search, the split ends. It
                    // succeeds if at least one unit was already accepted and returns -1 otherwise.
                    if (reader.GetRemaining() <= 0)
                    {
                        if (session.UnitCount > 0)
                        {
                            return 0;
                        }
                        return -1;
                    }
                    // In start-code mode unitEnd equals the data length, so this is simply the
                    // remaining byte count. In packed mode it keeps the unit from running past the
                    // end given by its length prefix.
                    unitLength = Math.Min(reader.GetRemaining(), unitEnd - reader.GetPosition());
                    // A start code found at or past the end of the current prefixed unit belongs
                    // to the next unit. The reader is moved by unitEnd minus its position so that
                    // it stands on unitEnd, and the next pass reads that unit's length prefix.
                    if (reader.GetPosition() >= unitEnd)
                    {
                        reader.Skip(unitEnd - reader.GetPosition());
                        continue;
                    }
                }

                // The unit is added before it is parsed. If it is later rejected, it is removed
                // again and UnitCount is decremented, so the list and the count stay in step.
                session.Units.Add(unit);
                var payload = reader.CopyBytes(unitLength);
                if (payload == null || payload.Length != unitLength)
                {
                    return -1;
                }
                // ExtractUnit may stop before unitLength at a following 00 00 01 or 00 00 02 and
                // returns how many source bytes it used. Only that many bytes are skipped, so the
                // next pass starts at that start code.
                var consumed = ExtractUnit(payload, unitLength, session.Consumed, unit, keepRaw);
                if (consumed < 0)
                {
                    return consumed;
                }
                session.UnitCount++;
                reader.Skip(consumed);
                // When at least four bytes remain and the next three read as 480, the trailing
                // zero bytes of this unit are kept in its payload bit length.
                if (reader.GetRemaining() >= 4 && reader.PeekUInt24() == 480)
                {
                    trimZeros = 0;
                }
                // The bit length leaves out the final stop bit and the zero bits after it, so the
                // reader never takes that padding as field data.
                unit.PayloadBitLength = GetPayloadBitLength(unit, trimZeros);
                unit.Reader = new BitReader2(unit.Payload, unit.PayloadBitLength);
                // A unit with no payload bits makes the whole split fail with -1. ParseUnits then
                // parses none of the units, not even those already accepted.
                if (unit.Reader.GetBitsLeft() <= 0)
                {
                    return -1;
                }
                // The header is read only when kind is 12. Otherwise status keeps its last value,
                // and the rejection test below depends only on the payload lengths.
                if (kind == 12)
                {
                    status = ParseUnitHeader(unit);
                }
                // A unit whose forbidden bit is set, whose layer id is not zero, or whose temporal
                // field is 0 is dropped here, but the bytes it used stay consumed.
                if (status < 0 || unit.PayloadByteLength <= 0 || unit.PayloadBitLength <= 0)
                {
                    session.Units.Remove(unit);
                    session.UnitCount--;
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// Reads a big-endian length of size bytes starting at position and moves position past it; for
    /// size 2 and the bytes 00 05 the result is 5. It returns -1 when fewer than size + 1 bytes
    /// remain, when the value is 0, or when the value is larger than the bytes left after the
    /// prefix. A four-byte value with its top bit set becomes negative and is also rejected.
    /// </summary>
    static int ReadLengthPrefix(int size, byte[] data, int length, ref int position)
    {
        if (position >= length - size)
        {
            return -1;
        }
        var value = 0;
        for (var i = 0; i < size; i++)
        {
            value = (value << 8 | (data[position++]));
        }
        if (value <= 0 || value > length - position)
        {
            return -1;
        }
        return value;
    }

    /// <summary>
    /// Turns one unit's raw bytes into its payload. It finds where the unit ends, removes each 03
    /// that follows two zero bytes, and returns how many source bytes belong to the unit. When no
    /// escape or zero run is found and keepRaw is positive, the input array itself is assigned as
    /// the payload.
    /// </summary>
    static int ExtractUnit(byte[] data, int length, Segment segment, TagBuffer unit, int keepRaw)
    {
        unit.EscapeCount = 0;
        // The first loop looks for a 00 00 xx with xx of 3 or less. When the bit test hits, scan
        // moves to the next zero byte and is checked as the start of such a pattern. If it is not
        // one, scan moves on two bytes net: back seven, then forward nine.
        var scan = 0;
        while (scan + 1 < length)
        {
            if (((~(ulong)data[scan] & data[scan] - 0x0100010001000101ul & 0x8000800080008080ul)) > 0UL)
            {
                if (scan > 0 && data[scan] == 0)
                {
                    scan--;
                }
                while (scan < data.Length && data[scan] > 0)
                {
                    scan++;
                }
                // A 00 00 01 or 00 00 02 at scan marks the start of the next unit, so the unit is
                // cut to end there. A 00 00 03 or 00 00 00 leaves length alone and hands scan to
                // the copy loop below.
                if (scan + 2 < length && data[scan + 1] == 0 && data[scan + 2] <= 3)
                {
                    if (data[scan + 2] == 3 || data[scan + 2] == 0)
                    {
                        break;
                    }
                    length = scan;
                    break;
                }
                scan -= 7;
            }
            scan += 9;
        }
        // scan at or past length - 1 means the search found no escape or zero run inside the unit.
        if (scan >= length - 1 && keepRaw > 0)
        {
            unit.Payload = (unit.Source = data);
            unit.PayloadByteLength = (unit.SourceLength = length);
            return length;
        }
        // scan can pass length because the search moves several bytes at a time; capping it keeps
        // the Array.Copy below inside the input.
        if (scan > length)
        {
            scan = length;
        }
        var unescaped = new byte[length];
        Array.Copy(data, 0, unescaped, 0, scan);
        var source = scan;
        var target = scan;
        var stopped = false;
        // Removes escapes from scan onward: the source bytes 00 00 03 01 become 00 00 01 in the
        // output, and target falls one further behind source for each removed 03.
        while (source + 2 < length)
        {
            // When the byte two ahead is above 3, neither this byte nor the next can begin a 00 00
            // xx with xx of 3 or less, so both are copied at once.
            if (data[source + 2] > 3)
            {
                unescaped[target++] = (data[source++]);
                unescaped[target++] = (data[source++]);
            }
            else if (data[source] == 0 && data[source + 1] == 0 && data[source + 2] != 0)
            {
                if (data[source + 2] == 3)
                {
                    unescaped[target++] = 0;
                    unescaped[target++] = 0;
                    source += 3;
                    if (unit.EscapePositions != null)
                    {
                        unit.EscapeCount++;
                        // Records the output position of the second zero of each removed escape.
                        // This happens only when unit.EscapePositions is non-null.
                        unit.EscapePositions.Add(target - 1);
                    }
                    continue;
                }
                // A 00 00 01 or 00 00 02 ends the unit here, and source then counts only the bytes
                // before it. A 00 00 00 does not pass the test above and is copied through.
                stopped = true;
                break;
            }
            unescaped[target++] = (data[source++]);
        }
        // Without an early stop, the last two bytes, which the loop condition never reaches, are
        // copied as they are.
        if (!stopped)
        {
            while (source < length)
            {
                unescaped[target++] = (data[source++]);
            }
        }
        // The payload is copied to an array of exactly target bytes, so Payload.Length equals
        // PayloadByteLength and leaves out the removed escapes.
        var trimmed = new byte[target];
        Array.Copy(unescaped, 0, trimmed, 0, trimmed.Length);
        unit.Payload = trimmed;
        unit.PayloadByteLength = target;
        unit.Source = data;
        // SourceLength counts input bytes including removed escapes, while PayloadByteLength
        // counts output bytes.
        unit.SourceLength = source;
        // Adds the consumed source bytes to the running total in session.Consumed.Length.
        segment.Length += source;
        return source;
    }

    /// <summary>
    /// Counts the zero bits below the lowest set bit by reading the base-2 text of value from its
    /// last character. For 0x80 the text is 10000000 and the result is 7, and for 0x01 the result
    /// is 0. For 0 no '1' is found, and the result is 8.
    /// </summary>
    static int CountTrailingZeros(byte value)
    {
        var count = -1;
        var text = Convert.ToString(value, 2);
        for (var i = text.Length - 1; i >= 0; i--)
        {
            if (text[i] == '1')
            {
                count = text.Length - i - 1;
                break;
            }
        }
        if (count < 0)
        {
            count = 8;
        }
        return count;
    }

    /// <summary>
    /// Returns the number of payload bits before the final stop bit, first dropping trailing zero
    /// bytes when trimZeros is positive. A three-byte payload ending in 0x80 gives 24 - (7 + 1) =
    /// 16 bits. An all-zero payload gives 0 when trimming. A length above 268435455 bytes returns
    /// -1, because multiplying it by 8 would pass the int range.
    /// </summary>
    static int GetPayloadBitLength(TagBuffer unit, int trimZeros)
    {
        var length = unit.Payload.Length;
        while (trimZeros > 0 && length > 0 && unit.Payload[length - 1] == 0)
        {
            length--;
        }
        if (length <= 0)
        {
            return 0;
        }
        var last = unit.Payload[length - 1];
        if (length > 268435455)
        {
            return -1;
        }
        length *= 8;
        // When trimZeros is 0 and the last byte is 0, nothing is subtracted and every bit of the
        // payload counts.
        if (last > 0)
        {
            length -= CountTrailingZeros(last) + 1;
        }
        return length;
    }

    /// <summary>
    /// Reads the two-byte unit header. The forbidden bit must be 0, the 6-bit type goes to
    /// UnitType, layer id must be 0, and the temporal id plus one must be at least 1.
    /// </summary>
    static int ParseUnitHeader(TagBuffer unit)
    {
        var reader = unit.Reader;
        if (reader.ReadBit() != 0)
        {
            return -1;
        }
        unit.UnitType = reader.ReadBits(6);
        var layerId = reader.ReadBits(6);
        // The 3-bit field holds the temporal id plus one, so a field of 1 gives TemporalId 0.
        unit.TemporalId = reader.ReadBits(3) - 1;
        if (unit.TemporalId < 0)
        {
            return -1;
        }
        // Only layer 0 is accepted; a unit from any other layer returns -1, and SplitUnits drops
        // it.
        if (layerId != 0)
        {
            return -1;
        }
        return 0;
    }

    /// <summary>
    /// Decodes a sequence header into config. Each failed range check stores a distinct negative
    /// code in config.ErrorCode and stops. IsEnabled is set only when every check passes.
    /// </summary>
    static void ParseSequenceHeader(BitReader2 reader, byte[] data, ConfigState config)
    {
        // Fields are read strictly in stream order, and moving or removing any read shifts the
        // bits every later field receives.
        config.VpsId = reader.ReadBits(4);
        // MaxSubLayers is the 3-bit field plus one, so it lies in 1 to 8. It bounds the
        // temporal-layer loop and the profile-level parse.
        config.MaxSubLayers = reader.ReadBits(3) + 1;
        config.TemporalIdNesting = (byte)reader.ReadBit();
        if (ParseProfileTierLevel(config.ProfileTierLevel, reader, config.MaxSubLayers) < 0)
        {
            config.ErrorCode = -1504;
            return;
        }
        // This value is read only to move the reader past it; it is not stored.
        reader.ReadLongUnsignedGolomb();
        config.ChromaFormatIdc = (int)reader.ReadLongUnsignedGolomb();
        // The separate-planes flag is present only when the chroma format is 3. Setting it makes
        // the code treat the picture as monochrome by forcing ChromaFormatIdc to 0.
        if (config.ChromaFormatIdc == 3)
        {
            config.SeparateColourPlane = (byte)reader.ReadBit();
        }
        if (config.SeparateColourPlane > 0)
        {
            config.ChromaFormatIdc = 0;
        }
        config.PicWidth = (int)reader.ReadLongUnsignedGolomb();
        config.PicHeight = (int)reader.ReadLongUnsignedGolomb();
        config.ConformanceWindowPresent = (byte)reader.ReadBit();
        if (config.ConformanceWindowPresent > 0)
        {
            // These are the chroma subsampling factors indexed by ChromaFormatIdc, which is in 0 to
            // 3. Crop offsets are coded in chroma units, so for ChromaFormatIdc 1 each offset is
            // doubled in both directions.
            var verticalFactors = new byte[] { 1, 2, 1, 1 };
            var horizontalFactors = new byte[] { 1, 2, 2, 1 };
            // ChromaFormatIdc comes straight from the stream, and a value above 3 would fall
            // outside these four-entry tables.
            var vertical = verticalFactors[config.ChromaFormatIdc];
            var horizontal = horizontalFactors[config.ChromaFormatIdc];
            config.ConformanceWindow.CropLeft = (int)reader.ReadLongUnsignedGolomb() * horizontal;
            config.ConformanceWindow.CropRight = (int)reader.ReadLongUnsignedGolomb() * horizontal;
            config.ConformanceWindow.CropTop = (int)reader.ReadLongUnsignedGolomb() * vertical;
            config.ConformanceWindow.CropBottom = (int)reader.ReadLongUnsignedGolomb() * vertical;
            config.OutputWindow = config.ConformanceWindow;
        }
        // Both depths are coded as the depth minus 8, so a coded 2 gives 10 bits. Chroma depth
        // must equal luma depth unless ChromaFormatIdc is 0, which includes the case where
        // separate planes forced it to 0.
        config.LumaBitDepth = (int)reader.ReadLongUnsignedGolomb() + 8;
        var chromaDepth = (int)reader.ReadLongUnsignedGolomb() + 8;
        if (config.ChromaFormatIdc > 0 && chromaDepth != config.LumaBitDepth)
        {
            config.ErrorCode = -1505;
            return;
        }
        config.ChromaBitDepth = chromaDepth;
        // Coded as the value minus 4 and capped at 16, so Log2MaxPocLsb lies in 4 to 16. It is
        // later used as the bit width of each long-term entry.
        config.Log2MaxPocLsb = (int)reader.ReadLongUnsignedGolomb() + 4;
        if (config.Log2MaxPocLsb > 16)
        {
            config.ErrorCode = -1506;
            return;
        }
        // With the per-layer flag clear, only the highest sub-layer is coded and the loop starts
        // there. For MaxSubLayers 3, only layer 2 is read, and its values are then copied to
        // layers 0 and 1.
        var perLayer = (byte)reader.ReadBit();
        var firstLayer = ((perLayer <= 0) ? (config.MaxSubLayers - 1) : 0);
        var layer = firstLayer;
        while (layer < config.MaxSubLayers)
        {
            // MaxDecPicBuffering is coded minus 1 and MaxLatencyIncrease plus 1, so coded zeros
            // give buffering 1 and latency increase -1.
            config.TemporalLayers[layer].MaxDecPicBuffering = (int)reader.ReadLongUnsignedGolomb() + 1;
            config.TemporalLayers[layer].NumReorderPics = (int)reader.ReadLongUnsignedGolomb();
            config.TemporalLayers[layer].MaxLatencyIncrease = (int)reader.ReadLongUnsignedGolomb() - 1;
            if (config.TemporalLayers[layer].MaxDecPicBuffering > 16)
            {
                config.ErrorCode = -1507;
                return;
            }
            // A reorder count too large for the buffer raises the buffer instead of failing,
            // unless the count is above 15. Example: buffering 3 with 4 reorder pictures becomes
            // buffering 5.
            if (config.TemporalLayers[layer].NumReorderPics > config.TemporalLayers[layer].MaxDecPicBuffering - 1)
            {
                if (config.TemporalLayers[layer].NumReorderPics > 15)
                {
                    config.ErrorCode = -1508;
                    return;
                }
                config.TemporalLayers[layer].MaxDecPicBuffering = config.TemporalLayers[layer].NumReorderPics + 1;
            }
            layer++;
        }
        if (perLayer == 0)
        {
            for (var i = 0; i < firstLayer; i++)
            {
                config.TemporalLayers[i].MaxDecPicBuffering = config.TemporalLayers[firstLayer].MaxDecPicBuffering;
                config.TemporalLayers[i].NumReorderPics = config.TemporalLayers[firstLayer].NumReorderPics;
                config.TemporalLayers[i].MaxLatencyIncrease = config.TemporalLayers[firstLayer].MaxLatencyIncrease;
            }
        }

        // Block sizes are coded as log2 values minus an offset. The largest size is Log2MinCbSize +
        // Log2DiffMaxMinCbSize, and it must fall in 4 to 6, meaning 16 to 64 samples.
        config.Log2MinCbSize = (int)reader.ReadLongUnsignedGolomb() + 3;
        config.Log2DiffMaxMinCbSize = (int)reader.ReadLongUnsignedGolomb();
        config.Log2MinTbSize = (int)reader.ReadLongUnsignedGolomb() + 2;
        var sizeDelta = (int)reader.ReadLongUnsignedGolomb();
        config.Log2MaxTbSize = sizeDelta + config.Log2MinTbSize;
        // The checks run only after all four sizes are read, so on failure those sizes are already
        // stored in config.
        if (config.Log2MinCbSize < 3 || config.Log2MinCbSize > 30)
        {
            config.ErrorCode = -1509;
            return;
        }
        if (config.Log2DiffMaxMinCbSize > 30)
        {
            config.ErrorCode = -1510;
            return;
        }
        // The smallest transform block must be smaller than the smallest coding block:
        // Log2MinTbSize 2 with Log2MinCbSize 3 passes, and 3 with 3 fails.
        if (config.Log2MinTbSize >= config.Log2MinCbSize || config.Log2MinTbSize < 2)
        {
            config.ErrorCode = -1511;
            return;
        }
        if (sizeDelta < 0 || sizeDelta > 30)
        {
            config.ErrorCode = -1512;
            return;
        }
        config.MaxTransformHierarchyDepthInter = (int)reader.ReadLongUnsignedGolomb();
        config.MaxTransformHierarchyDepthIntra = (int)reader.ReadLongUnsignedGolomb();
        config.ScalingListEnabled = (byte)reader.ReadBit();
        // After the enable flag, a second bit says whether lists are coded here. When that bit is
        // 0, nothing more is read and ScalingList is not written.
        if (config.ScalingListEnabled > 0 && reader.ReadBit() > 0 && ParseScalingLists(config.ScalingList, config, reader) < 0)
        {
            config.ErrorCode = -1513;
            return;
        }
        config.AmpEnabled = (byte)reader.ReadBit();
        config.SaoEnabled = (byte)reader.ReadBit();
        config.PcmEnabled = reader.ReadBit();
        if (config.PcmEnabled > 0)
        {
            // PCM depths are 4-bit fields plus one, so they lie in 1 to 16, and neither may exceed
            // LumaBitDepth. A field of 9 gives depth 10, which passes only with luma of 10 bits or
            // more.
            config.Pcm.LumaBitDepth = (byte)(reader.ReadBits(4) + 1);
            config.Pcm.ChromaBitDepth = (byte)(reader.ReadBits(4) + 1);
            config.Pcm.Log2MinCbSize = (int)reader.ReadLongUnsignedGolomb() + 3;
            config.Pcm.Log2MaxCbSize = config.Pcm.Log2MinCbSize + (int)reader.ReadLongUnsignedGolomb();
            if (Math.Max(config.Pcm.LumaBitDepth, config.Pcm.ChromaBitDepth) > config.LumaBitDepth)
            {
                config.ErrorCode = -1514;
                return;
            }
            config.Pcm.LoopFilterDisabled = (byte)reader.ReadBit();
        }
        // Up to 64 sets are allowed. They are read in order because a set may be predicted from
        // the one before it.
        config.NumShortTermRefPicSets = (int)reader.ReadLongUnsignedGolomb();
        if (config.NumShortTermRefPicSets > 64)
        {
            config.ErrorCode = -1515;
            return;
        }
        for (var j = 0; j < config.NumShortTermRefPicSets; j++)
        {
            // inSliceHeader 0 makes ParseReferenceSet predict, when asked to, from the set stored
            // just before this one.
            if (ParseReferenceSet(config.ShortTermRefPicSets[j], config, 0, reader) < 0)
            {
                config.ErrorCode = -1516;
                return;
            }
        }
        config.LongTermRefPicsPresent = (byte)reader.ReadBit();
        if (config.LongTermRefPicsPresent > 0)
        {
            config.NumLongTermRefPicsSps = (byte)reader.ReadLongUnsignedGolomb();
            if (config.NumLongTermRefPicsSps > 32)
            {
                config.ErrorCode = -1517;
                return;
            }
            var k = 0;
            while (k < config.NumLongTermRefPicsSps)
            {
                // Each long-term entry takes Log2MaxPocLsb bits, which is why that value is
                // range-checked before this loop.
                config.LtRefPicPocLsbSps[k] = (ushort)reader.ReadBits(config.Log2MaxPocLsb);
                config.UsedByCurrPicLtSps[k] = (byte)reader.ReadBit();
                k++;
            }
        }
        config.TemporalMvpEnabled = (byte)reader.ReadBit();
        config.StrongIntraSmoothingEnabled = (byte)reader.ReadBit();
        // The ratio is reset to 0:1 before the optional usability info, so a header without that
        // info reports 0:1.
        config.Vui.SampleAspectRatio = new Coordinate
        {
            Width = 0,
            Height = 1
        };
        if (reader.ReadBit() > 0)
        {
            // reader is passed by ref because the usability parse may rewind to a saved reader.
            // The reader it ends with is the one used for the extension flags below.
            ParseVideoUsability(config, 1, ref reader);
            if (config.ErrorCode < 0)
            {
                return;
            }
        }
        if (reader.ReadBit() > 0)
        {
            // The range-extension flag is followed by seven more extension flags that are skipped
            // unread; only the range-extension fields are parsed.
            config.RangeExtension = reader.ReadBit();
            reader.SkipBits(7);
            if (config.RangeExtension > 0)
            {
                config.TransformSkipRotationEnabled = reader.ReadBit();
                config.TransformSkipContextEnabled = reader.ReadBit();
                config.ImplicitRdpcmEnabled = reader.ReadBit();
                config.ExplicitRdpcmEnabled = reader.ReadBit();
                config.ExtendedPrecisionProcessing = reader.ReadBit();
                config.IntraSmoothingDisabled = reader.ReadBit();
                config.HighPrecisionOffsetsEnabled = reader.ReadBit();
                config.PersistentRiceAdaptationEnabled = reader.ReadBit();
                config.CabacBypassAlignmentEnabled = reader.ReadBit();
            }
        }
        // Conformance cropping and the usability-info default window are added together to give
        // the final crop in OutputWindow.
        config.OutputWindow.CropLeft += config.Vui.DefaultDisplayWindow.CropLeft;
        config.OutputWindow.CropRight += config.Vui.DefaultDisplayWindow.CropRight;
        config.OutputWindow.CropTop += config.Vui.DefaultDisplayWindow.CropTop;
        config.OutputWindow.CropBottom += config.Vui.DefaultDisplayWindow.CropBottom;
        config.Log2CtbSize = config.Log2MinCbSize + config.Log2DiffMaxMinCbSize;
        config.Log2MinPuSize = config.Log2MinCbSize - 1;
        if (config.Log2CtbSize > 6)
        {
            config.ErrorCode = -1518;
            return;
        }
        if (config.Log2CtbSize < 4)
        {
            config.ErrorCode = -1519;
            return;
        }
        // This is a ceiling division by the largest block size. For example, a width of 1920 with
        // Log2CtbSize 6 gives (1920 + 63) >> 6 = 31 blocks.
        config.PicWidthInCtbs = config.PicWidth + (1 << config.Log2CtbSize) - 1 >> config.Log2CtbSize;
        config.PicHeightInCtbs = config.PicHeight + (1 << config.Log2CtbSize) - 1 >> config.Log2CtbSize;
        config.PicSizeInCtbs = config.PicWidthInCtbs * config.PicHeightInCtbs;
        // These counts shift down without rounding up. The width and height must be multiples of
        // the smallest coding block, and that is checked below after these values are already
        // stored.
        config.PicWidthInMinCbs = config.PicWidth >> config.Log2MinCbSize;
        config.PicHeightInMinCbs = config.PicHeight >> config.Log2MinCbSize;
        config.PicWidthInMinTbs = config.PicWidth >> config.Log2MinTbSize;
        config.PicHeightInMinTbs = config.PicHeight >> config.Log2MinTbSize;
        config.PicWidthInMinPus = config.PicWidth >> config.Log2MinPuSize;
        config.PicHeightInMinPus = config.PicHeight >> config.Log2MinPuSize;
        // The result is the number of minimum transform blocks along one side of a coding block,
        // minus one. For example, with Log2CtbSize 6 and Log2MinTbSize 2 it gives 15.
        config.TbMask = (1 << config.Log2CtbSize - config.Log2MinTbSize) - 1;
        // For 10-bit luma this gives 6 * 2 = 12; for 8-bit luma it is 0.
        config.QpBdOffset = 6 * (config.LumaBitDepth - 8);
        // Example: width 1920 with Log2MinCbSize 3 gives 1920 & 7 = 0 and passes, while 1922 gives
        // 2 and fails.
        if (LowBits(config.PicWidth, config.Log2MinCbSize) > 0 || LowBits(config.PicHeight, config.Log2MinCbSize) > 0)
        {
            config.ErrorCode = -1520;
            return;
        }
        // A transform depth may not exceed the number of size steps between the largest coding
        // block and the smallest transform block. With Log2CtbSize 6 and Log2MinTbSize 2, depths
        // up to 4 pass.
        if (config.MaxTransformHierarchyDepthInter > config.Log2CtbSize - config.Log2MinTbSize)
        {
            config.ErrorCode = -1521;
            return;
        }
        if (config.MaxTransformHierarchyDepthIntra > config.Log2CtbSize - config.Log2MinTbSize)
        {
            config.ErrorCode = -1522;
            return;
        }
        // Example: Log2CtbSize 4 limits Log2MaxTbSize to 4, and Log2CtbSize 6 limits it to 5.
        if (config.Log2MaxTbSize > Math.Min(config.Log2CtbSize, 5))
        {
            config.ErrorCode = -1523;
            return;
        }
        // A negative count means the reads ran past the end of the unit's payload, so the fields
        // read may not come from the stream.
        if (reader.GetBitsLeft() < 0)
        {
            config.ErrorCode = -1524;
            return;
        }
        config.IsEnabled = true;
    }

    /// <summary>
    /// Returns the low bits of value. With bits 3 this is value mod 8, so 1921 gives 1.
    /// </summary>
    static int LowBits(int value, int bits)
    {
        return value & (1 << bits) - 1;
    }

    /// <summary>
    /// Decodes the usability info into config.Vui. Some streams carry a short default display
    /// window, and this code reparses from the saved point once, with the window treated as absent,
    /// when timing or bitstream fields would overrun the data.
    /// </summary>
    static void ParseVideoUsability(ConfigState config, int hasLayers, ref BitReader2 reader)
    {
        var parameters = config.Vui;
        var retried = 0;
        // When the aspect flag is set, an 8-bit index is read. Indices 0 to 16 select from the
        // table below, and 255 is followed by an explicit 16-bit width and height. Any other index
        // leaves SampleAspectRatio unchanged.
        if (reader.ReadBit() > 0)
        {
            var aspectRatios = new Coordinate[]
            {
                new Coordinate
                {
                    Width = 0,
                    Height = 1
                },
                new Coordinate
                {
                    Width = 1,
                    Height = 1
                },
                new Coordinate
                {
                    Width = 12,
                    Height = 11
                },
                new Coordinate
                {
                    Width = 10,
                    Height = 11
                },
                new Coordinate
                {
                    Width = 16,
                    Height = 11
                },
                new Coordinate
                {
                    Width = 40,
                    Height = 33
                },
                new Coordinate
                {
                    Width = 24,
                    Height = 11
                },
                new Coordinate
                {
                    Width = 20,
                    Height = 11
                },
                new Coordinate
                {
                    Width = 32,
                    Height = 11
                },
                new Coordinate
                {
                    Width = 80,
                    Height = 33
                },
                new Coordinate
                {
                    Width = 18,
                    Height = 11
                },
                new Coordinate
                {
                    Width = 15,
                    Height = 11
                },
                new Coordinate
                {
                    Width = 64,
                    Height = 33
                },
                new Coordinate
                {
                    Width = 160,
                    Height = 99
                },
                new Coordinate
                {
                    Width = 4,
                    Height = 3
                },
                new Coordinate
                {
                    Width = 3,
                    Height = 2
                },
                new Coordinate
                {
                    Width = 2,
                    Height = 1
                }
            };
            var aspectIndex = (byte)reader.ReadBits(8);
            if (aspectIndex < aspectRatios.Length)
            {
                parameters.SampleAspectRatio = aspectRatios[aspectIndex];
            }
            else
            {
                if (aspectIndex == 255)
                {
                    parameters.SampleAspectRatio.Width = reader.ReadBits(16);
                    parameters.SampleAspectRatio.Height = reader.ReadBits(16);
                }
            }
        }
        parameters.OverscanInfoPresent = reader.ReadBit();
        if (parameters.OverscanInfoPresent > 0)
        {
            parameters.OverscanAppropriate = reader.ReadBit();
        }
        parameters.VideoSignalTypePresent = reader.ReadBit();
        if (parameters.VideoSignalTypePresent > 0)
        {
            parameters.VideoFormat = reader.ReadBits(3);
            parameters.FullRange = reader.ReadBit();
            parameters.ColourDescriptionPresent = reader.ReadBit();
            // When full range is signalled and PixelFormat is still 0, it is set to 12.
            if (parameters.FullRange > 0 && config.PixelFormat == 0)
            {
                config.PixelFormat = 12;
            }
            if (parameters.ColourDescriptionPresent > 0)
            {
                parameters.Primaries = (byte)reader.ReadBits(8);
                parameters.Transfer = (byte)reader.ReadBits(8);
                parameters.MatrixCoefficients = (byte)reader.ReadBits(8);
                // Colour codes that have no name, which includes any value of the table size or
                // above, are replaced with 2 (unspecified).
                if (string.IsNullOrEmpty(GetPrimariesName((ColorPrimaries)parameters.Primaries)))
                {
                    parameters.Primaries = (byte)ColorPrimaries.AVCOL_PRI_UNSPECIFIED;
                }
                if (string.IsNullOrEmpty(GetTransferName((TransferCharacteristics)parameters.Transfer)))
                {
                    parameters.Transfer = (byte)TransferCharacteristics.AVCOL_TRC_UNSPECIFIED;
                }
                if (string.IsNullOrEmpty(GetColorSpaceName((ColorSpace)parameters.MatrixCoefficients)))
                {
                    parameters.MatrixCoefficients = (byte)ColorSpace.AVCOL_SPC_UNSPECIFIED;
                }
                // With RGB matrix coefficients, three particular PixelFormat values are swapped
                // for other values, and any other format is left as it is.
                if ((ColorSpace)parameters.MatrixCoefficients == ColorSpace.AVCOL_SPC_RGB)
                {
                    switch (config.PixelFormat)
                    {
                        case 5:
                            config.PixelFormat = 73;
                            break;
                        case 70:
                            config.PixelFormat = 77;
                            break;
                        case 133:
                            config.PixelFormat = 137;
                            break;
                    }
                }
            }
        }
        parameters.ChromaLocInfoPresent = reader.ReadBit();
        if (parameters.ChromaLocInfoPresent > 0)
        {
            parameters.ChromaSampleLocTypeTopField = (int)reader.ReadLongUnsignedGolomb();
            parameters.ChromaSampleLocTypeBottomField = (int)reader.ReadLongUnsignedGolomb();
        }
        parameters.NeutralChromaIndication = reader.ReadBit();
        parameters.FieldSeq = reader.ReadBit();
        parameters.FrameFieldInfoPresent = reader.ReadBit();
        // The save point is taken before the default display window flag. A rewind reads the bit
        // at this point as the timing flag, so the stream is treated as having no window flag at
        // all.
        var savedReader = reader.Clone();
        var saved = parameters.Clone();
        // When at least 68 bits remain and the next 21 bits read as 1048576, the window flag is
        // taken as 0 without being read, and that bit becomes the timing flag.
        if (reader.GetBitsLeft() >= 68 && reader.PeekBits(21) == 1048576)
        {
            parameters.DefaultDisplayWindowPresent = 0;
        }
        else
        {
            parameters.DefaultDisplayWindowPresent = reader.ReadBit();
        }
        if (parameters.DefaultDisplayWindowPresent > 0)
        {
            // Window offsets are scaled by the same per-format factors as the conformance window,
            // so for ChromaFormatIdc 1 a coded 2 becomes 4.
            var horizontalFactors = new byte[] { 1, 2, 2, 1 };
            var verticalFactors = new byte[] { 1, 2, 1, 1 };
            var vertical = verticalFactors[config.ChromaFormatIdc];
            var horizontal = horizontalFactors[config.ChromaFormatIdc];
            parameters.DefaultDisplayWindow.CropLeft = (int)reader.ReadLongUnsignedGolomb() * horizontal;
            parameters.DefaultDisplayWindow.CropRight = (int)reader.ReadLongUnsignedGolomb() * horizontal;
            parameters.DefaultDisplayWindow.CropTop = (int)reader.ReadLongUnsignedGolomb() * vertical;
            parameters.DefaultDisplayWindow.CropBottom = (int)reader.ReadLongUnsignedGolomb() * vertical;
        }
        // The loop runs at most twice. The first rewind sets retried to 1, and after that neither
        // the bit checks nor the end test can rewind again.
        while (true)
        {
            parameters.TimingInfoPresent = reader.ReadBit();
            if (parameters.TimingInfoPresent > 0)
            {
                // Timing info needs at least 66 bits: two 32-bit values and two flag bits. If
                // fewer remain on the first pass, the parse rewinds instead of reading past the
                // end.
                if (reader.GetBitsLeft() < 66 && retried <= 0)
                {
                    // Because reader is a ref parameter, this assignment also changes the reader
                    // the caller continues with. config.Vui is replaced for the same reason.
                    reader = savedReader;
                    config.Vui = parameters = saved.Clone();
                    retried = 1;
                    continue;
                }
                parameters.NumUnitsInTick = reader.ReadLongBits(32);
                parameters.TimeScale = reader.ReadLongBits(32);
                parameters.PocProportionalToTiming = reader.ReadBit();
                if (parameters.PocProportionalToTiming > 0)
                {
                    parameters.NumTicksPocDiffOneMinus1 = (int)reader.ReadLongUnsignedGolomb();
                }
                parameters.HrdParametersPresent = reader.ReadBit();
                if (parameters.HrdParametersPresent > 0)
                {
                    // A negative result (-1525) is stored in config.ErrorCode, which
                    // ParseSequenceHeader checks as soon as this method returns.
                    var status = ParseHrdParameters(1, config.MaxSubLayers, reader);
                    if (status < 0)
                    {
                        config.ErrorCode = status;
                        return;
                    }
                }
            }
            parameters.BitstreamRestriction = reader.ReadBit();
            if (parameters.BitstreamRestriction > 0)
            {
                if (reader.GetBitsLeft() < 8 && retried <= 0)
                {
                    reader = savedReader;
                    config.Vui = parameters = saved.Clone();
                    retried = 1;
                    continue;
                }
                parameters.TilesFixedStructure = reader.ReadBit();
                parameters.MotionVectorsOverPicBoundaries = reader.ReadBit();
                parameters.RestrictedRefPicLists = reader.ReadBit();
                parameters.MinSpatialSegmentationIdc = (int)reader.ReadLongUnsignedGolomb();
                parameters.MaxBytesPerPicDenom = (int)reader.ReadLongUnsignedGolomb();
                parameters.MaxBitsPerMinCuDenom = (int)reader.ReadLongUnsignedGolomb();
                parameters.Log2MaxMvLengthHorizontal = (int)reader.ReadLongUnsignedGolomb();
                parameters.Log2MaxMvLengthVertical = (int)reader.ReadLongUnsignedGolomb();
            }
            // The pass is accepted if any bit is left or a rewind has already happened. On the
            // first pass, ending with no bits left triggers one rewind to the save point.
            if (reader.GetBitsLeft() >= 1 || retried > 0)
            {
                break;
            }
            reader = savedReader;
            config.Vui = parameters = saved.Clone();
            retried = 1;
        }
    }

    /// <summary>
    /// Reads past the HRD parameters without storing them. It returns 0, or -1525 when a CPB count
    /// falls outside 1 to 32. A positive commonInfo reads the shared flags first. nalPresent and
    /// vclPresent then decide whether each sub-layer carries zero, one or two runs of per-CPB
    /// entries. ParseVideoUsability passes 1.
    /// </summary>
    static int ParseHrdParameters(int commonInfo, int layerCount, BitReader2 reader)
    {
        var nalPresent = 0;
        var vclPresent = 0;
        var subPicPresent = 0;
        if (commonInfo > 0)
        {
            nalPresent = reader.ReadBit();
            vclPresent = reader.ReadBit();
            // The sub-picture flag and the fixed-width fields after it are present only when at
            // least one of the two flags is set.
            if (nalPresent > 0 || vclPresent > 0)
            {
                subPicPresent = reader.ReadBit();
                if (subPicPresent > 0)
                {
                    reader.SkipBits(8);
                    reader.SkipBits(5);
                    reader.SkipBits(1);
                    reader.SkipBits(5);
                }
                reader.SkipBits(4);
                reader.SkipBits(4);
                if (subPicPresent > 0)
                {
                    reader.SkipBits(4);
                }
                reader.SkipBits(5);
                reader.SkipBits(5);
                reader.SkipBits(5);
            }
        }
        var i = 0;
        while (i < layerCount)
        {
            var lowDelay = 0;
            var cpbCount = 1;
            // If the first rate flag is 0, a second flag is read in its place. A set flag skips
            // one Golomb value and leaves lowDelay at 0; a clear flag reads the low-delay flag
            // instead.
            var fixedRate = reader.ReadBit();
            if (fixedRate <= 0)
            {
                fixedRate = reader.ReadBit();
            }
            if (fixedRate > 0)
            {
                reader.ReadLongUnsignedGolomb();
            }
            else
            {
                lowDelay = reader.ReadBit();
            }
            if (lowDelay <= 0)
            {
                // The count is coded minus one. A low-delay sub-layer does not read it and keeps a
                // single CPB.
                cpbCount = (int)reader.ReadLongUnsignedGolomb() + 1;
                if (cpbCount < 1 || cpbCount > 32)
                {
                    return -1525;
                }
            }
            if (nalPresent > 0)
            {
                SkipSubLayers(cpbCount, subPicPresent, reader);
            }
            if (vclPresent > 0)
            {
                SkipSubLayers(cpbCount, subPicPresent, reader);
            }
            i++;
        }
        return 0;
    }

    /// <summary>
    /// Skips count CPB entries. Each entry is two Golomb values, or four when sub-picture
    /// parameters are present, followed by one flag bit. A count of 0 reads nothing.
    /// </summary>
    static void SkipSubLayers(int count, int subPicPresent, BitReader2 reader)
    {
        int i = 0;
        while (i < count)
        {
            reader.ReadLongUnsignedGolomb();
            reader.ReadLongUnsignedGolomb();
            if (subPicPresent > 0)
            {
                reader.ReadLongUnsignedGolomb();
                reader.ReadLongUnsignedGolomb();
            }
            reader.SkipBits(1);
            i++;
        }
    }

    /// <summary>
    /// Builds the lookup on every call. It returns the resource string for a value that has an
    /// entry, and null for values at or above AVCOL_PRI_NB or without an entry. ParseVideoUsability
    /// only tests the result for null or empty.
    /// </summary>
    static string GetPrimariesName(ColorPrimaries value)
    {
        var dictionary = new Dictionary<ColorPrimaries, string>
        {
            {
                ColorPrimaries.AVCOL_PRI_RESERVED0,
                ResourceStrings.GetString(-1150869066)
            },
            {
                ColorPrimaries.AVCOL_PRI_BT709,
                ResourceStrings.GetString(-1150869177)
            },
            {
                ColorPrimaries.AVCOL_PRI_UNSPECIFIED,
                ResourceStrings.GetString(-1150869173)
            },
            {
                ColorPrimaries.AVCOL_PRI_RESERVED,
                ResourceStrings.GetString(-1150869066)
            },
            {
                ColorPrimaries.AVCOL_PRI_BT470M,
                ResourceStrings.GetString(-1150869155)
            },
            {
                ColorPrimaries.AVCOL_PRI_BT470BG,
                ResourceStrings.GetString(-1150869152)
            },
            {
                ColorPrimaries.AVCOL_PRI_SMPTE170M,
                ResourceStrings.GetString(-1150869134)
            },
            {
                ColorPrimaries.AVCOL_PRI_SMPTE240M,
                ResourceStrings.GetString(-1150869246)
            },
            {
                ColorPrimaries.AVCOL_PRI_FILM,
                ResourceStrings.GetString(-1150869230)
            },
            {
                ColorPrimaries.AVCOL_PRI_BT2020,
                ResourceStrings.GetString(-1150869209)
            },
            {
                ColorPrimaries.AVCOL_PRI_SMPTE428,
                ResourceStrings.GetString(-1150869206)
            },
            {
                ColorPrimaries.AVCOL_PRI_SMPTE431,
                ResourceStrings.GetString(-1150869189)
            },
            {
                ColorPrimaries.AVCOL_PRI_SMPTE432,
                ResourceStrings.GetString(-1150867764)
            },
            {
                ColorPrimaries.AVCOL_PRI_JEDEC_P22,
                ResourceStrings.GetString(-1150867747)
            }
        };
        // Values of 23 or above, and values below 23 that have no entry, have no name.
        if (value >= ColorPrimaries.AVCOL_PRI_NB)
        {
            return null;
        }

        return dictionary.TryGetValue(value, out var name) ? name : null;
    }

    /// <summary>
    /// Builds the lookup on every call and returns null for values at or above AVCOL_TRC_NB.
    /// Smaller values go through the dictionary indexer, which throws KeyNotFoundException for a
    /// value that has no entry.
    /// </summary>
    static string GetTransferName(TransferCharacteristics value)
    {
        var dictionary = new Dictionary<TransferCharacteristics, string>
        {
            {
                TransferCharacteristics.AVCOL_TRC_RESERVED0,
                ResourceStrings.GetString(-1150869066)
            },
            {
                TransferCharacteristics.AVCOL_TRC_BT709,
                ResourceStrings.GetString(-1150869177)
            },
            {
                TransferCharacteristics.AVCOL_TRC_UNSPECIFIED,
                ResourceStrings.GetString(-1150869173)
            },
            {
                TransferCharacteristics.AVCOL_TRC_RESERVED,
                ResourceStrings.GetString(-1150869066)
            },
            {
                TransferCharacteristics.AVCOL_TRC_GAMMA22,
                ResourceStrings.GetString(-1150869155)
            },
            {
                TransferCharacteristics.AVCOL_TRC_GAMMA28,
                ResourceStrings.GetString(-1150869152)
            },
            {
                TransferCharacteristics.AVCOL_TRC_SMPTE170M,
                ResourceStrings.GetString(-1150869134)
            },
            {
                TransferCharacteristics.AVCOL_TRC_SMPTE240M,
                ResourceStrings.GetString(-1150869246)
            },
            {
                TransferCharacteristics.AVCOL_TRC_LINEAR,
                ResourceStrings.GetString(-1150867731)
            },
            {
                TransferCharacteristics.AVCOL_TRC_LOG,
                ResourceStrings.GetString(-1150867728)
            },
            {
                TransferCharacteristics.AVCOL_TRC_LOG_SQRT,
                ResourceStrings.GetString(-1150867837)
            },
            {
                TransferCharacteristics.AVCOL_TRC_IEC61966_2_4,
                ResourceStrings.GetString(-1150867818)
            },
            {
                TransferCharacteristics.AVCOL_TRC_BT1361_ECG,
                ResourceStrings.GetString(-1150867805)
            },
            {
                TransferCharacteristics.AVCOL_TRC_IEC61966_2_1,
                ResourceStrings.GetString(-1150867787)
            },
            {
                TransferCharacteristics.AVCOL_TRC_BT2020_10,
                ResourceStrings.GetString(-1150867902)
            },
            {
                TransferCharacteristics.AVCOL_TRC_BT2020_12,
                ResourceStrings.GetString(-1150867886)
            },
            {
                TransferCharacteristics.AVCOL_TRC_SMPTE2084,
                ResourceStrings.GetString(-1150867870)
            },
            {
                TransferCharacteristics.AVCOL_TRC_SMPTE428,
                ResourceStrings.GetString(-1150869206)
            },
            {
                TransferCharacteristics.AVCOL_TRC_ARIB_STD_B67,
                ResourceStrings.GetString(-1150867854)
            }
        };
        if (value >= TransferCharacteristics.AVCOL_TRC_NB)
        {
            return null;
        }

        return dictionary[value];
    }

    /// <summary>
    /// Builds the lookup on every call and returns null for values at or above AVCOL_SPC_NB.
    /// Smaller values go through the dictionary indexer, which throws KeyNotFoundException for a
    /// value that has no entry.
    /// </summary>
    static string GetColorSpaceName(ColorSpace value)
    {
        var dictionary = new Dictionary<ColorSpace, string>
        {
            {
                ColorSpace.AVCOL_SPC_RGB,
                ResourceStrings.GetString(-1150867953)
            },
            {
                ColorSpace.AVCOL_SPC_BT709,
                ResourceStrings.GetString(-1150869177)
            },
            {
                ColorSpace.AVCOL_SPC_UNSPECIFIED,
                ResourceStrings.GetString(-1150869173)
            },
            {
                ColorSpace.AVCOL_SPC_RESERVED,
                ResourceStrings.GetString(-1150869066)
            },
            {
                ColorSpace.AVCOL_SPC_FCC,
                ResourceStrings.GetString(-1150867947)
            },
            {
                ColorSpace.AVCOL_SPC_BT470BG,
                ResourceStrings.GetString(-1150869152)
            },
            {
                ColorSpace.AVCOL_SPC_SMPTE170M,
                ResourceStrings.GetString(-1150869134)
            },
            {
                ColorSpace.AVCOL_SPC_SMPTE240M,
                ResourceStrings.GetString(-1150869246)
            },
            {
                ColorSpace.AVCOL_SPC_YCGCO,
                ResourceStrings.GetString(-1150867941)
            },
            {
                ColorSpace.AVCOL_SPC_BT2020_NCL,
                ResourceStrings.GetString(-1150867921)
            },
            {
                ColorSpace.AVCOL_SPC_BT2020_CL,
                ResourceStrings.GetString(-1150867920)
            },
            {
                ColorSpace.AVCOL_SPC_SMPTE2085,
                ResourceStrings.GetString(-1150867518)
            },
            {
                ColorSpace.AVCOL_SPC_CHROMA_DERIVED_NCL,
                ResourceStrings.GetString(-1150867502)
            },
            {
                ColorSpace.AVCOL_SPC_CHROMA_DERIVED_CL,
                ResourceStrings.GetString(-1150867478)
            },
            {
                ColorSpace.AVCOL_SPC_ICTCP,
                ResourceStrings.GetString(-1150867581)
            }
        };
        if (value >= ColorSpace.AVCOL_SPC_NB)
        {
            return null;
        }
        return dictionary[value];
    }

    /// <summary>
    /// Reads one reference picture set into DeltaPocs, which holds the deltas, and UsedByCurrPic,
    /// which holds the used flags. NumNegativePics is the count of negative deltas and NumDeltaPocs
    /// is the total count. A set is either predicted from an earlier set or coded explicitly.
    /// </summary>
    static int ParseReferenceSet(ScalingMatrix set, ConfigState config, int inSliceHeader, BitReader2 reader)
    {
        var i = 0;
        var negatives = 0;
        var count = 0;
        byte predict = 0;
        // Only a set other than the first can be predicted, so the first set is always coded
        // explicitly.
        if (set != config.ShortTermRefPicSets[0] && config.NumShortTermRefPicSets > 0)
        {
            predict = (byte)reader.ReadBit();
        }
        if (predict > 0)
        {
            byte usedLater = 0;
            ScalingMatrix reference;
            if (inSliceHeader > 0)
            {
                // In a slice header the reference is counted back from the end of the list, so
                // deltaIndex 1 picks the last set. An index beyond the list is rejected.
                var deltaIndex = (int)reader.ReadLongUnsignedGolomb() + 1;
                if (deltaIndex > config.NumShortTermRefPicSets)
                {
                    return -1;
                }
                reference = config.ShortTermRefPicSets[config.NumShortTermRefPicSets - deltaIndex];
                set.RpsIdxNumDeltaPocs = reference.NumDeltaPocs;
            }
            else
            {
                var position = 0;
                // Outside a slice header, the reference is the set stored just before this one,
                // found by searching for this set's slot.
                while (position < config.ShortTermRefPicSets.Length && config.ShortTermRefPicSets[position] != set)
                {
                    position++;
                }
                reference = config.ShortTermRefPicSets[position - 1];
            }
            var deltaSign = (byte)reader.ReadBit();
            var absDelta = (int)reader.ReadLongUnsignedGolomb() + 1;
            if (absDelta < 1 || absDelta > 32768)
            {
                return -1;
            }
            // deltaSign 1 makes the delta negative: a sign of 1 with a coded 1 gives absDelta 2
            // and delta -2.
            var delta = (1 - (deltaSign << 1)) * absDelta;
            i = 0;
            // Loops to NumDeltaPocs inclusive. The extra last slot stands for the reference picture
            // itself, at delta plus 0.
            while (i <= reference.NumDeltaPocs)
            {
                // The flag is written at count before it is known whether the entry is kept. A
                // dropped entry's flag is overwritten by the next kept one.
                var used = (set.UsedByCurrPic[count] = (byte)reader.ReadBit());
                if (used <= 0)
                {
                    usedLater = (byte)reader.ReadBit();
                }
                // Example: with reference deltas -1 and 1 and delta -2, the candidates are -3, -1
                // and, for the extra slot, -2. Each candidate is kept only if one of its two flags
                // is set.
                if (used > 0 || usedLater > 0)
                {
                    int value;
                    if (i < reference.NumDeltaPocs)
                    {
                        value = delta + reference.DeltaPocs[i];
                    }
                    else
                    {
                        value = delta;
                    }
                    set.DeltaPocs[count] = value;
                    if (value < 0)
                    {
                        negatives++;
                    }
                    count++;
                }
                i++;
            }
            // A predicted set must hold fewer entries than UsedByCurrPic has slots.
            if (count >= set.UsedByCurrPic.Length)
            {
                return -1;
            }
            set.NumDeltaPocs = count;
            set.NumNegativePics = negatives;
            if (set.NumDeltaPocs != 0)
            {
                // An insertion sort puts the deltas in ascending order, and each used flag moves
                // together with its delta.
                for (i = 1; i < set.NumDeltaPocs; i++)
                {
                    var value = set.DeltaPocs[i];
                    var usedFlag = set.UsedByCurrPic[i];
                    var k = i - 1;
                    while (k >= 0)
                    {
                        var other = set.DeltaPocs[k];
                        if (value < other)
                        {
                            set.DeltaPocs[k + 1] = other;
                            set.UsedByCurrPic[k + 1] = set.UsedByCurrPic[k];
                            set.DeltaPocs[k] = value;
                            set.UsedByCurrPic[k] = usedFlag;
                        }
                        k--;
                    }
                }
            }
            // The sort leaves the negative deltas farthest first, and this reverses them to run
            // nearest first, so -3, -2, -1 becomes -1, -2, -3. With fewer than two negatives,
            // NumNegativePics >> 1 is 0 and nothing is swapped.
            if (set.NumNegativePics >> 1 != 0)
            {
                var last = set.NumNegativePics - 1;
                i = 0;
                while (i < set.NumNegativePics >> 1)
                {
                    var value = set.DeltaPocs[i];
                    var usedFlag = set.UsedByCurrPic[i];
                    set.DeltaPocs[i] = set.DeltaPocs[last];
                    set.UsedByCurrPic[i] = set.UsedByCurrPic[last];
                    set.DeltaPocs[last] = value;
                    set.UsedByCurrPic[last] = usedFlag;
                    last--;
                    i++;
                }
            }
        }
        else
        {
            // An explicit set gives the counts of negative and positive deltas, each below 16,
            // then one step and one used flag per picture.
            set.NumNegativePics = (int)reader.ReadLongUnsignedGolomb();
            var positives = (int)reader.ReadLongUnsignedGolomb();
            var limit = 16;
            if (set.NumNegativePics >= limit || positives >= limit)
            {
                return -1;
            }
            set.NumDeltaPocs = set.NumNegativePics + positives;
            if (set.NumDeltaPocs > 0)
            {
                // Each step is coded minus one and added to a running total that starts at 0, so
                // negative steps coded 0 and 1 give deltas -1 and -3. The positive total restarts
                // from 0, and its deltas are stored after the negatives.
                var poc = 0;
                i = 0;
                while (i < set.NumNegativePics)
                {
                    var step = (int)reader.ReadLongUnsignedGolomb() + 1;
                    if (step < 1 || step > 32768)
                    {
                        return -1;
                    }
                    poc -= step;
                    set.DeltaPocs[i] = poc;
                    set.UsedByCurrPic[i] = (byte)reader.ReadBit();
                    i++;
                }
                poc = 0;
                i = 0;
                while (i < positives)
                {
                    var step = (int)reader.ReadLongUnsignedGolomb() + 1;
                    if (step < 1 || step > 32768)
                    {
                        return -1;
                    }
                    poc += step;
                    set.DeltaPocs[set.NumNegativePics + i] = poc;
                    set.UsedByCurrPic[set.NumNegativePics + i] = (byte)reader.ReadBit();
                    i++;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Reads the scaling lists into lists.Coefficients for sizes 0 to 3, with DC values in
    /// lists.DcCoefficients for sizes 2 and 3. Lists that are predicted only have their reference
    /// distance checked, and nothing is copied.
    /// </summary>
    static int ParseScalingLists(CoefficientProbabilities lists, ConfigState config, BitReader2 reader)
    {
        // Holds the DC values also written to lists.DcCoefficients, with row 0 for size 2 and row
        // 1 for size 3.
        var dcValues = new int[2, 6];
        for (var size = 0; size < 4; size++)
        {
            var matrix = 0;
            while (matrix < 6)
            {
                // A 0 bit means the list is predicted, and only the reference distance is read.
                // For size 3 the distance is multiplied by 3 because only matrices 0 and 3 are
                // visited. Matrix 3 with distance 1 therefore refers to matrix 0, while matrix 0
                // with distance 1 is rejected.
                if (reader.ReadBit() == 0)
                {
                    var refDelta = (int)reader.ReadLongUnsignedGolomb();
                    if (refDelta > 0)
                    {
                        refDelta *= ((size == 3) ? 3 : 1);
                        if (matrix < refDelta)
                        {
                            return -1;
                        }
                    }
                }
                else
                {
                    var next = 8;
                    // Size 0 has 1 << 4 = 16 coefficients, and every larger size is capped at 64.
                    var coefficientCount = Math.Min(64, 1 << 4 + (size << 1));
                    if (size > 1)
                    {
                        // Sizes 2 and 3 begin with a DC value, coded as a signed Golomb value
                        // relative to 8, and the coefficient chain starts from it instead of from
                        // 8.
                        dcValues[size - 2, matrix] = reader.ReadSignedGolomb() + 8;
                        next = dcValues[size - 2, matrix];
                        lists.DcCoefficients[size - 2, matrix] = (byte)next;
                    }
                    var scanRows4 = new byte[]
                    {
                        0,
                        1,
                        0,
                        2,
                        1,
                        0,
                        3,
                        2,
                        1,
                        0,
                        3,
                        2,
                        1,
                        3,
                        2,
                        3
                    };
                    var scanColumns4 = new byte[]
                    {
                        0,
                        0,
                        1,
                        0,
                        1,
                        2,
                        0,
                        1,
                        2,
                        3,
                        1,
                        2,
                        3,
                        2,
                        3,
                        3
                    };
                    var scanRows8 = new byte[]
                    {
                        0,
                        1,
                        0,
                        2,
                        1,
                        0,
                        3,
                        2,
                        1,
                        0,
                        4,
                        3,
                        2,
                        1,
                        0,
                        5,
                        4,
                        3,
                        2,
                        1,
                        0,
                        6,
                        5,
                        4,
                        3,
                        2,
                        1,
                        0,
                        7,
                        6,
                        5,
                        4,
                        3,
                        2,
                        1,
                        0,
                        7,
                        6,
                        5,
                        4,
                        3,
                        2,
                        1,
                        7,
                        6,
                        5,
                        4,
                        3,
                        2,
                        7,
                        6,
                        5,
                        4,
                        3,
                        7,
                        6,
                        5,
                        4,
                        7,
                        6,
                        5,
                        7,
                        6,
                        7
                    };
                    var scanColumns8 = new byte[]
                    {
                        0,
                        0,
                        1,
                        0,
                        1,
                        2,
                        0,
                        1,
                        2,
                        3,
                        0,
                        1,
                        2,
                        3,
                        4,
                        0,
                        1,
                        2,
                        3,
                        4,
                        5,
                        0,
                        1,
                        2,
                        3,
                        4,
                        5,
                        6,
                        0,
                        1,
                        2,
                        3,
                        4,
                        5,
                        6,
                        7,
                        1,
                        2,
                        3,
                        4,
                        5,
                        6,
                        7,
                        2,
                        3,
                        4,
                        5,
                        6,
                        7,
                        3,
                        4,
                        5,
                        6,
                        7,
                        4,
                        5,
                        6,
                        7,
                        5,
                        6,
                        7,
                        6,
                        7,
                        7
                    };
                    var j = 0;
                    while (j < coefficientCount)
                    {
                        int position;
                        if (size == 0)
                        {
                            // The two tables give the row and column for the j-th coded
                            // coefficient, so values are stored row-major in a 4 by 4 grid for
                            // size 0 and an 8 by 8 grid otherwise.
                            position = 4 * scanRows4[j] + scanColumns4[j];
                        }
                        else
                        {
                            position = 8 * scanRows8[j] + scanColumns8[j];
                        }
                        // Each coefficient is the previous one plus a signed delta, wrapped into 0
                        // to 255. Adding 256 keeps the remainder non-negative for deltas down to
                        // -256. From 8, a delta of -3 gives 5, and from 250 a delta of 10 gives 4.
                        next = (int)((next + 256L + reader.ReadSignedGolomb()) % 256L);
                        lists.Coefficients[size, matrix, position] = (byte)next;
                        j++;
                    }
                }
                // Size 3 visits only matrices 0 and 3.
                matrix += ((size == 3) ? 3 : 1);
            }
        }
        // For ChromaFormatIdc 3, size-3 matrices 1, 2, 4 and 5, which the loop never reads, are
        // copied from size 2 together with their DC values.
        if (config.ChromaFormatIdc == 3)
        {
            for (var k = 0; k < 64; k++)
            {
                lists.Coefficients[3, 1, k] = lists.Coefficients[2, 1, k];
                lists.Coefficients[3, 2, k] = lists.Coefficients[2, 2, k];
                lists.Coefficients[3, 4, k] = lists.Coefficients[2, 4, k];
                lists.Coefficients[3, 5, k] = lists.Coefficients[2, 5, k];
            }
            lists.DcCoefficients[1, 1] = lists.DcCoefficients[0, 1];
            lists.DcCoefficients[1, 2] = lists.DcCoefficients[0, 2];
            lists.DcCoefficients[1, 4] = lists.DcCoefficients[0, 4];
            lists.DcCoefficients[1, 5] = lists.DcCoefficients[0, 5];
        }
        return 0;
    }

    /// <summary>
    /// Reads the general profile and level, then the per-sub-layer presence flags and the optional
    /// sub-layer profiles and levels. The bit check needs 8 bits for the level, plus 16 when there
    /// is more than one layer. For layerCount 3, those 16 are 2 × 2 flag bits and 6 × 2 padding
    /// bits. A negative return makes ParseSequenceHeader store -1504.
    /// </summary>
    static int ParseProfileTierLevel(ContainerState profileTierLevel, BitReader2 reader, int layerCount)
    {
        if (ParseProfileTier(ref profileTierLevel.General, reader) < 0 || reader.GetBitsLeft() < (8 + ((layerCount - 1 > 0) ? 1 : 0) * 16))
        {
            return -1;
        }
        profileTierLevel.General.LevelIdc = (byte)reader.ReadBits(8);
        for (var i = 0; i < layerCount - 1; i++)
        {
            profileTierLevel.SubLayerProfilePresent[i] = (byte)reader.ReadBit();
            profileTierLevel.SubLayerLevelPresent[i] = (byte)reader.ReadBit();
        }
        if (layerCount - 1 > 0)
        {
            // The flag area always spans 8 entries of 2 bits, so the entries from layerCount - 1
            // up to 7 are skipped as padding.
            for (var j = layerCount - 1; j < 8; j++)
            {
                reader.SkipBits(2);
            }
        }
        for (var k = 0; k < layerCount - 1; k++)
        {
            // Sub-layer profiles go through the same 88-bit check in ParseProfileTier, so a stream
            // that is too short fails there.
            if (profileTierLevel.SubLayerProfilePresent[k] > 0 && ParseProfileTier(ref profileTierLevel.SubLayers[k], reader) < 0)
            {
                return -1;
            }
            if (profileTierLevel.SubLayerLevelPresent[k] > 0)
            {
                if (reader.GetBitsLeft() < 8)
                {
                    return -1;
                }
                profileTierLevel.SubLayers[k].LevelIdc = (byte)reader.ReadBits(8);
            }
        }
        return 0;
    }

    /// <summary>
    /// Requires at least 88 bits, covering the fields read here and the 44 skipped reserved bits.
    /// When the profile field is 0, ProfileIdc is taken from the first compatibility flag that is
    /// set.
    /// </summary>
    static int ParseProfileTier(ref FrameState profile, BitReader2 reader)
    {
        if (reader.GetBitsLeft() < 88)
        {
            return -1;
        }
        profile.ProfileSpace = (byte)reader.ReadBits(2);
        profile.Tier = (byte)reader.ReadBit();
        profile.ProfileIdc = (byte)reader.ReadBits(5);
        // Only the first set flag from index 1 upward is used, because once ProfileIdc is non-zero
        // the test stops matching. With flags 2 and 3 both set, ProfileIdc becomes 2.
        for (var i = 0; i < 32; i++)
        {
            profile.CompatibilityFlags[i] = (byte)reader.ReadBit();
            if (profile.ProfileIdc == 0 && i > 0 && profile.CompatibilityFlags[i] > 0)
            {
                profile.ProfileIdc = (byte)i;
            }
        }
        profile.ProgressiveSource = (byte)reader.ReadBit();
        profile.InterlacedSource = (byte)reader.ReadBit();
        profile.NonPackedConstraint = (byte)reader.ReadBit();
        profile.FrameOnlyConstraint = (byte)reader.ReadBit();
        // The three skips pass over 44 bits, which together with the 2 + 1 + 5 + 32 + 4 bits read
        // above make the 88 bits checked at the start.
        reader.SkipBits(16);
        reader.SkipBits(16);
        reader.SkipBits(12);
        return 0;
    }

    /// <summary>
    /// Searches from start for 00 00 01. A match needs at least one byte after it, so a 00 00 01 at
    /// the very end of data is not found. For the bytes 00 00 01 40 the result is 3.
    /// </summary>
    static int FindStartCode(byte[] data, int start)
    {
        var result = -1;
        var i = start;
        while (i < data.Length)
        {
            if (i + 3 < data.Length && data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
            {
                result = i + 3;
                break;
            }
            i++;
        }
        return result;
    }
}
