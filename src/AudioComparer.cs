/*
 * Holds the values of one parsed sequence parameter set in plain fields and compares two such
 * sets. ToDictionary snapshots every field under its own name. Compare walks the same fields in
 * the same order and writes into an ObjectMeta a key for each field that differs, so its keys line
 * up with ToDictionary's. The recorded keys are then checked against the caller's list of
 * properties allowed to change, and the ObjectMeta flag is set from that check.
 */
using System.Collections.Generic;

/// <summary>
/// The H.264 sequence parameter set as NalParameterParser fills it, and its comparison.
/// </summary>
internal sealed class AudioComparer
{
    /// <summary>
    /// Compare runs its field checks only when this is true on both sides. If either side is false,
    /// the result gets the haveFromCol1Value key and no field keys at all.
    /// </summary>
    internal bool IsParsed;
    /// <summary>
    /// A difference in this value alone records no key, so two parsed sets that differ only here
    /// come back with the flag true.
    /// </summary>
    internal int ParseError;
    internal uint SpsId;
    internal int ProfileIdc;
    internal int ConstraintFlags;
    internal int LevelIdc;
    internal int ChromaFormatIdc;
    internal int SeparateColourPlane;
    internal int LumaBitDepth;
    internal int ChromaBitDepth;
    internal int TransformBypass;
    internal int ScalingMatrixPresent;
    internal int Log2MaxFrameNum;
    internal int PocType;
    internal int Log2MaxPocLsb;
    internal int DeltaPicOrderAlwaysZero;
    internal int OffsetForNonRefPic;
    internal int OffsetForTopToBottomField;
    internal int PocCycleLength;
    /// <summary>
    /// Each instance allocates this with 256 entries, so it is never null unless replaced. Compare
    /// checks it as a whole through ScalingMatrix.ArraysEqual rather than entry by entry.
    /// </summary>
    internal int[] OffsetForRefFrame = new int[256];
    internal int RefFrameCount;
    internal int GapsInFrameNumAllowed;
    internal int MbWidth;
    internal int MbHeight;
    internal int FrameMbsOnly;
    internal int MbAff;
    internal int Direct8x8Inference;
    internal int CropFlag;
    internal int CropLeft;
    internal int CropRight;
    internal int CropTop;
    internal int CropBottom;
    internal int VuiPresent;
    /// <summary>
    /// Created with each instance, so ToDictionary's AsDictionary call and Compare's
    /// Coordinate.AreEqual have an object to work on unless the field is replaced.
    /// </summary>
    internal Coordinate SampleAspectRatio = new Coordinate();
    internal int VideoSignalTypePresent;
    internal int FullRange;
    internal int ColourDescriptionPresent;
    /// <summary>
    /// The three enum fields are stored as ints in ToDictionary. In Compare's change strings they
    /// are formatted through the enum's ToString instead.
    /// </summary>
    internal ColorPrimaries Primaries;
    internal TransferCharacteristics Transfer;
    internal ColorSpace MatrixCoefficients;
    internal int TimingInfoPresent;
    internal uint NumUnitsInTick;
    internal uint TimeScale;
    internal int FixedFrameRate;
    internal int NalHrdPresent;
    internal int VclHrdPresent;
    internal int CpbCount;
    internal int InitialCpbRemovalDelayLength;
    internal int CpbRemovalDelayLength;
    internal int DpbOutputDelayLength;
    internal int TimeOffsetLength;
    internal int PicStructPresent;
    internal int BitstreamRestriction;
    internal int NumReorderFrames;

    /// <summary>
    /// Keyed by field name; Compare records changes under the same names.
    /// </summary>
    internal Dictionary<string, object> ToDictionary()
    {
        // Builds a new dictionary on each call. Value-type fields are copied at the moment of the
        // call, but OffsetForRefFrame goes in as the same array reference, so later writes to that
        // array show through the dictionary. IsParsed and ParseError are included here even though
        // Compare never records them.
        return new Dictionary<string, object>()
        {
            {"IsParsed", this.IsParsed},
            {"ParseError", this.ParseError},
            {"SpsId", this.SpsId},
            {"ProfileIdc", this.ProfileIdc},
            {"ConstraintFlags", this.ConstraintFlags},
            {"LevelIdc", this.LevelIdc},
            {"ChromaFormatIdc", this.ChromaFormatIdc},
            {"SeparateColourPlane", this.SeparateColourPlane},
            {"LumaBitDepth", this.LumaBitDepth},
            {"ChromaBitDepth", this.ChromaBitDepth},
            {"TransformBypass", this.TransformBypass},
            {"ScalingMatrixPresent", this.ScalingMatrixPresent},
            {"Log2MaxFrameNum", this.Log2MaxFrameNum},
            {"PocType", this.PocType},
            {"Log2MaxPocLsb", this.Log2MaxPocLsb},
            {"DeltaPicOrderAlwaysZero", this.DeltaPicOrderAlwaysZero},
            {"OffsetForNonRefPic", this.OffsetForNonRefPic},
            {"OffsetForTopToBottomField", this.OffsetForTopToBottomField},
            {"PocCycleLength", this.PocCycleLength},
            {"OffsetForRefFrame", this.OffsetForRefFrame},
            {"RefFrameCount", this.RefFrameCount},
            {"GapsInFrameNumAllowed", this.GapsInFrameNumAllowed},
            {"MbWidth", this.MbWidth},
            {"MbHeight", this.MbHeight},
            {"FrameMbsOnly", this.FrameMbsOnly},
            {"MbAff", this.MbAff},
            {"Direct8x8Inference", this.Direct8x8Inference},
            {"CropFlag", this.CropFlag},
            {"CropLeft", this.CropLeft},
            {"CropRight", this.CropRight},
            {"CropTop", this.CropTop},
            {"CropBottom", this.CropBottom},
            {"VuiPresent", this.VuiPresent},
            {"SampleAspectRatio", this.SampleAspectRatio.AsDictionary()},
            {"VideoSignalTypePresent", this.VideoSignalTypePresent},
            {"FullRange", this.FullRange},
            {"ColourDescriptionPresent", this.ColourDescriptionPresent},
            {"Primaries", (int)this.Primaries},
            {"Transfer", (int)this.Transfer},
            {"MatrixCoefficients", (int)this.MatrixCoefficients},
            {"TimingInfoPresent", this.TimingInfoPresent},
            {"NumUnitsInTick", this.NumUnitsInTick},
            {"TimeScale", this.TimeScale},
            {"FixedFrameRate", this.FixedFrameRate},
            {"NalHrdPresent", this.NalHrdPresent},
            {"VclHrdPresent", this.VclHrdPresent},
            {"CpbCount", this.CpbCount},
            {"InitialCpbRemovalDelayLength", this.InitialCpbRemovalDelayLength},
            {"CpbRemovalDelayLength", this.CpbRemovalDelayLength},
            {"DpbOutputDelayLength", this.DpbOutputDelayLength},
            {"TimeOffsetLength", this.TimeOffsetLength},
            {"PicStructPresent", this.PicStructPresent},
            {"BitstreamRestriction", this.BitstreamRestriction},
            {"NumReorderFrames", this.NumReorderFrames}
        };
    }

    /// <summary>
    /// ConfigState.Compare's rules: the flag is true when nothing changed, or when every recorded
    /// key is in allowedModifiedProperties (a null or empty list allows none). Two null sets, one
    /// null set, or a set not parsed on either side are recorded under marker keys instead.
    /// IsParsed and ParseError are never compared.
    /// </summary>
    internal static ObjectMeta Compare(AudioComparer previous, AudioComparer current, List<string> allowedModifiedProperties)
    {
        // The flag starts true and is recomputed below only when at least one key was recorded.
        // Two parsed sets with no differences therefore return true with an empty dictionary.
        var objInfo = new ObjectMeta();
        objInfo.SetFlag(true);
        // The branches are tested in this order: both null, then both present, then exactly one
        // null. Only the both-present, both-parsed path can end with no keys recorded.
        if (null == previous && null == current)
        {
            // The marker keys carry null values. Only their presence matters, because the check
            // below looks at keys and never at values.
            objInfo.GetProperties()["accumulatePropertys"] = null;
        }
        else if (null != previous && null != current)
        {
            // Both objects exist from here on, so their fields are read without null checks.
            if (previous.IsParsed && current.IsParsed)
            {
                // Each check that finds a difference stores a string built from the previous value
                // and then the current one, under the field's own name, which is the same name
                // ToDictionary uses. For example, SpsId 0 before and 1 after stores the format
                // with 0 in the first slot and 1 in the second.
                if (previous.SpsId != current.SpsId)
                {
                    objInfo.GetProperties()["SpsId"] = string.Format("原值:[{0}] 新值:[{1}]", previous.SpsId, current.SpsId);
                }
                if (previous.ProfileIdc != current.ProfileIdc)
                {
                    objInfo.GetProperties()["ProfileIdc"] = string.Format("原值:[{0}] 新值:[{1}]", previous.ProfileIdc, current.ProfileIdc);
                }
                if (previous.ConstraintFlags != current.ConstraintFlags)
                {
                    objInfo.GetProperties()["ConstraintFlags"] = string.Format("原值:[{0}] 新值:[{1}]", previous.ConstraintFlags, current.ConstraintFlags);
                }
                if (previous.LevelIdc != current.LevelIdc)
                {
                    objInfo.GetProperties()["LevelIdc"] = string.Format("原值:[{0}] 新值:[{1}]", previous.LevelIdc, current.LevelIdc);
                }
                if (previous.ChromaFormatIdc != current.ChromaFormatIdc)
                {
                    objInfo.GetProperties()["ChromaFormatIdc"] = string.Format("原值:[{0}] 新值:[{1}]", previous.ChromaFormatIdc, current.ChromaFormatIdc);
                }
                if (previous.SeparateColourPlane != current.SeparateColourPlane)
                {
                    objInfo.GetProperties()["SeparateColourPlane"] = string.Format("原值:[{0}] 新值:[{1}]", previous.SeparateColourPlane, current.SeparateColourPlane);
                }
                if (previous.LumaBitDepth != current.LumaBitDepth)
                {
                    objInfo.GetProperties()["LumaBitDepth"] = string.Format("原值:[{0}] 新值:[{1}]", previous.LumaBitDepth, current.LumaBitDepth);
                }
                if (previous.ChromaBitDepth != current.ChromaBitDepth)
                {
                    objInfo.GetProperties()["ChromaBitDepth"] = string.Format("原值:[{0}] 新值:[{1}]", previous.ChromaBitDepth, current.ChromaBitDepth);
                }
                if (previous.TransformBypass != current.TransformBypass)
                {
                    objInfo.GetProperties()["TransformBypass"] = string.Format("原值:[{0}] 新值:[{1}]", previous.TransformBypass, current.TransformBypass);
                }
                if (previous.ScalingMatrixPresent != current.ScalingMatrixPresent)
                {
                    objInfo.GetProperties()["ScalingMatrixPresent"] = string.Format("原值:[{0}] 新值:[{1}]", previous.ScalingMatrixPresent, current.ScalingMatrixPresent);
                }
                if (previous.Log2MaxFrameNum != current.Log2MaxFrameNum)
                {
                    objInfo.GetProperties()["Log2MaxFrameNum"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Log2MaxFrameNum, current.Log2MaxFrameNum);
                }
                if (previous.PocType != current.PocType)
                {
                    objInfo.GetProperties()["PocType"] = string.Format("原值:[{0}] 新值:[{1}]", previous.PocType, current.PocType);
                }
                if (previous.Log2MaxPocLsb != current.Log2MaxPocLsb)
                {
                    objInfo.GetProperties()["Log2MaxPocLsb"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Log2MaxPocLsb, current.Log2MaxPocLsb);
                }
                if (previous.DeltaPicOrderAlwaysZero != current.DeltaPicOrderAlwaysZero)
                {
                    objInfo.GetProperties()["DeltaPicOrderAlwaysZero"] = string.Format("原值:[{0}] 新值:[{1}]", previous.DeltaPicOrderAlwaysZero, current.DeltaPicOrderAlwaysZero);
                }
                if (previous.OffsetForNonRefPic != current.OffsetForNonRefPic)
                {
                    objInfo.GetProperties()["OffsetForNonRefPic"] = string.Format("原值:[{0}] 新值:[{1}]", previous.OffsetForNonRefPic, current.OffsetForNonRefPic);
                }
                if (previous.OffsetForTopToBottomField != current.OffsetForTopToBottomField)
                {
                    objInfo.GetProperties()["OffsetForTopToBottomField"] = string.Format("原值:[{0}] 新值:[{1}]", previous.OffsetForTopToBottomField, current.OffsetForTopToBottomField);
                }
                if (previous.PocCycleLength != current.PocCycleLength)
                {
                    objInfo.GetProperties()["PocCycleLength"] = string.Format("原值:[{0}] 新值:[{1}]", previous.PocCycleLength, current.PocCycleLength);
                }
                // Both slots are filled with empty strings here, so a change in this array is
                // recorded by its key alone, without its contents.
                if (!ScalingMatrix.ArraysEqual(previous.OffsetForRefFrame, current.OffsetForRefFrame))
                {
                    objInfo.GetProperties()["OffsetForRefFrame"] = string.Format("原值:[{0}] 新值:[{1}]", string.Empty, string.Empty);
                }
                if (previous.RefFrameCount != current.RefFrameCount)
                {
                    objInfo.GetProperties()["RefFrameCount"] = string.Format("原值:[{0}] 新值:[{1}]", previous.RefFrameCount, current.RefFrameCount);
                }
                if (previous.GapsInFrameNumAllowed != current.GapsInFrameNumAllowed)
                {
                    objInfo.GetProperties()["GapsInFrameNumAllowed"] = string.Format("原值:[{0}] 新值:[{1}]", previous.GapsInFrameNumAllowed, current.GapsInFrameNumAllowed);
                }
                if (previous.MbWidth != current.MbWidth)
                {
                    objInfo.GetProperties()["MbWidth"] = string.Format("原值:[{0}] 新值:[{1}]", previous.MbWidth, current.MbWidth);
                }
                if (previous.MbHeight != current.MbHeight)
                {
                    objInfo.GetProperties()["MbHeight"] = string.Format("原值:[{0}] 新值:[{1}]", previous.MbHeight, current.MbHeight);
                }
                if (previous.FrameMbsOnly != current.FrameMbsOnly)
                {
                    objInfo.GetProperties()["FrameMbsOnly"] = string.Format("原值:[{0}] 新值:[{1}]", previous.FrameMbsOnly, current.FrameMbsOnly);
                }
                if (previous.MbAff != current.MbAff)
                {
                    objInfo.GetProperties()["MbAff"] = string.Format("原值:[{0}] 新值:[{1}]", previous.MbAff, current.MbAff);
                }
                if (previous.Direct8x8Inference != current.Direct8x8Inference)
                {
                    objInfo.GetProperties()["Direct8x8Inference"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Direct8x8Inference, current.Direct8x8Inference);
                }
                if (previous.CropFlag != current.CropFlag)
                {
                    objInfo.GetProperties()["CropFlag"] = string.Format("原值:[{0}] 新值:[{1}]", previous.CropFlag, current.CropFlag);
                }
                if (previous.CropLeft != current.CropLeft)
                {
                    objInfo.GetProperties()["CropLeft"] = string.Format("原值:[{0}] 新值:[{1}]", previous.CropLeft, current.CropLeft);
                }
                if (previous.CropRight != current.CropRight)
                {
                    objInfo.GetProperties()["CropRight"] = string.Format("原值:[{0}] 新值:[{1}]", previous.CropRight, current.CropRight);
                }
                if (previous.CropTop != current.CropTop)
                {
                    objInfo.GetProperties()["CropTop"] = string.Format("原值:[{0}] 新值:[{1}]", previous.CropTop, current.CropTop);
                }
                if (previous.CropBottom != current.CropBottom)
                {
                    objInfo.GetProperties()["CropBottom"] = string.Format("原值:[{0}] 新值:[{1}]", previous.CropBottom, current.CropBottom);
                }
                if (previous.VuiPresent != current.VuiPresent)
                {
                    objInfo.GetProperties()["VuiPresent"] = string.Format("原值:[{0}] 新值:[{1}]", previous.VuiPresent, current.VuiPresent);
                }
                // The two Coordinate objects go into the change string through string.Format, so
                // what the string shows depends on Coordinate's ToString.
                if (!Coordinate.AreEqual(previous.SampleAspectRatio, current.SampleAspectRatio))
                {
                    objInfo.GetProperties()["SampleAspectRatio"] = string.Format("原值:[{0}] 新值:[{1}]", previous.SampleAspectRatio, current.SampleAspectRatio);
                }
                if (previous.VideoSignalTypePresent != current.VideoSignalTypePresent)
                {
                    objInfo.GetProperties()["VideoSignalTypePresent"] = string.Format("原值:[{0}] 新值:[{1}]", previous.VideoSignalTypePresent, current.VideoSignalTypePresent);
                }
                if (previous.FullRange != current.FullRange)
                {
                    objInfo.GetProperties()["FullRange"] = string.Format("原值:[{0}] 新值:[{1}]", previous.FullRange, current.FullRange);
                }
                if (previous.ColourDescriptionPresent != current.ColourDescriptionPresent)
                {
                    objInfo.GetProperties()["ColourDescriptionPresent"] = string.Format("原值:[{0}] 新值:[{1}]", previous.ColourDescriptionPresent, current.ColourDescriptionPresent);
                }
                // Enum fields are compared by value. In the change string they appear by enum name
                // when the value has one, or as the number otherwise.
                if (previous.Primaries != current.Primaries)
                {
                    objInfo.GetProperties()["Primaries"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Primaries, current.Primaries);
                }
                if (previous.Transfer != current.Transfer)
                {
                    objInfo.GetProperties()["Transfer"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Transfer, current.Transfer);
                }
                if (previous.MatrixCoefficients != current.MatrixCoefficients)
                {
                    objInfo.GetProperties()["MatrixCoefficients"] = string.Format("原值:[{0}] 新值:[{1}]", previous.MatrixCoefficients, current.MatrixCoefficients);
                }
                if (previous.TimingInfoPresent != current.TimingInfoPresent)
                {
                    objInfo.GetProperties()["TimingInfoPresent"] = string.Format("原值:[{0}] 新值:[{1}]", previous.TimingInfoPresent, current.TimingInfoPresent);
                }
                // NumUnitsInTick and TimeScale are unsigned, so values above int.MaxValue are
                // compared and printed as their full unsigned values.
                if (previous.NumUnitsInTick != current.NumUnitsInTick)
                {
                    objInfo.GetProperties()["NumUnitsInTick"] = string.Format("原值:[{0}] 新值:[{1}]", previous.NumUnitsInTick, current.NumUnitsInTick);
                }
                if (previous.TimeScale != current.TimeScale)
                {
                    objInfo.GetProperties()["TimeScale"] = string.Format("原值:[{0}] 新值:[{1}]", previous.TimeScale, current.TimeScale);
                }
                if (previous.FixedFrameRate != current.FixedFrameRate)
                {
                    // Flag-like fields such as this one are compared as plain ints, so any two
                    // different values count as a change, not only 0 against 1.
                    objInfo.GetProperties()["FixedFrameRate"] = string.Format("原值:[{0}] 新值:[{1}]", previous.FixedFrameRate, current.FixedFrameRate);
                }
                if (previous.NalHrdPresent != current.NalHrdPresent)
                {
                    objInfo.GetProperties()["NalHrdPresent"] = string.Format("原值:[{0}] 新值:[{1}]", previous.NalHrdPresent, current.NalHrdPresent);
                }
                if (previous.VclHrdPresent != current.VclHrdPresent)
                {
                    objInfo.GetProperties()["VclHrdPresent"] = string.Format("原值:[{0}] 新值:[{1}]", previous.VclHrdPresent, current.VclHrdPresent);
                }
                if (previous.CpbCount != current.CpbCount)
                {
                    objInfo.GetProperties()["CpbCount"] = string.Format("原值:[{0}] 新值:[{1}]", previous.CpbCount, current.CpbCount);
                }
                if (previous.InitialCpbRemovalDelayLength != current.InitialCpbRemovalDelayLength)
                {
                    objInfo.GetProperties()["InitialCpbRemovalDelayLength"] = string.Format("原值:[{0}] 新值:[{1}]", previous.InitialCpbRemovalDelayLength, current.InitialCpbRemovalDelayLength);
                }
                if (previous.CpbRemovalDelayLength != current.CpbRemovalDelayLength)
                {
                    objInfo.GetProperties()["CpbRemovalDelayLength"] = string.Format("原值:[{0}] 新值:[{1}]", previous.CpbRemovalDelayLength, current.CpbRemovalDelayLength);
                }
                if (previous.DpbOutputDelayLength != current.DpbOutputDelayLength)
                {
                    objInfo.GetProperties()["DpbOutputDelayLength"] = string.Format("原值:[{0}] 新值:[{1}]", previous.DpbOutputDelayLength, current.DpbOutputDelayLength);
                }
                if (previous.TimeOffsetLength != current.TimeOffsetLength)
                {
                    objInfo.GetProperties()["TimeOffsetLength"] = string.Format("原值:[{0}] 新值:[{1}]", previous.TimeOffsetLength, current.TimeOffsetLength);
                }
                if (previous.PicStructPresent != current.PicStructPresent)
                {
                    objInfo.GetProperties()["PicStructPresent"] = string.Format("原值:[{0}] 新值:[{1}]", previous.PicStructPresent, current.PicStructPresent);
                }
                if (previous.BitstreamRestriction != current.BitstreamRestriction)
                {
                    objInfo.GetProperties()["BitstreamRestriction"] = string.Format("原值:[{0}] 新值:[{1}]", previous.BitstreamRestriction, current.BitstreamRestriction);
                }
                if (previous.NumReorderFrames != current.NumReorderFrames)
                {
                    objInfo.GetProperties()["NumReorderFrames"] = string.Format("原值:[{0}] 新值:[{1}]", previous.NumReorderFrames, current.NumReorderFrames);
                }
            }
            else
            {
                // Reached when either side has IsParsed false, including when both do. No field is
                // compared in that case, so the result holds just this one key.
                objInfo.GetProperties()["haveFromCol1Value"] = null;
            }
        }
        else
        {
            // Reached only when exactly one side is null, since the both-null case was taken
            // first.
            objInfo.GetProperties()["objValue"] = null;
        }
        // With no recorded keys, the flag keeps its starting true and the allowed list is never
        // consulted.
        if (objInfo.GetProperties().Count > 0)
        {
            // Counts the recorded keys that are not allowed to change.
            int intCanbeModifiedPropertysCount = 0;
            // The list affects the result only when it has at least one entry. An allowed name
            // that was never recorded has no effect.
            if (null != allowedModifiedProperties && allowedModifiedProperties.Count > 0)
            {
                // The loop reads the keys but never changes the dictionary. All recorded keys,
                // excused or not, stay in the returned result for the caller to see.
                foreach (string strOnePropertyName in objInfo.GetProperties().Keys)
                {
                    // List.Contains compares strings exactly and case-sensitively. An allowed name
                    // must match the recorded key letter for letter to excuse it, and that
                    // includes the marker keys.
                    if (!allowedModifiedProperties.Contains(strOnePropertyName))
                    {
                        intCanbeModifiedPropertysCount++;
                    }
                }
            }
            else
            {
                // Every recorded key counts against the result here. For example, a null list with
                // one recorded key gives a count of 1 and the flag false.
                intCanbeModifiedPropertysCount = objInfo.GetProperties().Count;
            }
            // The flag is true only when the count is zero. Example: previous LevelIdc 30 and
            // current 31, CropTop 0 and 8, allowed list ["LevelIdc"]. Two keys are recorded;
            // LevelIdc is excused and CropTop is not, so the count is 1 and the flag is false.
            // Adding "CropTop" to the list makes the count 0 and the flag true.
            objInfo.SetFlag(0 >= intCanbeModifiedPropertysCount);
        }
        // Each call returns a new ObjectMeta, so callers can keep it without later comparisons
        // changing it.
        return objInfo;
    }
}

/// <summary>
/// A comparison result: a flag and the recorded properties.
/// </summary>
internal sealed class ObjectMeta
{
    /// <summary>
    /// False until SetFlag is called. Compare sets it to true before doing anything else.
    /// </summary>
    private bool flag;
    /// <summary>
    /// Created with the object, so GetProperties never returns null and a fresh result has zero
    /// keys.
    /// </summary>
    private Dictionary<string, object> properties = new Dictionary<string, object>();

    /// <summary>
    /// Gives the value from the last SetFlag call, or false if SetFlag was never called.
    /// </summary>
    internal bool GetFlag()
    {
        return this.flag;
    }

    /// <summary>
    /// Compare calls this at most twice: once with true at the start, and once with the computed
    /// result when keys were recorded.
    /// </summary>
    internal void SetFlag(bool value)
    {
        this.flag = value;
    }

    /// <summary>
    /// Returns the live dictionary rather than a copy. Compare records keys through it and callers
    /// read them through it, so any edit changes this object.
    /// </summary>
    internal Dictionary<string, object> GetProperties()
    {
        return this.properties;
    }
}
