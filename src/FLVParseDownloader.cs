using System.Collections.Generic;

internal static class BitstreamParser
{
    internal static ParameterSet ExtractPayload(byte[] data)
    {
        byte[] payload;
        ParameterSet result = null;
        if (data != null && data.Length > 11)
        {
            System.IO.MemoryStream stream = new System.IO.MemoryStream(data);
            try
            {
                stream.Position = 15;
                int flags = stream.ReadByte();
                if ((flags >= 0) && (((byte)flags) & 15) == 7)
                {
                    if (stream.ReadByte() == 0)
                    {
                        stream.Position += 3;
                        if (stream.ReadByte() == 1)
                        {
                            stream.Position += 5;
                            byte[] buffer = new byte[4];
                            stream.Read(buffer, 2, 2);
                            int length = System.BitConverter.ToInt32(NetworkOrderExtensions.ToNetworkOrder(buffer), 0);
                            payload = new byte[length];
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
                stream.Dispose();
            }
        }
        return result;
    }

    internal static MediaInfoBase ParsePacket(byte[] data)
    {
        MediaInfoBase info = new MediaInfoBase();
        byte[] header;
        System.IO.MemoryStream stream = null;
        if (data != null && data.Length > 15)
        {
            stream = new System.IO.MemoryStream(data);
            try
            {
                stream.Position += 4;
                int tagType = stream.ReadByte();
                header = new byte[4];
                header[0] = 0;
                if (stream.Read(header, 1, 3) != 3)
                {
                    info.Depth = -101;
                    return info;
                }
                if (System.BitConverter.IsLittleEndian)
                {
                    System.Array.Reverse(header);
                }
                int dataSize = System.BitConverter.ToInt32(header, 0);
                if (stream.Read(header, 1, 3) != 3)
                {
                    info.Depth = -102;
                    return info;
                }
                if (stream.Read(header, 0, 1) != 1)
                {
                    info.Depth = -103;
                    return info;
                }
                if (System.BitConverter.IsLittleEndian)
                {
                    System.Array.Reverse(header);
                }
                int timestamp = System.BitConverter.ToInt32(header, 0);
                header[0] = 0;
                if (stream.Read(header, 1, 3) != 3)
                {
                    info.Depth = -104;
                    return info;
                }
                if (System.BitConverter.IsLittleEndian)
                {
                    System.Array.Reverse(header);
                }
                int streamId = System.BitConverter.ToInt32(header, 0);
                if (tagType == 9)
                {
                    int frameFlags = stream.ReadByte();
                    if (frameFlags < 0)
                    {
                        info.Depth = -105;
                        return info;
                    }
                    int codecId = ((byte)frameFlags) & 15;
                    int packetType = stream.ReadByte();
                    if (packetType < 0)
                    {
                        info.Depth = -106;
                        return info;
                    }
                    header[0] = 0;
                    if (stream.Read(header, 1, 3) != 3)
                    {
                        info.Depth = -107;
                        return info;
                    }
                    if (System.BitConverter.IsLittleEndian)
                    {
                        System.Array.Reverse(header);
                    }
                    int compositionTime = System.BitConverter.ToInt32(header, 0);
                    if ((packetType == 0 || packetType == 1) && (dataSize < 5 || (dataSize - 5) > (stream.Length - stream.Position)))
                    {
                        info.Depth = -108;
                        return info;
                    }
                    if (packetType == 0)
                    {
                        byte[] body = new byte[dataSize - 5];
                        if (stream.Read(body, 0, body.Length) != body.Length)
                        {
                            info.Depth = -108;
                            return info;
                        }
                        if (codecId == 7)
                        {
                            AudioFrame frame = new AudioFrame();
                            frame.Quality = 7;
                            info = frame;
                            NalParameterParser.ParseParameterSets(frame, body);
                        }
                        else if (codecId == 12)
                        {
                            MediaTrackInfo track = new MediaTrackInfo();
                            track.Quality = 12;
                            info = track;
                            FrameHeaderParser.DecodeFrame(track, body);
                        }
                    }
                    else if (packetType == 1)
                    {
                        byte[] units = new byte[dataSize - 5];
                        if (stream.Read(units, 0, units.Length) != units.Length)
                        {
                            info.Depth = -108;
                            return info;
                        }
                        if (codecId == 7)
                        {
                            AudioFrame frame = new AudioFrame();
                            frame.Quality = 7;
                            info = frame;
                            NalParameterParser.ParseLengthPrefixedUnits(frame, units);
                        }
                        else if (codecId == 12)
                        {
                            MediaTrackInfo track = new MediaTrackInfo();
                            track.Quality = 12;
                            info = track;
                            FrameHeaderParser.DecodeFrame(track, units);
                        }
                    }
                }
            }
            finally
            {
                stream.Dispose();
            }
        }
        return info;
    }

    private static ParameterSet ParseSequenceParameterSet(byte[] data, int length)
    {
        ParameterSet parameters = new ParameterSet();
        parameters.ic(7);
        int position = 0;
        BitstreamParser.RemoveEmulationPrevention(data, ref length);
        parameters.id(length);
        int forbiddenBit = BitstreamParser.ReadBits(1, data, ref position);
        parameters.ie(forbiddenBit);
        int referenceIdc = BitstreamParser.ReadBits(2, data, ref position);
        parameters.ig(referenceIdc);
        int unitType = BitstreamParser.ReadBits(5, data, ref position);
        parameters.ih(unitType);
        if (unitType == 7)
        {
            int profileIdc = BitstreamParser.ReadBits(8, data, ref position);
            parameters.ii(profileIdc);
            int constraint0 = BitstreamParser.ReadBits(1, data, ref position);
            parameters.ij(constraint0);
            int constraint1 = BitstreamParser.ReadBits(1, data, ref position);
            parameters.ik(constraint1);
            int constraint2 = BitstreamParser.ReadBits(1, data, ref position);
            parameters.il(constraint2);
            int constraint3 = BitstreamParser.ReadBits(1, data, ref position);
            parameters.im(constraint3);
            int reservedBits = BitstreamParser.ReadBits(4, data, ref position);
            parameters.io(reservedBits);
            int levelIdc = BitstreamParser.ReadBits(8, data, ref position);
            parameters.ip(levelIdc);
            int setId = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
            parameters.iq(setId);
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
                    parameters.ir(chromaFormat);
                    if (chromaFormat == 3)
                    {
                        int separateColourPlane = BitstreamParser.ReadBits(1, data, ref position);
                        parameters.it(separateColourPlane);
                    }
                    int bitDepthLuma = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                    parameters.iu(bitDepthLuma);
                    int bitDepthChroma = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                    parameters.iv(bitDepthChroma);
                    int transformBypass = BitstreamParser.ReadBits(1, data, ref position);
                    parameters.iw(transformBypass);
                    int scalingMatrixPresent = BitstreamParser.ReadBits(1, data, ref position);
                    parameters.ix(scalingMatrixPresent);
                    int[] scalingListFlags = new int[(chromaFormat != 3) ? 8 : 12];
                    if (scalingMatrixPresent > 0)
                    {
                        for (int i = 0; i < scalingListFlags.Length; i++)
                        {
                            scalingListFlags[i] = BitstreamParser.ReadBits(1, data, ref position);
                            // A list that is present is read past: each delta gives the next scale,
                            // and a scale of 0 ends the list early.
                            int nextScale = (scalingListFlags[i] > 0) ? 8 : 0;
                            for (int j = 0; j < ((i < 6) ? 16 : 64) && nextScale != 0; j++)
                            {
                                nextScale = (nextScale + BitstreamParser.ReadSignedExpGolomb(data, length, ref position) + 256) % 256;
                            }
                        }
                    }
                    parameters.ic(scalingListFlags);
                    break;
                }
            }
            int log2MaxFrameNum = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
            parameters.iy(log2MaxFrameNum);
            int pocType = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
            parameters.iz(pocType);
            if (pocType == 0)
            {
                int log2MaxPocLsb = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                parameters.ja(log2MaxPocLsb);
            }
            else if (pocType == 1)
            {
                int deltaAlwaysZero = BitstreamParser.ReadBits(1, data, ref position);
                parameters.jb(deltaAlwaysZero);
                int offsetForNonRefPic = BitstreamParser.ReadSignedExpGolomb(data, length, ref position);
                parameters.jc(offsetForNonRefPic);
                int offsetTopToBottom = BitstreamParser.ReadSignedExpGolomb(data, length, ref position);
                parameters.jd(offsetTopToBottom);
                int cycleLength = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                parameters.je(cycleLength);
                if (cycleLength < 0 || cycleLength > ((length * 8) - position))
                {
                    return parameters;
                }
                int[] offsets = new int[cycleLength];
                for (int j = 0; j < cycleLength; j++)
                {
                    offsets[j] = BitstreamParser.ReadSignedExpGolomb(data, length, ref position);
                }
                parameters.id(offsets);
            }
            int maxRefFrames = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
            parameters.jf(maxRefFrames);
            int gapsAllowed = BitstreamParser.ReadBits(1, data, ref position);
            parameters.jg(gapsAllowed);
            int widthInMbs = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
            parameters.jh(widthInMbs);
            int heightInMapUnits = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
            parameters.ji(heightInMapUnits);
            int frameMbsOnly = BitstreamParser.ReadBits(1, data, ref position);
            parameters.jj(frameMbsOnly);
            if (frameMbsOnly <= 0)
            {
                int mbAdaptive = BitstreamParser.ReadBits(1, data, ref position);
                parameters.jk(mbAdaptive);
            }
            int direct8x8 = BitstreamParser.ReadBits(1, data, ref position);
            parameters.jl(direct8x8);
            int croppingPresent = BitstreamParser.ReadBits(1, data, ref position);
            parameters.jm(croppingPresent);
            if (croppingPresent > 0)
            {
                int cropLeft = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                parameters.jn(cropLeft);
                int cropRight = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                parameters.jo(cropRight);
                int cropTop = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                parameters.jp(cropTop);
                int cropBottom = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                parameters.jq(cropBottom);
            }
            int vuiPresent = BitstreamParser.ReadBits(1, data, ref position);
            parameters.jr(vuiPresent);
            if (vuiPresent > 0)
            {
                int aspectRatioPresent = BitstreamParser.ReadBits(1, data, ref position);
                parameters.js(aspectRatioPresent);
                if (aspectRatioPresent > 0)
                {
                    int aspectRatioIdc = BitstreamParser.ReadBits(8, data, ref position);
                    parameters.jt(aspectRatioIdc);
                    if (aspectRatioIdc == 0xff)
                    {
                        int sarWidth = BitstreamParser.ReadBits(0x10, data, ref position);
                        parameters.ju(sarWidth);
                        int sarHeight = BitstreamParser.ReadBits(0x10, data, ref position);
                        parameters.jv(sarHeight);
                    }
                }
                int overscanPresent = BitstreamParser.ReadBits(1, data, ref position);
                parameters.jw(overscanPresent);
                if (overscanPresent > 0)
                {
                    int overscanAppropriate = BitstreamParser.ReadBits(1, data, ref position);
                    parameters.jx(overscanAppropriate);
                }
                int videoSignalPresent = BitstreamParser.ReadBits(1, data, ref position);
                parameters.jy(videoSignalPresent);
                if (videoSignalPresent > 0)
                {
                    int videoFormat = BitstreamParser.ReadBits(3, data, ref position);
                    parameters.jz(videoFormat);
                    int fullRange = BitstreamParser.ReadBits(1, data, ref position);
                    parameters.ka(fullRange);
                    int colourDescriptionPresent = BitstreamParser.ReadBits(1, data, ref position);
                    parameters.kb(colourDescriptionPresent);
                    if (colourDescriptionPresent > 0)
                    {
                        int colourPrimaries = BitstreamParser.ReadBits(8, data, ref position);
                        parameters.kc(colourPrimaries);
                        int transferCharacteristics = BitstreamParser.ReadBits(8, data, ref position);
                        parameters.kd(transferCharacteristics);
                        int matrixCoefficients = BitstreamParser.ReadBits(8, data, ref position);
                        parameters.ke(matrixCoefficients);
                    }
                }
                int chromaLocationPresent = BitstreamParser.ReadBits(1, data, ref position);
                parameters.kf(chromaLocationPresent);
                if (chromaLocationPresent > 0)
                {
                    int chromaTop = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                    parameters.kg(chromaTop);
                    int chromaBottom = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                    parameters.kh(chromaBottom);
                }
                int timingPresent = BitstreamParser.ReadBits(1, data, ref position);
                parameters.ki(timingPresent);
                if (timingPresent > 0)
                {
                    int unitsInTick = BitstreamParser.ReadBits(0x20, data, ref position);
                    parameters.kj(unitsInTick);
                    int timeScale = BitstreamParser.ReadBits(0x20, data, ref position);
                    parameters.kk(timeScale);
                    int fixedFrameRate = BitstreamParser.ReadBits(1, data, ref position);
                    parameters.kl(fixedFrameRate);
                }
                int hrdPresent = BitstreamParser.ReadBits(1, data, ref position);
                parameters.km(hrdPresent);
                if (hrdPresent > 0)
                {
                    int cpbCount = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                    parameters.kn(cpbCount);
                    if (cpbCount < 0 || cpbCount >= ((length * 8) - position))
                    {
                        return parameters;
                    }
                    int bitRateScale = BitstreamParser.ReadBits(4, data, ref position);
                    parameters.ko(bitRateScale);
                    int cpbSizeScale = BitstreamParser.ReadBits(4, data, ref position);
                    parameters.kp(cpbSizeScale);
                    int[] bitRates = new int[cpbCount + 1];
                    int[] cpbSizes = new int[cpbCount + 1];
                    int[] cbrFlags = new int[cpbCount + 1];
                    for (int k = 0; k <= cpbCount; k++)
                    {
                        bitRates[k] = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                        cpbSizes[k] = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
                        cbrFlags[k] = BitstreamParser.ReadBits(1, data, ref position);
                    }
                    parameters.ie(bitRates);
                    parameters.ig(cpbSizes);
                    parameters.ih(cbrFlags);
                    int initialDelayLength = BitstreamParser.ReadBits(5, data, ref position);
                    parameters.kq(initialDelayLength);
                    int removalDelayLength = BitstreamParser.ReadBits(5, data, ref position);
                    parameters.kr(removalDelayLength);
                    int outputDelayLength = BitstreamParser.ReadBits(5, data, ref position);
                    parameters.ks(outputDelayLength);
                    int timeOffsetLength = BitstreamParser.ReadBits(5, data, ref position);
                    parameters.kt(timeOffsetLength);
                }
            }
            parameters.ic(position <= (length * 8));
        }
        return parameters;
    }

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

    private static int ReadSignedExpGolomb(byte[] data, int length, ref int position)
    {
        int codeNum = BitstreamParser.ReadUnsignedExpGolomb(data, length, ref position);
        int value = int.Parse(System.Math.Round(System.Math.Ceiling((double)(((double)codeNum) / 2.0)), 0).ToString());
        if ((codeNum % 2) == 0)
        {
            value = -value;
        }
        return value;
    }

    private static void RemoveEmulationPrevention(byte[] data, ref int length)
    {
        int num = 0;
        int index = 0;
        byte[] buffer = null;
        int count = 0;
        buffer = data;
        count = length;
        for (num = 0; num < (count - 2); num++)
        {
            if (((buffer[num] + buffer[num + 1]) + (buffer[num + 2] ^ 3)) == 0)
            {
                for (index = num + 2; index < (count - 1); index++)
                {
                    buffer[index] = buffer[index + 1];
                }
                count--;
                num++;
            }
        }
        length = count;
    }
}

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

    internal Dictionary<string, object> ToMap()
    {
        Dictionary<string, object> dictionary = new Dictionary<string, object>();
        dictionary[ResourceStrings.GetString(-1150867525)] = this.Model.ToMap();
        dictionary[ResourceStrings.GetString(-1150869002)] = this.Report.ToDictionary();
        dictionary[ResourceStrings.GetString(-1150868996)] = this.SequenceParameterSet.ToDictionary();
        return dictionary;
    }
}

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

internal sealed class SequenceParameters
{
    internal byte FrameMbsOnly;
    internal byte Direct8x8;
    internal byte MbAdaptive;
    internal CropRegion Scaling;
    internal Coordinate Origin;
    internal int Level;
    internal int Profile;
    internal int ChromaFormat;
    internal int BitDepthLuma;
    internal int BitDepthChroma;
    internal int PocType;
    internal int RefFrames;
    internal int PicWidth;
    internal int PicHeight;
    internal int CropLeft;
    internal int CropRight;
    internal int CropTop;
    internal int CropBottom;
    internal int MaxFrameNum;
    internal uint TimeScale;
    internal uint UnitsInTick;
    internal int PocLsbBits;
    internal int LogMaxFrameNum;
    internal int RefFrameCount;
    internal int Qp;
    internal int Weighted;
    internal int Deblocking;
    internal int NumSlices;
    internal int SliceType;
    internal int Transform8x8;
    internal int Entropy;
    internal int Interlaced;
    internal int Constrained;

    internal SequenceParameters()
    {
        this.Origin = new Coordinate();
        this.Scaling = new CropRegion();
    }

    internal SequenceParameters Clone()
    {
        SequenceParameters copy = new SequenceParameters();
        copy.Origin.Width = this.Origin.Width;
        copy.Origin.Height = this.Origin.Height;
        copy.Level = this.Level;
        copy.Profile = this.Profile;
        copy.ChromaFormat = this.ChromaFormat;
        copy.BitDepthLuma = this.BitDepthLuma;
        copy.BitDepthChroma = this.BitDepthChroma;
        copy.PocType = this.PocType;
        copy.FrameMbsOnly = this.FrameMbsOnly;
        copy.Direct8x8 = this.Direct8x8;
        copy.MbAdaptive = this.MbAdaptive;
        copy.RefFrames = this.RefFrames;
        copy.PicWidth = this.PicWidth;
        copy.PicHeight = this.PicHeight;
        copy.CropLeft = this.CropLeft;
        copy.CropRight = this.CropRight;
        copy.CropTop = this.CropTop;
        copy.CropBottom = this.CropBottom;
        copy.Scaling.CropLeft = this.Scaling.CropLeft;
        copy.Scaling.CropRight = this.Scaling.CropRight;
        copy.Scaling.CropTop = this.Scaling.CropTop;
        copy.Scaling.CropBottom = this.Scaling.CropBottom;
        copy.MaxFrameNum = this.MaxFrameNum;
        copy.TimeScale = this.TimeScale;
        copy.UnitsInTick = this.UnitsInTick;
        copy.PocLsbBits = this.PocLsbBits;
        copy.LogMaxFrameNum = this.LogMaxFrameNum;
        copy.RefFrameCount = this.RefFrameCount;
        copy.Qp = this.Qp;
        copy.Weighted = this.Weighted;
        copy.Deblocking = this.Deblocking;
        copy.NumSlices = this.NumSlices;
        copy.SliceType = this.SliceType;
        copy.Transform8x8 = this.Transform8x8;
        copy.Entropy = this.Entropy;
        copy.Interlaced = this.Interlaced;
        copy.Constrained = this.Constrained;
        return copy;
    }

    internal Dictionary<string, object> ToValues()
    {
        Dictionary<string, object> dictionary = new Dictionary<string, object>();
        dictionary[ResourceStrings.GetString(-1150872321)] = this.Origin.AsDictionary();
        dictionary[ResourceStrings.GetString(-1150874610)] = this.Level;
        dictionary[ResourceStrings.GetString(-1150874579)] = this.Profile;
        dictionary[ResourceStrings.GetString(-1150872443)] = this.ChromaFormat;
        dictionary[ResourceStrings.GetString(-1150874163)] = this.BitDepthLuma;
        dictionary[ResourceStrings.GetString(-1150874150)] = this.BitDepthChroma;
        dictionary[ResourceStrings.GetString(-1150872385)] = this.PocType;
        dictionary[ResourceStrings.GetString(-1150874114)] = this.FrameMbsOnly;
        dictionary[ResourceStrings.GetString(-1150874217)] = this.Direct8x8;
        dictionary[ResourceStrings.GetString(-1150874199)] = this.MbAdaptive;
        dictionary[ResourceStrings.GetString(-1150874299)] = this.RefFrames;
        dictionary[ResourceStrings.GetString(-1150874270)] = this.PicWidth;
        dictionary[ResourceStrings.GetString(-1150874357)] = this.PicHeight;
        dictionary[ResourceStrings.GetString(-1150874319)] = this.CropLeft;
        dictionary[ResourceStrings.GetString(-1150876963)] = this.CropRight;
        dictionary[ResourceStrings.GetString(-1150876952)] = this.CropTop;
        dictionary[ResourceStrings.GetString(-1150877036)] = this.CropBottom;
        dictionary[ResourceStrings.GetString(-1150877006)] = this.Scaling.ToDictionary();
        dictionary[ResourceStrings.GetString(-1150877105)] = this.MaxFrameNum;
        dictionary[ResourceStrings.GetString(-1150877076)] = this.TimeScale;
        dictionary[ResourceStrings.GetString(-1150877184)] = this.UnitsInTick;
        dictionary[ResourceStrings.GetString(-1150877157)] = this.PocLsbBits;
        dictionary[ResourceStrings.GetString(-1150876735)] = this.LogMaxFrameNum;
        dictionary[ResourceStrings.GetString(-1150876695)] = this.RefFrameCount;
        dictionary[ResourceStrings.GetString(-1150872173)] = this.Qp;
        dictionary[ResourceStrings.GetString(-1150876781)] = this.Weighted;
        dictionary[ResourceStrings.GetString(-1150876750)] = this.Deblocking;
        dictionary[ResourceStrings.GetString(-1150876828)] = this.NumSlices;
        dictionary[ResourceStrings.GetString(-1150876928)] = this.SliceType;
        dictionary[ResourceStrings.GetString(-1150876883)] = this.Transform8x8;
        dictionary[ResourceStrings.GetString(-1150877489)] = this.Entropy;
        dictionary[ResourceStrings.GetString(-1150877457)] = this.Interlaced;
        dictionary[ResourceStrings.GetString(-1150877557)] = this.Constrained;
        return dictionary;
    }

    internal static ObjectMeta Compare(SequenceParameters left, SequenceParameters right)
    {
        ObjectMeta meta = new ObjectMeta();
        meta.SetFlag(true);
        ObjectMeta result = meta;
        if (((left == null) && (right == null)))
        {
            result.GetProperties()[ResourceStrings.GetString(-1150877527)] = null;
        }
        else if (((left != null) && (right != null)))
        {
            if (!Coordinate.AreEqual(left.Origin, right.Origin))
            {
                result.GetProperties()[ResourceStrings.GetString(-1150877629)] = string.Format(ResourceStrings.GetString(-1150867032), left.Origin, right.Origin);
            }
            if (left.Level != right.Level)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150877614)] = string.Format(ResourceStrings.GetString(-1150867032), left.Level, right.Level);
            }
            if (left.Profile != right.Profile)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150877574)] = string.Format(ResourceStrings.GetString(-1150867032), left.Profile, right.Profile);
            }
            if (left.ChromaFormat != right.ChromaFormat)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150877661)] = string.Format(ResourceStrings.GetString(-1150867032), left.ChromaFormat, right.ChromaFormat);
            }
            if (left.BitDepthLuma != right.BitDepthLuma)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150877225)] = string.Format(ResourceStrings.GetString(-1150867032), left.BitDepthLuma, right.BitDepthLuma);
            }
            if (left.BitDepthChroma != right.BitDepthChroma)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150877203)] = string.Format(ResourceStrings.GetString(-1150867032), left.BitDepthChroma, right.BitDepthChroma);
            }
            if (left.PocType != right.PocType)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150877302)] = string.Format(ResourceStrings.GetString(-1150867032), left.PocType, right.PocType);
            }
            if (left.FrameMbsOnly != right.FrameMbsOnly)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150877251)] = string.Format(ResourceStrings.GetString(-1150867032), left.FrameMbsOnly, right.FrameMbsOnly);
            }
            if (left.Direct8x8 != right.Direct8x8)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150877345)] = string.Format(ResourceStrings.GetString(-1150867032), left.Direct8x8, right.Direct8x8);
            }
            if (left.MbAdaptive != right.MbAdaptive)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150877318)] = string.Format(ResourceStrings.GetString(-1150867032), left.MbAdaptive, right.MbAdaptive);
            }
            if (left.RefFrames != right.RefFrames)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150877409)] = string.Format(ResourceStrings.GetString(-1150867032), left.RefFrames, right.RefFrames);
            }
            if (left.PicWidth != right.PicWidth)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150875963)] = string.Format(ResourceStrings.GetString(-1150867032), left.PicWidth, right.PicWidth);
            }
            if (left.PicHeight != right.PicHeight)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150875913)] = string.Format(ResourceStrings.GetString(-1150867032), left.PicHeight, right.PicHeight);
            }
            if (left.CropLeft != right.CropLeft)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150875994)] = string.Format(ResourceStrings.GetString(-1150867032), left.CropLeft, right.CropLeft);
            }
            if (left.CropRight != right.CropRight)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876085)] = string.Format(ResourceStrings.GetString(-1150867032), left.CropRight, right.CropRight);
            }
            if (left.CropTop != right.CropTop)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876049)] = string.Format(ResourceStrings.GetString(-1150867032), left.CropTop, right.CropTop);
            }
            if (left.CropBottom != right.CropBottom)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876140)] = string.Format(ResourceStrings.GetString(-1150867032), left.CropBottom, right.CropBottom);
            }
            if (!CropRegion.AreEqual(left.Scaling, right.Scaling))
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876101)] = string.Format(ResourceStrings.GetString(-1150867032), left.Scaling, right.Scaling);
            }
            if (left.MaxFrameNum != right.MaxFrameNum)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150875695)] = string.Format(ResourceStrings.GetString(-1150867032), left.MaxFrameNum, right.MaxFrameNum);
            }
            if (left.TimeScale != right.TimeScale)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150875769)] = string.Format(ResourceStrings.GetString(-1150867032), left.TimeScale, right.TimeScale);
            }
            if (left.UnitsInTick != right.UnitsInTick)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150875740)] = string.Format(ResourceStrings.GetString(-1150867032), left.UnitsInTick, right.UnitsInTick);
            }
            if (left.PocLsbBits != right.PocLsbBits)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150875720)] = string.Format(ResourceStrings.GetString(-1150867032), left.PocLsbBits, right.PocLsbBits);
            }
            if (left.LogMaxFrameNum != right.LogMaxFrameNum)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150875785)] = string.Format(ResourceStrings.GetString(-1150867032), left.LogMaxFrameNum, right.LogMaxFrameNum);
            }
            if (left.RefFrameCount != right.RefFrameCount)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150875880)] = string.Format(ResourceStrings.GetString(-1150867032), left.RefFrameCount, right.RefFrameCount);
            }
            if (left.Qp != right.Qp)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876469)] = string.Format(ResourceStrings.GetString(-1150867032), left.Qp, right.Qp);
            }
            if (left.Weighted != right.Weighted)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876429)] = string.Format(ResourceStrings.GetString(-1150867032), left.Weighted, right.Weighted);
            }
            if (left.Deblocking != right.Deblocking)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876517)] = string.Format(ResourceStrings.GetString(-1150867032), left.Deblocking, right.Deblocking);
            }
            if (left.NumSlices != right.NumSlices)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876586)] = string.Format(ResourceStrings.GetString(-1150867032), left.NumSlices, right.NumSlices);
            }
            if (left.SliceType != right.SliceType)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876549)] = string.Format(ResourceStrings.GetString(-1150867032), left.SliceType, right.SliceType);
            }
            if (left.Transform8x8 != right.Transform8x8)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876639)] = string.Format(ResourceStrings.GetString(-1150867032), left.Transform8x8, right.Transform8x8);
            }
            if (left.Entropy != right.Entropy)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876212)] = string.Format(ResourceStrings.GetString(-1150867032), left.Entropy, right.Entropy);
            }
            if (left.Interlaced != right.Interlaced)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876171)] = string.Format(ResourceStrings.GetString(-1150867032), left.Interlaced, right.Interlaced);
            }
            if (left.Constrained != right.Constrained)
            {
                result.GetProperties()[ResourceStrings.GetString(-1150876262)] = string.Format(ResourceStrings.GetString(-1150867032), left.Constrained, right.Constrained);
            }
        }
        else
        {
            result.GetProperties()[ResourceStrings.GetString(-1150876351)] = null;
        }
        result.SetFlag((result.GetProperties().Count <= 0));
        return result;
    }
}

internal sealed class ProcessIdentity
{
    private int processId;
    private int threadId;
    private string name;
    private string[] arguments;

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
                        this.SetArguments(new string[parts.Length - 3]);
                        System.Array.Copy(parts, 3, this.GetArguments(), 0, this.GetArguments().Length);
                    }
                }
            }
            else if (useCurrent)
            {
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

public sealed class ResourceHandle : NativeBuffer
{
    private string mode;

    public ResourceHandle(string name)
    {
        this.tag = name;
        this.mode = ResourceStrings.GetString(-1150846260);
        this.capacity = 0x7fffffff;
    }

    public ResourceHandle(string name, string mode)
    {
        this.tag = name;
        this.mode = mode;
        this.capacity = 0x7fffffff;
    }

    public override void Reset()
    {
        this.ThrowIfDisposed();
        BufferIo.mr(this.buffer);
    }

    public override void Load()
    {
        this.ThrowIfDisposed();
        this.buffer = BufferIo.mq(this.tag, this.mode);
    }

    public bool TryLoad()
    {
        this.ThrowIfDisposed();
        return BufferIo.mq(this.tag, this.mode, out this.buffer);
    }

    ~ResourceHandle()
    {
        this.ReleaseResources(false);
    }
}
