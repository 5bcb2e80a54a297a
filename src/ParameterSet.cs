/// <summary>
/// The H.264 sequence parameter set as BitstreamParser.ParseSequenceParameterSet reads it, field
/// by field, through the setters it calls.
/// </summary>
internal sealed class ParameterSet
{
    /// <summary>
    /// Each int field reads 0 on a new instance until its setter runs, so a 0 may be a value that
    /// was set or a field that was never reached.
    /// </summary>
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
    /// <summary>
    /// Null until SetScalingListFlags runs; it then holds the caller's array itself, so later
    /// writes to that array show here.
    /// </summary>
    internal int[] ScalingListFlags;
    internal int Log2MaxFrameNum;
    internal int PocType;
    internal int Log2MaxPocLsb;
    internal int DeltaPicOrderAlwaysZero;
    internal int OffsetForNonRefPic;
    internal int OffsetForTopToBottomField;
    internal int PocCycleLength;
    /// <summary>
    /// Null until set; nothing in this class ties its length to PocCycleLength.
    /// </summary>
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
    /// <summary>
    /// BitRates, CpbSizes and CbrFlags are separate arrays, each null until set. This class checks
    /// their lengths neither against each other nor against CpbCountMinus1.
    /// </summary>
    internal int[] BitRates;
    internal int[] CpbSizes;
    internal int[] CbrFlags;
    internal int InitialCpbRemovalDelayLength;
    internal int CpbRemovalDelayLength;
    internal int DpbOutputDelayLength;
    internal int TimeOffsetLength;
    /// <summary>
    /// False on a new instance and changed only by SetIsParsed or by direct assignment. The int
    /// fields carry no marker of their own, so this is the one field that records whether
    /// SetIsParsed(true) was called.
    /// </summary>
    internal bool IsParsed;

    /// <summary>
    /// Every setter assigns its argument with no check or conversion, so SetBitDepthLuma(-1) stores
    /// -1. The fields are internal, so they can also be written without the setters.
    /// </summary>
    internal void SetKind(int value) { this.Kind = value; }
    internal void SetLength(int value) { this.Length = value; }
    internal void SetForbiddenBit(int value) { this.ForbiddenBit = value; }
    internal void SetReferenceIdc(int value) { this.ReferenceIdc = value; }
    internal void SetUnitType(int value) { this.UnitType = value; }
    internal void SetProfileIdc(int value) { this.ProfileIdc = value; }
    internal void SetConstraint0(int value) { this.Constraint0 = value; }
    internal void SetConstraint1(int value) { this.Constraint1 = value; }
    internal void SetConstraint2(int value) { this.Constraint2 = value; }
    internal void SetConstraint3(int value) { this.Constraint3 = value; }
    internal void SetReservedBits(int value) { this.ReservedBits = value; }
    internal void SetLevelIdc(int value) { this.LevelIdc = value; }
    internal void SetSetId(int value) { this.SetId = value; }
    internal void SetChromaFormat(int value) { this.ChromaFormat = value; }
    internal void SetSeparateColourPlane(int value) { this.SeparateColourPlane = value; }
    internal void SetBitDepthLuma(int value) { this.BitDepthLuma = value; }
    internal void SetBitDepthChroma(int value) { this.BitDepthChroma = value; }
    internal void SetTransformBypass(int value) { this.TransformBypass = value; }
    internal void SetScalingMatrixPresent(int value) { this.ScalingMatrixPresent = value; }
    /// <summary>
    /// Keeps the reference, not a copy; passing null sets the field back to null.
    /// </summary>
    internal void SetScalingListFlags(int[] value) { this.ScalingListFlags = value; }
    internal void SetLog2MaxFrameNum(int value) { this.Log2MaxFrameNum = value; }
    internal void SetPocType(int value) { this.PocType = value; }
    internal void SetLog2MaxPocLsb(int value) { this.Log2MaxPocLsb = value; }
    internal void SetDeltaPicOrderAlwaysZero(int value) { this.DeltaPicOrderAlwaysZero = value; }
    internal void SetOffsetForNonRefPic(int value) { this.OffsetForNonRefPic = value; }
    internal void SetOffsetForTopToBottomField(int value) { this.OffsetForTopToBottomField = value; }
    internal void SetPocCycleLength(int value) { this.PocCycleLength = value; }
    /// <summary>
    /// As with SetScalingListFlags, the array is shared with the caller rather than copied.
    /// </summary>
    internal void SetOffsetForRefFrame(int[] value) { this.OffsetForRefFrame = value; }
    internal void SetMaxRefFrames(int value) { this.MaxRefFrames = value; }
    internal void SetGapsInFrameNumAllowed(int value) { this.GapsInFrameNumAllowed = value; }
    internal void SetWidthInMbs(int value) { this.WidthInMbs = value; }
    internal void SetHeightInMapUnits(int value) { this.HeightInMapUnits = value; }
    internal void SetFrameMbsOnly(int value) { this.FrameMbsOnly = value; }
    internal void SetMbAdaptive(int value) { this.MbAdaptive = value; }
    internal void SetDirect8x8Inference(int value) { this.Direct8x8Inference = value; }
    internal void SetCroppingPresent(int value) { this.CroppingPresent = value; }
    internal void SetCropLeft(int value) { this.CropLeft = value; }
    internal void SetCropRight(int value) { this.CropRight = value; }
    internal void SetCropTop(int value) { this.CropTop = value; }
    internal void SetCropBottom(int value) { this.CropBottom = value; }
    internal void SetVuiPresent(int value) { this.VuiPresent = value; }
    internal void SetAspectRatioPresent(int value) { this.AspectRatioPresent = value; }
    internal void SetAspectRatioIdc(int value) { this.AspectRatioIdc = value; }
    internal void SetSarWidth(int value) { this.SarWidth = value; }
    internal void SetSarHeight(int value) { this.SarHeight = value; }
    internal void SetOverscanPresent(int value) { this.OverscanPresent = value; }
    internal void SetOverscanAppropriate(int value) { this.OverscanAppropriate = value; }
    internal void SetVideoSignalTypePresent(int value) { this.VideoSignalTypePresent = value; }
    internal void SetVideoFormat(int value) { this.VideoFormat = value; }
    internal void SetFullRange(int value) { this.FullRange = value; }
    internal void SetColourDescriptionPresent(int value) { this.ColourDescriptionPresent = value; }
    internal void SetColourPrimaries(int value) { this.ColourPrimaries = value; }
    internal void SetTransferCharacteristics(int value) { this.TransferCharacteristics = value; }
    internal void SetMatrixCoefficients(int value) { this.MatrixCoefficients = value; }
    internal void SetChromaLocationPresent(int value) { this.ChromaLocationPresent = value; }
    internal void SetChromaTop(int value) { this.ChromaTop = value; }
    internal void SetChromaBottom(int value) { this.ChromaBottom = value; }
    internal void SetTimingInfoPresent(int value) { this.TimingInfoPresent = value; }
    internal void SetNumUnitsInTick(int value) { this.NumUnitsInTick = value; }
    internal void SetTimeScale(int value) { this.TimeScale = value; }
    internal void SetFixedFrameRate(int value) { this.FixedFrameRate = value; }
    internal void SetHrdPresent(int value) { this.HrdPresent = value; }
    internal void SetCpbCountMinus1(int value) { this.CpbCountMinus1 = value; }
    internal void SetBitRateScale(int value) { this.BitRateScale = value; }
    internal void SetCpbSizeScale(int value) { this.CpbSizeScale = value; }
    /// <summary>
    /// Each of these three setters stores only its own array and leaves the other two as they were,
    /// so the three can come from different calls.
    /// </summary>
    internal void SetBitRates(int[] value) { this.BitRates = value; }
    internal void SetCpbSizes(int[] value) { this.CpbSizes = value; }
    internal void SetCbrFlags(int[] value) { this.CbrFlags = value; }
    internal void SetInitialCpbRemovalDelayLength(int value) { this.InitialCpbRemovalDelayLength = value; }
    internal void SetCpbRemovalDelayLength(int value) { this.CpbRemovalDelayLength = value; }
    internal void SetDpbOutputDelayLength(int value) { this.DpbOutputDelayLength = value; }
    internal void SetTimeOffsetLength(int value) { this.TimeOffsetLength = value; }
    /// <summary>
    /// Accepts false as well, so a filled instance can be marked unparsed again without clearing
    /// any field.
    /// </summary>
    internal void SetIsParsed(bool value) { this.IsParsed = value; }
}
