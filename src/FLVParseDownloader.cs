/*
 * Parses byte arrays laid out in the FLV tag format into media records, alongside a few small data
 * classes used around that parsing. BitstreamParser.ParsePacket reads the fixed tag header and,
 * for tag type 9, the video prefix. For packet type 0 or 1 it hands the body to a codec parser
 * chosen by codec id 7 or 12. ExtractPayload jumps to fixed offsets of the same layout, pulls one
 * length-prefixed unit and decodes it bit by bit through ParseSequenceParameterSet, whose readers
 * share one bit cursor passed by ref, so fields must be read in stream order. SequenceParameters
 * copies, flattens and diffs a fixed field set; ProcessIdentity parses and formats '$'-separated
 * text; ResourceHandle opens files through BufferIo.
 */
using System.Collections.Generic;

/// <summary>
/// Stateless helpers: each public entry takes a byte array and returns a new result object. The
/// private bit readers advance a caller-owned bit position, most significant bit first, so
/// consecutive calls consume consecutive bits and a miscounted read shifts every later field.
/// </summary>
internal static class BitstreamParser
{
    /// <summary>
    /// Returns null unless every fixed-offset check passes and the whole unit can be read. The
    /// offsets match the header ParsePacket walks: byte 15 is the flags byte with the codec id in
    /// its low nibble, byte 16 the packet type, bytes 17 to 19 the composition time, byte 20 must
    /// be 1, bytes 26 and 27 hold the unit length, and the unit itself starts at byte 28.
    /// </summary>
    internal static ParameterSet ExtractPayload(byte[] data)
    {
        byte[] payload;
        ParameterSet result = null;
        // An array of 12 to 15 bytes passes this test, but ReadByte at position 15 then returns
        // -1, and the flags >= 0 test turns that into a null result.
        if (data != null && data.Length > 11)
        {
            System.IO.MemoryStream stream = new System.IO.MemoryStream(data);
            try
            {
                // Seeks straight to the flags byte; the bytes before it are not examined here.
                stream.Position = 15;
                int flags = stream.ReadByte();
                // Only the low nibble is compared, so 0x17 and 0x27 both pass because 0x17 & 15
                // and 0x27 & 15 are both 7.
                if ((flags >= 0) && (flags & 15) == 7)
                {
                    // The packet-type byte at offset 16 must be 0.
                    if (stream.ReadByte() == 0)
                    {
                        // Steps over the three composition-time bytes, landing on offset 20.
                        stream.Position += 3;
                        // The byte at offset 20 must be 1; ReadByte leaves the stream at 21.
                        if (stream.ReadByte() == 1)
                        {
                            // Five more bytes are skipped, reaching the two-byte unit length at
                            // offset 26.
                            stream.Position += 5;
                            byte[] buffer = new byte[4];
                            // The two length bytes go into slots 2 and 3 of a zeroed four-byte
                            // buffer, so the two high bytes of the 32-bit value stay zero before
                            // ToNetworkOrder and ToInt32 produce the int.
                            stream.Read(buffer, 2, 2);
                            int length = System.BitConverter.ToInt32(NetworkOrderExtensions.ToNetworkOrder(buffer), 0);
                            // A length of 0 gives an empty payload; Read returns 0, the test
                            // passes, and ParseSequenceParameterSet sees only zero bits, returning
                            // a result with kind 7, unit type 0 and no other fields set.
                            payload = new byte[length];
                            // Read returns fewer bytes than asked when the array ends early; the
                            // result then stays null instead of parsing a partial unit.
                            if (stream.Read(payload, 0, payload.Length) == length)
                            {
                                result = BitstreamParser.ParseSequenceParameterSet(payload, payload.Length);
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs on every path out of the try, including the nested checks that fall through
                // with a null result.
                stream.Dispose();
            }
        }
        return result;
    }

    /// <summary>
    /// Walks the 15-byte tag header, then for tag type 9 the video prefix and body. A failure sets
    /// a distinct negative ErrorCode on the plain MediaInfoBase and returns it at once: -101 to
    /// -104 for header fields, -105 to -107 for the video prefix, -108 for a short body. With
    /// packet type 0 or 1 and codec id 7 or 12, the returned object is replaced by a codec-specific
    /// subclass filled by the codec parser. Any other tag type, packet type or codec id returns the
    /// plain object without setting an error code.
    /// </summary>
    internal static MediaInfoBase ParsePacket(byte[] data)
    {
        MediaInfoBase info = new MediaInfoBase();
        byte[] header;
        System.IO.MemoryStream stream = null;
        // Null input or 15 bytes or fewer skip parsing and return the fresh object without an
        // error code; 16 bytes is the minimum, the 15 header bytes plus one.
        if (data != null && data.Length > 15)
        {
            stream = new System.IO.MemoryStream(data);
            try
            {
                // Skips four leading bytes, so the tag type sits at 4, the header ends at 14 and
                // the first video byte is at 15, the same offset ExtractPayload seeks to.
                stream.Position += 4;
                int tagType = stream.ReadByte();
                // header is reused for every multi-byte field: three big-endian bytes go into
                // slots 1 to 3 with slot 0 zeroed, and on little-endian hosts the array is
                // reversed so BitConverter reads it big-endian. Example: bytes 00 01 2C give
                // [0,0,1,0x2C], reversed to [0x2C,1,0,0], which reads as 300.
                header = new byte[4];
                header[0] = 0;
                if (stream.Read(header, 1, 3) != 3)
                {
                    info.ErrorCode = -101;
                    return info;
                }
                if (System.BitConverter.IsLittleEndian)
                {
                    System.Array.Reverse(header);
                }
                int dataSize = System.BitConverter.ToInt32(header, 0);
                // Slot 0 is not cleared first because the next single-byte Read overwrites it with
                // the fourth byte, which becomes the most significant. Example: 00 00 64 then 01
                // give [1,0,0,0x64], read as 0x01000064 on either byte order.
                if (stream.Read(header, 1, 3) != 3)
                {
                    info.ErrorCode = -102;
                    return info;
                }
                if (stream.Read(header, 0, 1) != 1)
                {
                    info.ErrorCode = -103;
                    return info;
                }
                if (System.BitConverter.IsLittleEndian)
                {
                    System.Array.Reverse(header);
                }
                int timestamp = System.BitConverter.ToInt32(header, 0);
                // After the reversal slot 0 holds the timestamp's low byte, so it must be cleared
                // before the next three-byte read or it would leak into the stream id.
                header[0] = 0;
                if (stream.Read(header, 1, 3) != 3)
                {
                    info.ErrorCode = -104;
                    return info;
                }
                if (System.BitConverter.IsLittleEndian)
                {
                    System.Array.Reverse(header);
                }
                int streamId = System.BitConverter.ToInt32(header, 0);
                // Only tag type 9 is parsed further; every other type comes back as the plain
                // object with just the header consumed.
                if (tagType == 9)
                {
                    // The first body byte carries the codec id in its low four bits; -1 means the
                    // stream ended.
                    int frameFlags = stream.ReadByte();
                    if (frameFlags < 0)
                    {
                        info.ErrorCode = -105;
                        return info;
                    }
                    // Example: a flags byte of 0x17 gives codec id 7 and 0x1C gives 12.
                    int codecId = frameFlags & 15;
                    int packetType = stream.ReadByte();
                    if (packetType < 0)
                    {
                        info.ErrorCode = -106;
                        return info;
                    }
                    // The composition time is a three-byte big-endian field read the same way as
                    // the header fields, so slot 0 is cleared again first.
                    header[0] = 0;
                    if (stream.Read(header, 1, 3) != 3)
                    {
                        info.ErrorCode = -107;
                        return info;
                    }
                    if (System.BitConverter.IsLittleEndian)
                    {
                        System.Array.Reverse(header);
                    }
                    int compositionTime = System.BitConverter.ToInt32(header, 0);
                    // The flags, packet-type and three composition-time bytes count toward
                    // dataSize, so the body is dataSize - 5 bytes. The test rejects a dataSize
                    // under 5, which would make a negative array size, and a body longer than what
                    // remains. Example: dataSize 300 at stream position 20 needs 295 bytes left,
                    // so the array must hold at least 315 bytes.
                    if ((packetType == 0 || packetType == 1) && (dataSize < 5 || (dataSize - 5) > (stream.Length - stream.Position)))
                    {
                        info.ErrorCode = -108;
                        return info;
                    }
                    // Packet type 0 sends the body to ParseParameterSets for codec 7 and to
                    // DecodeFrame for codec 12; any other codec id leaves info as the plain
                    // object.
                    if (packetType == 0)
                    {
                        byte[] body = new byte[dataSize - 5];
                        // A short read reports the same -108 as the bounds test above.
                        if (stream.Read(body, 0, body.Length) != body.Length)
                        {
                            info.ErrorCode = -108;
                            return info;
                        }
                        if (codecId == 7)
                        {
                            // info is replaced before parsing, so the object the codec parser
                            // fills is the very one returned.
                            AudioFrame frame = new AudioFrame();
                            frame.CodecId = 7;
                            info = frame;
                            NalParameterParser.ParseParameterSets(frame, body);
                        }
                        else if (codecId == 12)
                        {
                            MediaTrackInfo track = new MediaTrackInfo();
                            track.CodecId = 12;
                            info = track;
                            FrameHeaderParser.DecodeFrame(track, body);
                        }
                    }
                    else if (packetType == 1)
                    {
                        byte[] units = new byte[dataSize - 5];
                        if (stream.Read(units, 0, units.Length) != units.Length)
                        {
                            info.ErrorCode = -108;
                            return info;
                        }
                        if (codecId == 7)
                        {
                            AudioFrame frame = new AudioFrame();
                            frame.CodecId = 7;
                            info = frame;
                            NalParameterParser.ParseLengthPrefixedUnits(frame, units);
                        }
                        else if (codecId == 12)
                        {
                            MediaTrackInfo track = new MediaTrackInfo();
                            track.CodecId = 12;
                            info = track;
                            FrameHeaderParser.DecodeFrame(track, units);
                        }
                    }
                }
            }
            finally
            {
                // Disposes on every exit, including each early error return inside the try.
                stream.Dispose();
            }
        }
        return info;
    }

    /// <summary>
    /// Decodes the unit's fields in bitstream order into a new ParameterSet, calling the matching
    /// setter right after each read. The array is first unescaped in place, which may shorten
    /// length; the exp-Golomb readers stop at that length while ReadBits checks the array's own
    /// size. Fields after the first byte are read only when the unit type is 7, and IsParsed is set
    /// only when the walk reaches the end without an early return.
    /// </summary>
    private static ParameterSet ParseSequenceParameterSet(byte[] data, int length)
    {
        ParameterSet parameters = new ParameterSet();
        // Kind 7 is set whatever unit type the first byte turns out to carry.
        parameters.SetKind(7);
        int position = 0;
        // data is changed in place: escape bytes are removed and later bytes moved left, so the
        // caller's array no longer matches the input afterwards.
        BitstreamParser.RemoveEmulationPrevention(data, ref length);
        parameters.SetLength(length);
        // The first byte splits into 1, 2 and 5 bits, most significant first; a first byte of 0x67
        // gives 0, 3 and 7.
        int forbiddenBit = BitstreamParser.ReadBits(1, data, ref position);
        parameters.SetForbiddenBit(forbiddenBit);
        int referenceIdc = BitstreamParser.ReadBits(2, data, ref position);
        parameters.SetReferenceIdc(referenceIdc);
        int unitType = BitstreamParser.ReadBits(5, data, ref position);
        parameters.SetUnitType(unitType);
        // Any other unit type returns after these three fields with IsParsed never set.
        if (unitType == 7)
        {
            int profileIdc = BitstreamParser.ReadBits(8, data, ref position);
            parameters.SetProfileIdc(profileIdc);
            // Four single-bit flags and four reserved bits fill the byte after the profile, then a
            // whole byte holds the level.
            int constraint0 = BitstreamParser.ReadBits(1, data, ref position);
            parameters.SetConstraint0(constraint0);
            int constraint1 = BitstreamParser.ReadBits(1, data, ref position);
            parameters.SetConstraint1(constraint1);
            int constraint2 = BitstreamParser.ReadBits(1, data, ref position);
            parameters.SetConstraint2(constraint2);
            int constraint3 = BitstreamParser.ReadBits(1, data, ref position);
            parameters.SetConstraint3(constraint3);
            int reservedBits = BitstreamParser.ReadBits(4, data, ref position);
            parameters.SetReservedBits(reservedBits);
            int levelIdc = BitstreamParser.ReadBits(8, data, ref position);
            parameters.SetLevelIdc(levelIdc);
            // From here most fields are exp-Golomb coded, so their widths vary and each later
            // field depends on every earlier one being read exactly.
            int setId = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
            parameters.SetSetId(setId);
            // Only the profile values listed read the chroma, bit-depth and scaling block; for any
            // other profile these setters are never called and the block takes no bits.
            switch (profileIdc)
            {
                case 100:
                case 110:
                case 122:
                case 0x90:
                case 244:
                case 44:
                case 83:
                case 86:
                case 118:
                case 128:
                case 138:
                {
                    int chromaFormat = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                    parameters.SetChromaFormat(chromaFormat);
                    if (chromaFormat == 3)
                    {
                        int separateColourPlane = BitstreamParser.ReadBits(1, data, ref position);
                        parameters.SetSeparateColourPlane(separateColourPlane);
                    }
                    int bitDepthLuma = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                    parameters.SetBitDepthLuma(bitDepthLuma);
                    int bitDepthChroma = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                    parameters.SetBitDepthChroma(bitDepthChroma);
                    int transformBypass = BitstreamParser.ReadBits(1, data, ref position);
                    parameters.SetTransformBypass(transformBypass);
                    int scalingMatrixPresent = BitstreamParser.ReadBits(1, data, ref position);
                    parameters.SetScalingMatrixPresent(scalingMatrixPresent);
                    // Twelve flags are kept when chroma format is 3 and eight otherwise; the array
                    // is stored even when no matrix is present, then holding all zeros.
                    int[] scalingListFlags = new int[(chromaFormat != 3) ? 8 : 12];
                    if (scalingMatrixPresent > 0)
                    {
                        for (int i = 0; i < scalingListFlags.Length; i++)
                        {
                            scalingListFlags[i] = BitstreamParser.ReadBits(1, data, ref position);
                            // A list that is present is read past: each delta gives the next scale,
                            // and a scale of 0 ends the list early.
                            int nextScale = (scalingListFlags[i] > 0) ? 8 : 0;
                            // Lists 0 to 5 hold up to 16 entries and the rest up to 64; a list
                            // whose flag is 0 starts at 0 and reads no deltas. Adding 256 before
                            // the modulus keeps the result within 0 to 255 for deltas down to
                            // -256, e.g. scale 8 with delta -10 gives (8 - 10 + 256) % 256 = 254.
                            for (int j = 0; j < ((i < 6) ? 16 : 64) && nextScale != 0; j++)
                            {
                                nextScale = (nextScale + BitstreamParser.ReadSignedExpGolomb(data, length, ref position) + 256) % 256;
                            }
                        }
                    }
                    parameters.SetScalingListFlags(scalingListFlags);
                    break;
                }
            }
            // Read for every unit of type 7, whether or not the profile block ran.
            int log2MaxFrameNum = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
            parameters.SetLog2MaxFrameNum(log2MaxFrameNum);
            int pocType = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
            parameters.SetPocType(pocType);
            // Order type 0 adds one field, type 1 adds the block below, and any other value adds
            // nothing.
            if (pocType == 0)
            {
                int log2MaxPocLsb = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                parameters.SetLog2MaxPocLsb(log2MaxPocLsb);
            }
            else if (pocType == 1)
            {
                int deltaAlwaysZero = BitstreamParser.ReadBits(1, data, ref position);
                parameters.SetDeltaPicOrderAlwaysZero(deltaAlwaysZero);
                int offsetForNonRefPic = BitstreamParser.ReadSignedExpGolomb(data, length, ref position);
                parameters.SetOffsetForNonRefPic(offsetForNonRefPic);
                int offsetTopToBottom = BitstreamParser.ReadSignedExpGolomb(data, length, ref position);
                parameters.SetOffsetForTopToBottomField(offsetTopToBottom);
                int cycleLength = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                parameters.SetPocCycleLength(cycleLength);
                // Each signed exp-Golomb value takes at least one bit, so a count above the bits
                // still left is rejected; the method returns early with IsParsed unset and every
                // later field at its default. Example: 20 bytes after unescaping give 160 bits, so
                // at bit 100 a count of up to 60 is accepted.
                if (cycleLength < 0 || cycleLength > ((length * 8) - position))
                {
                    return parameters;
                }
                int[] offsets = new int[cycleLength];
                for (int j = 0; j < cycleLength; j++)
                {
                    offsets[j] = BitstreamParser.ReadSignedExpGolomb(data, length, ref position);
                }
                parameters.SetOffsetForRefFrame(offsets);
            }
            int maxRefFrames = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
            parameters.SetMaxRefFrames(maxRefFrames);
            int gapsAllowed = BitstreamParser.ReadBits(1, data, ref position);
            parameters.SetGapsInFrameNumAllowed(gapsAllowed);
            int widthInMbs = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
            parameters.SetWidthInMbs(widthInMbs);
            int heightInMapUnits = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
            parameters.SetHeightInMapUnits(heightInMapUnits);
            int frameMbsOnly = BitstreamParser.ReadBits(1, data, ref position);
            parameters.SetFrameMbsOnly(frameMbsOnly);
            // The extra bit is present only when frameMbsOnly is 0.
            if (frameMbsOnly <= 0)
            {
                int mbAdaptive = BitstreamParser.ReadBits(1, data, ref position);
                parameters.SetMbAdaptive(mbAdaptive);
            }
            int direct8x8 = BitstreamParser.ReadBits(1, data, ref position);
            parameters.SetDirect8x8Inference(direct8x8);
            int croppingPresent = BitstreamParser.ReadBits(1, data, ref position);
            parameters.SetCroppingPresent(croppingPresent);
            // The four crop offsets are read only when the flag is set; otherwise their setters
            // are not called.
            if (croppingPresent > 0)
            {
                int cropLeft = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                parameters.SetCropLeft(cropLeft);
                int cropRight = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                parameters.SetCropRight(cropRight);
                int cropTop = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                parameters.SetCropTop(cropTop);
                int cropBottom = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                parameters.SetCropBottom(cropBottom);
            }
            int vuiPresent = BitstreamParser.ReadBits(1, data, ref position);
            parameters.SetVuiPresent(vuiPresent);
            // Everything below is optional and read only when this flag is 1, each sub-block
            // behind its own presence bit.
            if (vuiPresent > 0)
            {
                int aspectRatioPresent = BitstreamParser.ReadBits(1, data, ref position);
                parameters.SetAspectRatioPresent(aspectRatioPresent);
                if (aspectRatioPresent > 0)
                {
                    int aspectRatioIdc = BitstreamParser.ReadBits(8, data, ref position);
                    parameters.SetAspectRatioIdc(aspectRatioIdc);
                    // Index 255 is followed by two 16-bit fields; any other index takes no more
                    // bits.
                    if (aspectRatioIdc == 0xff)
                    {
                        int sarWidth = BitstreamParser.ReadBits(0x10, data, ref position);
                        parameters.SetSarWidth(sarWidth);
                        int sarHeight = BitstreamParser.ReadBits(0x10, data, ref position);
                        parameters.SetSarHeight(sarHeight);
                    }
                }
                int overscanPresent = BitstreamParser.ReadBits(1, data, ref position);
                parameters.SetOverscanPresent(overscanPresent);
                if (overscanPresent > 0)
                {
                    int overscanAppropriate = BitstreamParser.ReadBits(1, data, ref position);
                    parameters.SetOverscanAppropriate(overscanAppropriate);
                }
                int videoSignalPresent = BitstreamParser.ReadBits(1, data, ref position);
                parameters.SetVideoSignalTypePresent(videoSignalPresent);
                if (videoSignalPresent > 0)
                {
                    int videoFormat = BitstreamParser.ReadBits(3, data, ref position);
                    parameters.SetVideoFormat(videoFormat);
                    int fullRange = BitstreamParser.ReadBits(1, data, ref position);
                    parameters.SetFullRange(fullRange);
                    int colourDescriptionPresent = BitstreamParser.ReadBits(1, data, ref position);
                    parameters.SetColourDescriptionPresent(colourDescriptionPresent);
                    if (colourDescriptionPresent > 0)
                    {
                        int colourPrimaries = BitstreamParser.ReadBits(8, data, ref position);
                        parameters.SetColourPrimaries(colourPrimaries);
                        int transferCharacteristics = BitstreamParser.ReadBits(8, data, ref position);
                        parameters.SetTransferCharacteristics(transferCharacteristics);
                        int matrixCoefficients = BitstreamParser.ReadBits(8, data, ref position);
                        parameters.SetMatrixCoefficients(matrixCoefficients);
                    }
                }
                int chromaLocationPresent = BitstreamParser.ReadBits(1, data, ref position);
                parameters.SetChromaLocationPresent(chromaLocationPresent);
                if (chromaLocationPresent > 0)
                {
                    int chromaTop = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                    parameters.SetChromaTop(chromaTop);
                    int chromaBottom = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                    parameters.SetChromaBottom(chromaBottom);
                }
                int timingPresent = BitstreamParser.ReadBits(1, data, ref position);
                parameters.SetTimingInfoPresent(timingPresent);
                if (timingPresent > 0)
                {
                    // The 32-bit reads are built in a long and cast to int, so a value with its
                    // top bit set comes back negative in C#'s default unchecked context.
                    int unitsInTick = BitstreamParser.ReadBits(0x20, data, ref position);
                    parameters.SetNumUnitsInTick(unitsInTick);
                    int timeScale = BitstreamParser.ReadBits(0x20, data, ref position);
                    parameters.SetTimeScale(timeScale);
                    int fixedFrameRate = BitstreamParser.ReadBits(1, data, ref position);
                    parameters.SetFixedFrameRate(fixedFrameRate);
                }
                int hrdPresent = BitstreamParser.ReadBits(1, data, ref position);
                parameters.SetHrdPresent(hrdPresent);
                if (hrdPresent > 0)
                {
                    int cpbCount = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                    parameters.SetCpbCountMinus1(cpbCount);
                    // Same bound as the picture-order cycle but with >=: the loop reads cpbCount +
                    // 1 entries of at least three bits each, so only a count below the bits left
                    // goes on. An early return leaves IsParsed unset.
                    if (cpbCount < 0 || cpbCount >= ((length * 8) - position))
                    {
                        return parameters;
                    }
                    int bitRateScale = BitstreamParser.ReadBits(4, data, ref position);
                    parameters.SetBitRateScale(bitRateScale);
                    int cpbSizeScale = BitstreamParser.ReadBits(4, data, ref position);
                    parameters.SetCpbSizeScale(cpbSizeScale);
                    // Arrays hold cpbCount + 1 entries because the loop runs from 0 through
                    // cpbCount inclusive; a value of 0 still reads one entry.
                    int[] bitRates = new int[cpbCount + 1];
                    int[] cpbSizes = new int[cpbCount + 1];
                    int[] cbrFlags = new int[cpbCount + 1];
                    for (int k = 0; k <= cpbCount; k++)
                    {
                        bitRates[k] = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                        cpbSizes[k] = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                        cbrFlags[k] = BitstreamParser.ReadBits(1, data, ref position);
                    }
                    parameters.SetBitRates(bitRates);
                    parameters.SetCpbSizes(cpbSizes);
                    parameters.SetCbrFlags(cbrFlags);
                    // Four 5-bit lengths close the block in fixed order.
                    int initialDelayLength = BitstreamParser.ReadBits(5, data, ref position);
                    parameters.SetInitialCpbRemovalDelayLength(initialDelayLength);
                    int removalDelayLength = BitstreamParser.ReadBits(5, data, ref position);
                    parameters.SetCpbRemovalDelayLength(removalDelayLength);
                    int outputDelayLength = BitstreamParser.ReadBits(5, data, ref position);
                    parameters.SetDpbOutputDelayLength(outputDelayLength);
                    int timeOffsetLength = BitstreamParser.ReadBits(5, data, ref position);
                    parameters.SetTimeOffsetLength(timeOffsetLength);
                }
            }
            // Reads past the end return zero bits but still advance position, so comparing the
            // final position with the bit length is the only sign the unit ran short; 10 bytes
            // give 80 bits, and a walk ending at bit 83 is marked not parsed.
            parameters.SetIsParsed(position <= (length * 8));
        }
        return parameters;
    }

    /// <summary>
    /// Counts zero bits up to the first 1, steps over that 1, then reads as many bits as there were
    /// zeros and returns 2^zeros - 1 plus them. Example: bits 00101 give two zeros and suffix 01 =
    /// 1, so 3 + 1 = 4; a lone 1 bit gives 0 and 010 gives 1. Bits at or past length * 8 read as
    /// zero, and when the zero run reaches the end the position still moves on by one plus the
    /// count.
    /// </summary>
    private static int ReadUnsignedExpGolomb(byte[] data, int length, ref int position)
    {
        int leadingZeros = 0;
        while (position < (length * 8))
        {
            if ((data[position / 8] & (0x80 >> (position % 8))) > 0)
            {
                break;
            }
            leadingZeros++;
            position++;
        }
        position++;
        long value = 0L;
        for (int i = 0; i < leadingZeros; i++)
        {
            value = value << 1;
            if (position < (length * 8) && (data[position / 8] & (0x80 >> (position % 8))) > 0)
            {
                value += 1L;
            }
            position++;
        }
        return (int)(((1 << leadingZeros) - 1) + value);
    }

    /// <summary>
    /// Reads count bits most significant first into a long; bits past the array end count as zero
    /// but still advance position. Example: five bits from bit 3 of 0x67 are 00111, giving 7.
    /// </summary>
    private static int ReadBits(int count, byte[] data, ref int position)
    {
        long value = 0L;
        for (int i = 0; i < count; i++)
        {
            value = value << 1;
            if (position < (data.Length * 8) && (data[position / 8] & (0x80 >> (position % 8))) > 0)
            {
                value += 1L;
            }
            position++;
        }
        return (int)value;
    }

    /// <summary>
    /// Maps the unsigned code k to ceil(k / 2), negated when k is even: 0 gives 0, 1 gives 1, 2
    /// gives -1, 3 gives 2, 4 gives -2.
    /// </summary>
    private static int ReadSignedExpGolomb(byte[] data, int length, ref int position)
    {
        int codeNum = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
        int value = (int)System.Math.Ceiling(codeNum / 2.0);
        if ((codeNum % 2) == 0)
        {
            value = -value;
        }
        return value;
    }

    /// <summary>
    /// Removes each 3 that follows two zero bytes, shifting the rest left and shrinking length by
    /// one per removal. Bytes are never negative, so the sum is zero only when the first two bytes
    /// are 0 and the third XOR 3 is 0, that is, the third is 3. Example: 00 00 03 01 becomes 00 00
    /// 01 with length 3; the array keeps its size, so its last slot still holds the old 01.
    /// </summary>
    private static void RemoveEmulationPrevention(byte[] data, ref int length)
    {
        int count = length;
        for (int index = 0; index < (count - 2); index++)
        {
            if (((data[index] + data[index + 1]) + (data[index + 2] ^ 3)) == 0)
            {
                for (int shiftIndex = index + 2; shiftIndex < (count - 1); shiftIndex++)
                {
                    data[shiftIndex] = data[shiftIndex + 1];
                }
                count--;
                // With the loop's own increment this moves the next check to index + 2, so the
                // second zero of the matched pair never starts a new match.
                index++;
            }
        }
        length = count;
    }
}

/// <summary>
/// Holds a list of TagBuffer items, a Segment and two counters; the constructor creates the list
/// and the Segment so neither starts null, while UnitCount and Minor start at 0.
/// </summary>
internal sealed class SessionState
{
    internal List<TagBuffer> Units;
    internal Segment Consumed;
    internal int UnitCount;
    internal int Minor;

    public SessionState()
    {
        this.Units = new List<TagBuffer>();
        this.Consumed = new Segment();
    }
}

/// <summary>
/// Groups three objects, each created in the constructor so none starts null; ToMap nests each
/// one's converted form under a key taken from ResourceStrings.
/// </summary>
internal sealed class ProfileBundle
{
    internal FlagSet Model;
    internal ConfigState SequenceParameterSet;
    internal StreamFlags Report;

    internal ProfileBundle()
    {
        this.Model = new FlagSet();
        this.SequenceParameterSet = new ConfigState();
        this.Report = new StreamFlags();
    }

    /// <summary>
    /// Builds a new dictionary on every call; its values are the results of each child's conversion
    /// method, not the child objects.
    /// </summary>
    internal Dictionary<string, object> ToMap()
    {
        Dictionary<string, object> dictionary = new Dictionary<string, object>();
        dictionary[ResourceStrings.GetString(-1150867525)] = this.Model.ToMap();
        dictionary[ResourceStrings.GetString(-1150869002)] = this.Report.ToDictionary();
        dictionary[ResourceStrings.GetString(-1150868996)] = this.SequenceParameterSet.ToDictionary();
        return dictionary;
    }
}

/// <summary>
/// A bool and an int that ToMap boxes into a new dictionary under two keys from ResourceStrings.
/// </summary>
internal sealed class FlagSet
{
    internal bool IsEnabled;
    internal int Limit;

    internal Dictionary<string, object> ToMap()
    {
        Dictionary<string, object> dictionary = new Dictionary<string, object>();
        dictionary[ResourceStrings.GetString(-1150867561)] = this.IsEnabled;
        dictionary[ResourceStrings.GetString(-1150867549)] = this.Limit;
        return dictionary;
    }
}

/// <summary>
/// Plain holder of stream-level video fields. Clone, ToValues and Compare each name every field by
/// hand, so a field added here needs a matching line in all three or it is dropped from copies,
/// maps and diffs.
/// </summary>
internal sealed class SequenceParameters
{
    internal byte Primaries;
    internal byte Transfer;
    internal byte MatrixCoefficients;
    internal CropRegion DefaultDisplayWindow;
    internal Coordinate SampleAspectRatio;
    internal int OverscanInfoPresent;
    internal int OverscanAppropriate;
    internal int VideoSignalTypePresent;
    internal int VideoFormat;
    internal int FullRange;
    internal int ColourDescriptionPresent;
    internal int ChromaLocInfoPresent;
    internal int ChromaSampleLocTypeTopField;
    internal int ChromaSampleLocTypeBottomField;
    internal int NeutralChromaIndication;
    internal int FieldSeq;
    internal int FrameFieldInfoPresent;
    internal int DefaultDisplayWindowPresent;
    internal int TimingInfoPresent;
    internal uint NumUnitsInTick;
    internal uint TimeScale;
    internal int PocProportionalToTiming;
    internal int NumTicksPocDiffOneMinus1;
    internal int HrdParametersPresent;
    internal int BitstreamRestriction;
    internal int TilesFixedStructure;
    internal int MotionVectorsOverPicBoundaries;
    internal int RestrictedRefPicLists;
    internal int MinSpatialSegmentationIdc;
    internal int MaxBytesPerPicDenom;
    internal int MaxBitsPerMinCuDenom;
    internal int Log2MaxMvLengthHorizontal;
    internal int Log2MaxMvLengthVertical;

    /// <summary>
    /// Creates the two nested objects so they are never null on a fresh instance; Clone relies on
    /// this when it writes into the copy's nested values.
    /// </summary>
    internal SequenceParameters()
    {
        this.SampleAspectRatio = new Coordinate();
        this.DefaultDisplayWindow = new CropRegion();
    }

    /// <summary>
    /// Copies field by field into a new instance; the aspect-ratio Width and Height and the four
    /// crop values go into the copy's own nested objects, so editing them on the clone leaves the
    /// source unchanged.
    /// </summary>
    internal SequenceParameters Clone()
    {
        SequenceParameters copy = new SequenceParameters();
        copy.SampleAspectRatio.Width = this.SampleAspectRatio.Width;
        copy.SampleAspectRatio.Height = this.SampleAspectRatio.Height;
        copy.OverscanInfoPresent = this.OverscanInfoPresent;
        copy.OverscanAppropriate = this.OverscanAppropriate;
        copy.VideoSignalTypePresent = this.VideoSignalTypePresent;
        copy.VideoFormat = this.VideoFormat;
        copy.FullRange = this.FullRange;
        copy.ColourDescriptionPresent = this.ColourDescriptionPresent;
        copy.Primaries = this.Primaries;
        copy.Transfer = this.Transfer;
        copy.MatrixCoefficients = this.MatrixCoefficients;
        copy.ChromaLocInfoPresent = this.ChromaLocInfoPresent;
        copy.ChromaSampleLocTypeTopField = this.ChromaSampleLocTypeTopField;
        copy.ChromaSampleLocTypeBottomField = this.ChromaSampleLocTypeBottomField;
        copy.NeutralChromaIndication = this.NeutralChromaIndication;
        copy.FieldSeq = this.FieldSeq;
        copy.FrameFieldInfoPresent = this.FrameFieldInfoPresent;
        copy.DefaultDisplayWindowPresent = this.DefaultDisplayWindowPresent;
        copy.DefaultDisplayWindow.CropLeft = this.DefaultDisplayWindow.CropLeft;
        copy.DefaultDisplayWindow.CropRight = this.DefaultDisplayWindow.CropRight;
        copy.DefaultDisplayWindow.CropTop = this.DefaultDisplayWindow.CropTop;
        copy.DefaultDisplayWindow.CropBottom = this.DefaultDisplayWindow.CropBottom;
        copy.TimingInfoPresent = this.TimingInfoPresent;
        copy.NumUnitsInTick = this.NumUnitsInTick;
        copy.TimeScale = this.TimeScale;
        copy.PocProportionalToTiming = this.PocProportionalToTiming;
        copy.NumTicksPocDiffOneMinus1 = this.NumTicksPocDiffOneMinus1;
        copy.HrdParametersPresent = this.HrdParametersPresent;
        copy.BitstreamRestriction = this.BitstreamRestriction;
        copy.TilesFixedStructure = this.TilesFixedStructure;
        copy.MotionVectorsOverPicBoundaries = this.MotionVectorsOverPicBoundaries;
        copy.RestrictedRefPicLists = this.RestrictedRefPicLists;
        copy.MinSpatialSegmentationIdc = this.MinSpatialSegmentationIdc;
        copy.MaxBytesPerPicDenom = this.MaxBytesPerPicDenom;
        copy.MaxBitsPerMinCuDenom = this.MaxBitsPerMinCuDenom;
        copy.Log2MaxMvLengthHorizontal = this.Log2MaxMvLengthHorizontal;
        copy.Log2MaxMvLengthVertical = this.Log2MaxMvLengthVertical;
        return copy;
    }

    /// <summary>
    /// Flattens every field into a new dictionary keyed through ResourceStrings; the two nested
    /// objects become nested dictionaries, and byte and uint fields are boxed with their own types
    /// rather than as int.
    /// </summary>
    internal Dictionary<string, object> ToValues()
    {
        Dictionary<string, object> dictionary = new Dictionary<string, object>();
        dictionary[ResourceStrings.GetString(-1150872321)] = this.SampleAspectRatio.AsDictionary();
        dictionary[ResourceStrings.GetString(-1150874610)] = this.OverscanInfoPresent;
        dictionary[ResourceStrings.GetString(-1150874579)] = this.OverscanAppropriate;
        dictionary[ResourceStrings.GetString(-1150872443)] = this.VideoSignalTypePresent;
        dictionary[ResourceStrings.GetString(-1150874163)] = this.VideoFormat;
        dictionary[ResourceStrings.GetString(-1150874150)] = this.FullRange;
        dictionary[ResourceStrings.GetString(-1150872385)] = this.ColourDescriptionPresent;
        dictionary[ResourceStrings.GetString(-1150874114)] = this.Primaries;
        dictionary[ResourceStrings.GetString(-1150874217)] = this.Transfer;
        dictionary[ResourceStrings.GetString(-1150874199)] = this.MatrixCoefficients;
        dictionary[ResourceStrings.GetString(-1150874299)] = this.ChromaLocInfoPresent;
        dictionary[ResourceStrings.GetString(-1150874270)] = this.ChromaSampleLocTypeTopField;
        dictionary[ResourceStrings.GetString(-1150874357)] = this.ChromaSampleLocTypeBottomField;
        dictionary[ResourceStrings.GetString(-1150874319)] = this.NeutralChromaIndication;
        dictionary[ResourceStrings.GetString(-1150876963)] = this.FieldSeq;
        dictionary[ResourceStrings.GetString(-1150876952)] = this.FrameFieldInfoPresent;
        dictionary[ResourceStrings.GetString(-1150877036)] = this.DefaultDisplayWindowPresent;
        dictionary[ResourceStrings.GetString(-1150877006)] = this.DefaultDisplayWindow.ToDictionary();
        dictionary[ResourceStrings.GetString(-1150877105)] = this.TimingInfoPresent;
        dictionary[ResourceStrings.GetString(-1150877076)] = this.NumUnitsInTick;
        dictionary[ResourceStrings.GetString(-1150877184)] = this.TimeScale;
        dictionary[ResourceStrings.GetString(-1150877157)] = this.PocProportionalToTiming;
        dictionary[ResourceStrings.GetString(-1150876735)] = this.NumTicksPocDiffOneMinus1;
        dictionary[ResourceStrings.GetString(-1150876695)] = this.HrdParametersPresent;
        dictionary[ResourceStrings.GetString(-1150872173)] = this.BitstreamRestriction;
        dictionary[ResourceStrings.GetString(-1150876781)] = this.TilesFixedStructure;
        dictionary[ResourceStrings.GetString(-1150876750)] = this.MotionVectorsOverPicBoundaries;
        dictionary[ResourceStrings.GetString(-1150876828)] = this.RestrictedRefPicLists;
        dictionary[ResourceStrings.GetString(-1150876928)] = this.MinSpatialSegmentationIdc;
        dictionary[ResourceStrings.GetString(-1150876883)] = this.MaxBytesPerPicDenom;
        dictionary[ResourceStrings.GetString(-1150877489)] = this.MaxBitsPerMinCuDenom;
        dictionary[ResourceStrings.GetString(-1150877457)] = this.Log2MaxMvLengthHorizontal;
        dictionary[ResourceStrings.GetString(-1150877557)] = this.Log2MaxMvLengthVertical;
        return dictionary;
    }

    /// <summary>
    /// Builds an ObjectMeta whose properties hold one entry per difference. Both null and exactly
    /// one null each add a single null-valued entry under its own key; two instances add an entry
    /// for each unequal field, its text built from one shared format with the left value first. The
    /// flag is rewritten at the end to be true only when no entry was added, so both null cases
    /// come out false.
    /// </summary>
    internal static ObjectMeta Compare(SequenceParameters left, SequenceParameters right)
    {
        ObjectMeta result = new ObjectMeta();
        result.SetFlag(true);
        if (((left == null) && (right == null)))
        {
            result.GetProperties()[ResourceStrings.GetString(-1150877527)] = null;
        }
        else if (((left != null) && (right != null)))
        {
            // The two nested objects are compared with their AreEqual helpers and, when they
            // differ, formatted through their ToString; every other field is compared with !=.
            if (!Coordinate.AreEqual(left.SampleAspectRatio, right.SampleAspectRatio))
            {
                result.GetProperties()[ResourceStrings.GetString(-1150877629)] = string.Format(ResourceStrings.GetString(-1150867032), left.SampleAspectRatio, right.SampleAspectRatio);
            }
            if (left.OverscanInfoPresent != right.OverscanInfoPresent)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150877614)] = string.Format(ResourceStrings.GetString(-1150867032), left.OverscanInfoPresent, right.OverscanInfoPresent);
            }
            if (left.OverscanAppropriate != right.OverscanAppropriate)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150877574)] = string.Format(ResourceStrings.GetString(-1150867032), left.OverscanAppropriate, right.OverscanAppropriate);
            }
            if (left.VideoSignalTypePresent != right.VideoSignalTypePresent)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150877661)] = string.Format(ResourceStrings.GetString(-1150867032), left.VideoSignalTypePresent, right.VideoSignalTypePresent);
            }
            if (left.VideoFormat != right.VideoFormat)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150877225)] = string.Format(ResourceStrings.GetString(-1150867032), left.VideoFormat, right.VideoFormat);
            }
            if (left.FullRange != right.FullRange)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150877203)] = string.Format(ResourceStrings.GetString(-1150867032), left.FullRange, right.FullRange);
            }
            if (left.ColourDescriptionPresent != right.ColourDescriptionPresent)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150877302)] = string.Format(ResourceStrings.GetString(-1150867032), left.ColourDescriptionPresent, right.ColourDescriptionPresent);
            }
            if (left.Primaries != right.Primaries)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150877251)] = string.Format(ResourceStrings.GetString(-1150867032), left.Primaries, right.Primaries);
            }
            if (left.Transfer != right.Transfer)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150877345)] = string.Format(ResourceStrings.GetString(-1150867032), left.Transfer, right.Transfer);
            }
            if (left.MatrixCoefficients != right.MatrixCoefficients)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150877318)] = string.Format(ResourceStrings.GetString(-1150867032), left.MatrixCoefficients, right.MatrixCoefficients);
            }
            if (left.ChromaLocInfoPresent != right.ChromaLocInfoPresent)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150877409)] = string.Format(ResourceStrings.GetString(-1150867032), left.ChromaLocInfoPresent, right.ChromaLocInfoPresent);
            }
            if (left.ChromaSampleLocTypeTopField != right.ChromaSampleLocTypeTopField)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150875963)] = string.Format(ResourceStrings.GetString(-1150867032), left.ChromaSampleLocTypeTopField, right.ChromaSampleLocTypeTopField);
            }
            if (left.ChromaSampleLocTypeBottomField != right.ChromaSampleLocTypeBottomField)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150875913)] = string.Format(ResourceStrings.GetString(-1150867032), left.ChromaSampleLocTypeBottomField, right.ChromaSampleLocTypeBottomField);
            }
            if (left.NeutralChromaIndication != right.NeutralChromaIndication)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150875994)] = string.Format(ResourceStrings.GetString(-1150867032), left.NeutralChromaIndication, right.NeutralChromaIndication);
            }
            if (left.FieldSeq != right.FieldSeq)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876085)] = string.Format(ResourceStrings.GetString(-1150867032), left.FieldSeq, right.FieldSeq);
            }
            if (left.FrameFieldInfoPresent != right.FrameFieldInfoPresent)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876049)] = string.Format(ResourceStrings.GetString(-1150867032), left.FrameFieldInfoPresent, right.FrameFieldInfoPresent);
            }
            if (left.DefaultDisplayWindowPresent != right.DefaultDisplayWindowPresent)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876140)] = string.Format(ResourceStrings.GetString(-1150867032), left.DefaultDisplayWindowPresent, right.DefaultDisplayWindowPresent);
            }
            if (!CropRegion.AreEqual(left.DefaultDisplayWindow, right.DefaultDisplayWindow))
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876101)] = string.Format(ResourceStrings.GetString(-1150867032), left.DefaultDisplayWindow, right.DefaultDisplayWindow);
            }
            if (left.TimingInfoPresent != right.TimingInfoPresent)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150875695)] = string.Format(ResourceStrings.GetString(-1150867032), left.TimingInfoPresent, right.TimingInfoPresent);
            }
            if (left.NumUnitsInTick != right.NumUnitsInTick)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150875769)] = string.Format(ResourceStrings.GetString(-1150867032), left.NumUnitsInTick, right.NumUnitsInTick);
            }
            if (left.TimeScale != right.TimeScale)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150875740)] = string.Format(ResourceStrings.GetString(-1150867032), left.TimeScale, right.TimeScale);
            }
            if (left.PocProportionalToTiming != right.PocProportionalToTiming)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150875720)] = string.Format(ResourceStrings.GetString(-1150867032), left.PocProportionalToTiming, right.PocProportionalToTiming);
            }
            if (left.NumTicksPocDiffOneMinus1 != right.NumTicksPocDiffOneMinus1)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150875785)] = string.Format(ResourceStrings.GetString(-1150867032), left.NumTicksPocDiffOneMinus1, right.NumTicksPocDiffOneMinus1);
            }
            if (left.HrdParametersPresent != right.HrdParametersPresent)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150875880)] = string.Format(ResourceStrings.GetString(-1150867032), left.HrdParametersPresent, right.HrdParametersPresent);
            }
            if (left.BitstreamRestriction != right.BitstreamRestriction)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876469)] = string.Format(ResourceStrings.GetString(-1150867032), left.BitstreamRestriction, right.BitstreamRestriction);
            }
            if (left.TilesFixedStructure != right.TilesFixedStructure)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876429)] = string.Format(ResourceStrings.GetString(-1150867032), left.TilesFixedStructure, right.TilesFixedStructure);
            }
            if (left.MotionVectorsOverPicBoundaries != right.MotionVectorsOverPicBoundaries)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876517)] = string.Format(ResourceStrings.GetString(-1150867032), left.MotionVectorsOverPicBoundaries, right.MotionVectorsOverPicBoundaries);
            }
            if (left.RestrictedRefPicLists != right.RestrictedRefPicLists)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876586)] = string.Format(ResourceStrings.GetString(-1150867032), left.RestrictedRefPicLists, right.RestrictedRefPicLists);
            }
            if (left.MinSpatialSegmentationIdc != right.MinSpatialSegmentationIdc)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876549)] = string.Format(ResourceStrings.GetString(-1150867032), left.MinSpatialSegmentationIdc, right.MinSpatialSegmentationIdc);
            }
            if (left.MaxBytesPerPicDenom != right.MaxBytesPerPicDenom)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876639)] = string.Format(ResourceStrings.GetString(-1150867032), left.MaxBytesPerPicDenom, right.MaxBytesPerPicDenom);
            }
            if (left.MaxBitsPerMinCuDenom != right.MaxBitsPerMinCuDenom)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876212)] = string.Format(ResourceStrings.GetString(-1150867032), left.MaxBitsPerMinCuDenom, right.MaxBitsPerMinCuDenom);
            }
            if (left.Log2MaxMvLengthHorizontal != right.Log2MaxMvLengthHorizontal)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876171)] = string.Format(ResourceStrings.GetString(-1150867032), left.Log2MaxMvLengthHorizontal, right.Log2MaxMvLengthHorizontal);
            }
            if (left.Log2MaxMvLengthVertical != right.Log2MaxMvLengthVertical)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876262)] = string.Format(ResourceStrings.GetString(-1150867032), left.Log2MaxMvLengthVertical, right.Log2MaxMvLengthVertical);
            }
        }
        else
        {
            result.GetProperties()[ResourceStrings.GetString(-1150876351)] = null;
        }
        // Example: two instances differing only in FullRange leave one entry and a false flag.
        result.SetFlag((result.GetProperties().Count <= 0));
        return result;
    }
}

/// <summary>
/// Holds a process id, thread id, name and argument list, filled either from '$'-separated text or
/// from the running process and turned back into text by Serialize.
/// </summary>
internal sealed class ProcessIdentity
{
    private int processId;
    private int threadId;
    private string name;
    private string[] arguments;

    /// <summary>
    /// Text wins over useCurrent: a non-empty text is split on '$', and "12$3$app$x$y" passes "12"
    /// and "3" to NumberConverter.Convert for the two ids, sets name "app" and arguments ["x",
    /// "y"]. Fields beyond the parts present keep their defaults, null for name and arguments. Any
    /// exception is swallowed, leaving whichever fields were set before it.
    /// </summary>
    internal ProcessIdentity(string text = null, bool useCurrent = false)
    {
        try
        {
            if (!string.IsNullOrEmpty(text))
            {
                string[] parts = text.Split(new char[] { '$' });
                if (((parts != null) && (parts.Length != 0)))
                {
                    if (parts.Length >= 1)
                    {
                        this.SetProcessId(NumberConverter.Convert(parts[0], 0));
                    }
                    if (parts.Length >= 2)
                    {
                        this.SetThreadId(NumberConverter.Convert(parts[1], 0));
                    }
                    if (parts.Length >= 3)
                    {
                        this.SetName(parts[2]);
                    }
                    if (parts.Length >= 4)
                    {
                        // Arguments take every part from the fourth on, so no single argument can
                        // contain '$'.
                        this.SetArguments(new string[parts.Length - 3]);
                        System.Array.Copy(parts, 3, this.GetArguments(), 0, this.GetArguments().Length);
                    }
                }
            }
            else if (useCurrent)
            {
                // Reached only when text is null or empty; takes the current process id and the
                // managed id of the calling thread, leaving name and arguments null.
                this.SetProcessId(System.Diagnostics.Process.GetCurrentProcess().Id);
                this.SetThreadId(System.Threading.Thread.CurrentThread.ManagedThreadId);
            }
        }
        catch
        {
        }
    }

    internal int GetProcessId()
    {
        return this.processId;
    }

    internal void SetProcessId(int value)
    {
        this.processId = value;
    }

    internal int GetThreadId()
    {
        return this.threadId;
    }

    internal void SetThreadId(int value)
    {
        this.threadId = value;
    }

    internal string GetName()
    {
        return this.name;
    }

    internal void SetName(string value)
    {
        this.name = value;
    }

    internal string[] GetArguments()
    {
        return this.arguments;
    }

    internal void SetArguments(string[] values)
    {
        this.arguments = values;
    }

    /// <summary>
    /// Formats process id, thread id and name with one ResourceStrings format, then appends each
    /// argument in order through a second format; null or empty arguments add nothing.
    /// </summary>
    internal string Serialize()
    {
        string str = string.Format(ResourceStrings.GetString(-1150876375), this.GetProcessId(), this.GetThreadId(), this.GetName());
        if ((this.GetArguments() != null) && (this.GetArguments().Length != 0))
        {
            for (int i = 0; i < this.GetArguments().Length; i++)
            {
                str = str + string.Format(ResourceStrings.GetString(-1150846265), this.GetArguments()[i]);
            }
        }
        return str;
    }
}

/// <summary>
/// File-backed NativeBuffer: it keeps a file name and open mode, delegates opening and closing to
/// BufferIo, and stores the opened value in the inherited file field.
/// </summary>
public sealed class ResourceHandle : NativeBuffer
{
    private string mode;

    /// <summary>
    /// Uses a fixed default mode from ResourceStrings; both constructors set capacity to
    /// int.MaxValue.
    /// </summary>
    public ResourceHandle(string name)
    {
        this.fileName = name;
        this.mode = ResourceStrings.GetString(-1150846260);
        this.capacity = int.MaxValue;
    }

    public ResourceHandle(string name, string mode)
    {
        this.fileName = name;
        this.mode = mode;
        this.capacity = int.MaxValue;
    }

    /// <summary>
    /// Each operation calls ThrowIfDisposed first, so use after disposal throws before BufferIo is
    /// reached.
    /// </summary>
    public override void Close()
    {
        this.ThrowIfDisposed();
        BufferIo.Close(this.file);
    }

    public override void Open()
    {
        this.ThrowIfDisposed();
        this.file = BufferIo.Open(this.fileName, this.mode);
    }

    /// <summary>
    /// Reports the outcome as a bool instead of throwing like Open may; because the field is passed
    /// as out, BufferIo.TryOpen overwrites file even when it returns false.
    /// </summary>
    public bool TryOpen()
    {
        this.ThrowIfDisposed();
        return BufferIo.TryOpen(this.fileName, this.mode, out this.file);
    }

    /// <summary>
    /// Runs on the runtime's finalizer thread when the object is collected, and passes false to the
    /// inherited ReleaseResources.
    /// </summary>
    ~ResourceHandle()
    {
        this.ReleaseResources(false);
    }
}
