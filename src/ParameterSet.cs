/// <summary>
/// The H.264 sequence parameter set as BitstreamParser.ParseSequenceParameterSet reads it, field
/// by field, through the setters it calls.
/// </summary>
internal sealed class ParameterSet
{
    internal int Kind;
    internal int Length;
    internal int ForbiddenBit;
    internal int ReferenceIdc;
    internal int UnitType;
    internal int ProfileIdc;
    internal int Constraint0;
    internal int Constraint1;
    internal int Constraint2;
    internal int Constraint3;
    internal int ReservedBits;
    internal int LevelIdc;
    internal int SetId;
    internal int ChromaFormat;
    internal int SeparateColourPlane;
    internal int BitDepthLuma;
    internal int BitDepthChroma;
    internal int TransformBypass;
    internal int ScalingMatrixPresent;
    internal int[] ScalingListFlags;
    internal int Log2MaxFrameNum;
    internal int PocType;
    internal int Log2MaxPocLsb;
    internal int DeltaPicOrderAlwaysZero;
    internal int OffsetForNonRefPic;
    internal int OffsetForTopToBottomField;
    internal int PocCycleLength;
    internal int[] OffsetForRefFrame;
    internal int MaxRefFrames;
    internal int GapsInFrameNumAllowed;
    internal int WidthInMbs;
    internal int HeightInMapUnits;
    internal int FrameMbsOnly;
    internal int MbAdaptive;
    internal int Direct8x8Inference;
    internal int CroppingPresent;
    internal int CropLeft;
    internal int CropRight;
    internal int CropTop;
    internal int CropBottom;
    internal int VuiPresent;
    internal int AspectRatioPresent;
    internal int AspectRatioIdc;
    internal int SarWidth;
    internal int SarHeight;
    internal int OverscanPresent;
    internal int OverscanAppropriate;
    internal int VideoSignalTypePresent;
    internal int VideoFormat;
    internal int FullRange;
    internal int ColourDescriptionPresent;
    internal int ColourPrimaries;
    internal int TransferCharacteristics;
    internal int MatrixCoefficients;
    internal int ChromaLocationPresent;
    internal int ChromaTop;
    internal int ChromaBottom;
    internal int TimingInfoPresent;
    internal int NumUnitsInTick;
    internal int TimeScale;
    internal int FixedFrameRate;
    internal int HrdPresent;
    internal int CpbCountMinus1;
    internal int BitRateScale;
    internal int CpbSizeScale;
    internal int[] BitRates;
    internal int[] CpbSizes;
    internal int[] CbrFlags;
    internal int InitialCpbRemovalDelayLength;
    internal int CpbRemovalDelayLength;
    internal int DpbOutputDelayLength;
    internal int TimeOffsetLength;
    internal bool IsParsed;

    internal void ic(int value) { this.Kind = value; }
    internal void id(int value) { this.Length = value; }
    internal void ie(int value) { this.ForbiddenBit = value; }
    internal void ig(int value) { this.ReferenceIdc = value; }
    internal void ih(int value) { this.UnitType = value; }
    internal void ii(int value) { this.ProfileIdc = value; }
    internal void ij(int value) { this.Constraint0 = value; }
    internal void ik(int value) { this.Constraint1 = value; }
    internal void il(int value) { this.Constraint2 = value; }
    internal void im(int value) { this.Constraint3 = value; }
    internal void io(int value) { this.ReservedBits = value; }
    internal void ip(int value) { this.LevelIdc = value; }
    internal void iq(int value) { this.SetId = value; }
    internal void ir(int value) { this.ChromaFormat = value; }
    internal void it(int value) { this.SeparateColourPlane = value; }
    internal void iu(int value) { this.BitDepthLuma = value; }
    internal void iv(int value) { this.BitDepthChroma = value; }
    internal void iw(int value) { this.TransformBypass = value; }
    internal void ix(int value) { this.ScalingMatrixPresent = value; }
    internal void ic(int[] value) { this.ScalingListFlags = value; }
    internal void iy(int value) { this.Log2MaxFrameNum = value; }
    internal void iz(int value) { this.PocType = value; }
    internal void ja(int value) { this.Log2MaxPocLsb = value; }
    internal void jb(int value) { this.DeltaPicOrderAlwaysZero = value; }
    internal void jc(int value) { this.OffsetForNonRefPic = value; }
    internal void jd(int value) { this.OffsetForTopToBottomField = value; }
    internal void je(int value) { this.PocCycleLength = value; }
    internal void id(int[] value) { this.OffsetForRefFrame = value; }
    internal void jf(int value) { this.MaxRefFrames = value; }
    internal void jg(int value) { this.GapsInFrameNumAllowed = value; }
    internal void jh(int value) { this.WidthInMbs = value; }
    internal void ji(int value) { this.HeightInMapUnits = value; }
    internal void jj(int value) { this.FrameMbsOnly = value; }
    internal void jk(int value) { this.MbAdaptive = value; }
    internal void jl(int value) { this.Direct8x8Inference = value; }
    internal void jm(int value) { this.CroppingPresent = value; }
    internal void jn(int value) { this.CropLeft = value; }
    internal void jo(int value) { this.CropRight = value; }
    internal void jp(int value) { this.CropTop = value; }
    internal void jq(int value) { this.CropBottom = value; }
    internal void jr(int value) { this.VuiPresent = value; }
    internal void js(int value) { this.AspectRatioPresent = value; }
    internal void jt(int value) { this.AspectRatioIdc = value; }
    internal void ju(int value) { this.SarWidth = value; }
    internal void jv(int value) { this.SarHeight = value; }
    internal void jw(int value) { this.OverscanPresent = value; }
    internal void jx(int value) { this.OverscanAppropriate = value; }
    internal void jy(int value) { this.VideoSignalTypePresent = value; }
    internal void jz(int value) { this.VideoFormat = value; }
    internal void ka(int value) { this.FullRange = value; }
    internal void kb(int value) { this.ColourDescriptionPresent = value; }
    internal void kc(int value) { this.ColourPrimaries = value; }
    internal void kd(int value) { this.TransferCharacteristics = value; }
    internal void ke(int value) { this.MatrixCoefficients = value; }
    internal void kf(int value) { this.ChromaLocationPresent = value; }
    internal void kg(int value) { this.ChromaTop = value; }
    internal void kh(int value) { this.ChromaBottom = value; }
    internal void ki(int value) { this.TimingInfoPresent = value; }
    internal void kj(int value) { this.NumUnitsInTick = value; }
    internal void kk(int value) { this.TimeScale = value; }
    internal void kl(int value) { this.FixedFrameRate = value; }
    internal void km(int value) { this.HrdPresent = value; }
    internal void kn(int value) { this.CpbCountMinus1 = value; }
    internal void ko(int value) { this.BitRateScale = value; }
    internal void kp(int value) { this.CpbSizeScale = value; }
    internal void ie(int[] value) { this.BitRates = value; }
    internal void ig(int[] value) { this.CpbSizes = value; }
    internal void ih(int[] value) { this.CbrFlags = value; }
    internal void kq(int value) { this.InitialCpbRemovalDelayLength = value; }
    internal void kr(int value) { this.CpbRemovalDelayLength = value; }
    internal void ks(int value) { this.DpbOutputDelayLength = value; }
    internal void kt(int value) { this.TimeOffsetLength = value; }
    internal void ic(bool value) { this.IsParsed = value; }
}
