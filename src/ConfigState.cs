/*
 * Holds one snapshot of many numeric settings plus nested parameter objects, exports it as a
 * dictionary with short string keys, and compares two snapshots field by field. Each directly
 * compared field uses the same key in ToDictionary and in Compare, so a key in a Compare result
 * can be looked up in a ToDictionary output. Compare fills an ObjectMeta with one message per
 * changed field and folds in the differences reported by SequenceParameters.Compare. It then sets
 * the result's flag to true only when every recorded key appears in the caller's allowed list. The
 * private AreEqual overloads do the element-by-element checks for the four array fields.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// The fields are mutable and visible to the whole assembly, and nothing here computes or checks
/// them, so Compare treats even related counts such as PicWidth and PicWidthInCtbs as independent
/// values.
/// </summary>
internal sealed class ConfigState
{
    /// <summary>
    /// Gates Compare: fields are compared only when both snapshots have this set, and if either is
    /// false the result gets the single key "haveFromCol1Value" instead.
    /// </summary>
    internal bool IsEnabled;
    internal int ErrorCode;
    internal int VpsId;
    internal int ChromaFormatIdc;
    internal byte SeparateColourPlane;
    /// <summary>
    /// Both crop regions are compared whole through CropRegion.AreEqual, and
    /// ConformanceWindowPresent is compared separately, so a pair that differs in both records both
    /// "acg" and "ael".
    /// </summary>
    internal CropRegion OutputWindow;
    internal CropRegion ConformanceWindow;
    internal int LumaBitDepth;
    internal int ChromaBitDepth;
    internal int Stride;
    internal int PixelFormat;
    internal int Log2MaxPocLsb;
    internal int PcmEnabled;
    internal int MaxSubLayers;
    /// <summary>
    /// After construction this has 7 entries, and Compare checks every one of them through
    /// AudioSettings.AreEqual.
    /// </summary>
    internal AudioSettings[] TemporalLayers;
    internal byte TemporalIdNesting;
    internal uint Checksum;
    /// <summary>
    /// Exported through ToValues rather than ToDictionary, and stored under "acr" in the
    /// dictionary.
    /// </summary>
    internal SequenceParameters Vui;
    internal ContainerState ProfileTierLevel;
    internal byte ScalingListEnabled;
    internal CoefficientProbabilities ScalingList;
    internal int NumShortTermRefPicSets;
    /// <summary>
    /// After construction this has 64 entries whatever NumShortTermRefPicSets says.
    /// </summary>
    internal ScalingMatrix[] ShortTermRefPicSets;
    internal byte AmpEnabled;
    internal byte SaoEnabled;
    internal byte LongTermRefPicsPresent;
    internal byte NumLongTermRefPicsSps;
    internal VideoSettings Pcm;
    internal byte TemporalMvpEnabled;
    internal byte StrongIntraSmoothingEnabled;
    internal int Log2MinCbSize;
    internal int Log2DiffMaxMinCbSize;
    internal int Log2MinTbSize;
    internal int Log2MaxTbSize;
    internal int Log2CtbSize;
    internal int Log2MinPuSize;
    internal int MaxTransformHierarchyDepthInter;
    internal int MaxTransformHierarchyDepthIntra;
    internal int RangeExtension;
    internal int TransformSkipRotationEnabled;
    internal int TransformSkipContextEnabled;
    internal int ImplicitRdpcmEnabled;
    internal int ExplicitRdpcmEnabled;
    internal int ExtendedPrecisionProcessing;
    internal int IntraSmoothingDisabled;
    internal int HighPrecisionOffsetsEnabled;
    internal int PersistentRiceAdaptationEnabled;
    internal int CabacBypassAlignmentEnabled;
    internal int PicWidth;
    internal int PicHeight;
    internal int PicWidthInCtbs;
    internal int PicHeightInCtbs;
    internal int PicSizeInCtbs;
    internal int PicWidthInMinCbs;
    internal int PicHeightInMinCbs;
    internal int PicWidthInMinTbs;
    internal int PicHeightInMinTbs;
    internal int PicWidthInMinPus;
    internal int PicHeightInMinPus;
    internal int TbMask;
    internal byte ConformanceWindowPresent;
    internal int QpBdOffset;
    /// <summary>
    /// ToDictionary stores this array object itself under "ada", so writes made to it after the
    /// call show up in a dictionary already returned.
    /// </summary>
    internal ushort[] LtRefPicPocLsbSps = new ushort[32];
    /// <summary>
    /// Fixed at 32 entries like LtRefPicPocLsbSps, and also stored in the dictionary by reference,
    /// under "adb".
    /// </summary>
    internal byte[] UsedByCurrPicLtSps = new byte[32];

    /// <summary>
    /// Nested objects and every array slot are filled so that ToDictionary and Compare can reach
    /// into them without null checks. TemporalLayers always has 7 entries and ShortTermRefPicSets
    /// has 64.
    /// </summary>
    internal ConfigState()
    {
        OutputWindow = new CropRegion();
        ConformanceWindow = new CropRegion();
        TemporalLayers = new AudioSettings[7];
        // A new array holds null in every slot, so this loop gives each of the 7 slots its own
        // instance. Sharing one instance would make a change to one layer appear in all of them.
        for (int i = 0; i < TemporalLayers.Length; i++)
        {
            TemporalLayers[i] = new AudioSettings();
        }
        Vui = new SequenceParameters();
        ProfileTierLevel = new ContainerState();
        ScalingList = new CoefficientProbabilities();
        ShortTermRefPicSets = new ScalingMatrix[64];
        // Same per-slot filling for all 64 entries, each a separate ScalingMatrix.
        for (int i = 0; i < ShortTermRefPicSets.Length; i++)
        {
            ShortTermRefPicSets[i] = new ScalingMatrix();
        }
        Pcm = new VideoSettings();
    }

    /// <summary>
    /// Builds a new dictionary on every call, with one entry per field keyed by a three-letter
    /// code. Scalar fields are boxed by value. Nested objects are converted by their own
    /// ToDictionary, ToValues or ToDictionaries methods. The two fixed arrays go in as references.
    /// </summary>
    internal Dictionary<string, object> ToDictionary()
    {
        return new Dictionary<string, object>()
        {
            {"aca", this.IsEnabled},
            {"acb", this.ErrorCode},
            {"acc", this.VpsId},
            {"acd", this.ChromaFormatIdc},
            {"ace", this.SeparateColourPlane},
            {"acf", this.OutputWindow.ToDictionary()},
            {"acg", this.ConformanceWindow.ToDictionary()},
            {"ach", this.LumaBitDepth},
            {"aci", this.ChromaBitDepth},
            {"acj", this.Stride},
            {"ack", this.PixelFormat},
            {"acl", this.Log2MaxPocLsb},
            {"acm", this.PcmEnabled},
            {"acn", this.MaxSubLayers},
            {"aco", AudioSettings.ToDictionaries(this.TemporalLayers)},
            {"acp", this.TemporalIdNesting},
            {"acq", this.Checksum},
            {"acr", this.Vui.ToValues()},
            {"acs", this.ProfileTierLevel.ToDictionary()},
            {"act", this.ScalingListEnabled},
            {"acu", this.ScalingList.ToDictionary()},
            {"acv", this.NumShortTermRefPicSets},
            {"acw", ScalingMatrix.ToDictionaries(this.ShortTermRefPicSets)},
            {"acx", this.AmpEnabled},
            {"acy", this.SaoEnabled},
            {"acz", this.LongTermRefPicsPresent},
            {"ada", this.LtRefPicPocLsbSps},
            {"adb", this.UsedByCurrPicLtSps},
            {"adc", this.NumLongTermRefPicsSps},
            {"ade", this.Pcm.ToDictionary()},
            {"adf", this.TemporalMvpEnabled},
            {"adg", this.StrongIntraSmoothingEnabled},
            {"adh", this.Log2MinCbSize},
            {"adi", this.Log2DiffMaxMinCbSize},
            {"adj", this.Log2MinTbSize},
            {"adk", this.Log2MaxTbSize},
            {"adl", this.Log2CtbSize},
            {"adm", this.Log2MinPuSize},
            {"adn", this.MaxTransformHierarchyDepthInter},
            {"ado", this.MaxTransformHierarchyDepthIntra},
            {"adp", this.RangeExtension},
            {"adq", this.TransformSkipRotationEnabled},
            {"adr", this.TransformSkipContextEnabled},
            {"ads", this.ImplicitRdpcmEnabled},
            {"adt", this.ExplicitRdpcmEnabled},
            {"adu", this.ExtendedPrecisionProcessing},
            {"adv", this.IntraSmoothingDisabled},
            {"adw", this.HighPrecisionOffsetsEnabled},
            {"adx", this.PersistentRiceAdaptationEnabled},
            {"ady", this.CabacBypassAlignmentEnabled},
            {"adz", this.PicWidth},
            {"aea", this.PicHeight},
            {"aeb", this.PicWidthInCtbs},
            {"aec", this.PicHeightInCtbs},
            {"aed", this.PicSizeInCtbs},
            {"aee", this.PicWidthInMinCbs},
            {"aef", this.PicHeightInMinCbs},
            {"aeg", this.PicWidthInMinTbs},
            {"aeh", this.PicHeightInMinTbs},
            {"aei", this.PicWidthInMinPus},
            {"aej", this.PicHeightInMinPus},
            {"aek", this.TbMask},
            {"ael", this.ConformanceWindowPresent},
            {"aem", this.QpBdOffset}
        };
    }

    /// <summary>
    /// Returns an ObjectMeta whose properties map each changed key to a message and whose flag says
    /// whether every change is allowed. Example: with VpsId 0 then 1 and PicWidth 1920 then 1280,
    /// the keys "acc" and "adz" get "原值:[0] 新值:[1]" and "原值:[1920] 新值:[1280]". An allowed list of
    /// ["adz"] leaves one disallowed key and a false flag, while ["acc","adz"] gives true.
    /// </summary>
    internal static ObjectMeta Compare(ConfigState previous, ConfigState current, List<string> allowedModifiedProperties)
    {
        var objInfo = new ObjectMeta();
        // Starts true, so a comparison that records no keys keeps a true flag. The final flag step
        // runs only when at least one key exists.
        objInfo.SetFlag(true);
        if (null == previous && null == current)
        {
            // Two nulls are still recorded as a change under this key, so the flag ends false
            // unless the allowed list contains "accumulatePropertys".
            objInfo.GetProperties()["accumulatePropertys"] = null;
        }
        else if (null != previous && null != current)
        {
            // ErrorCode is never compared, so a state that differs only in ErrorCode reports no
            // change.
            if (previous.IsEnabled && current.IsEnabled)
            {
                // Each scalar check below follows one pattern: compare with != and, on a
                // difference, write the old value then the new value into the message text.
                if (previous.VpsId != current.VpsId)
                {
                    objInfo.GetProperties()["acc"] = string.Format("原值:[{0}] 新值:[{1}]", previous.VpsId, current.VpsId);
                }
                if (previous.ChromaFormatIdc != current.ChromaFormatIdc)
                {
                    objInfo.GetProperties()["acd"] = string.Format("原值:[{0}] 新值:[{1}]", previous.ChromaFormatIdc, current.ChromaFormatIdc);
                }
                if (previous.SeparateColourPlane != current.SeparateColourPlane)
                {
                    objInfo.GetProperties()["ace"] = string.Format("原值:[{0}] 新值:[{1}]", previous.SeparateColourPlane, current.SeparateColourPlane);
                }
                if (!CropRegion.AreEqual(previous.OutputWindow, current.OutputWindow))
                {
                    // string.Format converts the CropRegion objects with their own ToString, so
                    // the message shows whatever that conversion gives.
                    objInfo.GetProperties()["acf"] = string.Format("原值:[{0}] 新值:[{1}]", previous.OutputWindow, current.OutputWindow);
                }
                if (!CropRegion.AreEqual(previous.ConformanceWindow, current.ConformanceWindow))
                {
                    objInfo.GetProperties()["acg"] = string.Format("原值:[{0}] 新值:[{1}]", previous.ConformanceWindow, current.ConformanceWindow);
                }
                if (previous.LumaBitDepth != current.LumaBitDepth)
                {
                    objInfo.GetProperties()["ach"] = string.Format("原值:[{0}] 新值:[{1}]", previous.LumaBitDepth, current.LumaBitDepth);
                }
                if (previous.ChromaBitDepth != current.ChromaBitDepth)
                {
                    objInfo.GetProperties()["aci"] = string.Format("原值:[{0}] 新值:[{1}]", previous.ChromaBitDepth, current.ChromaBitDepth);
                }
                if (previous.Stride != current.Stride)
                {
                    objInfo.GetProperties()["acj"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Stride, current.Stride);
                }
                if (previous.PixelFormat != current.PixelFormat)
                {
                    objInfo.GetProperties()["ack"] = string.Format("原值:[{0}] 新值:[{1}]", previous.PixelFormat, current.PixelFormat);
                }
                if (previous.Log2MaxPocLsb != current.Log2MaxPocLsb)
                {
                    objInfo.GetProperties()["acl"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Log2MaxPocLsb, current.Log2MaxPocLsb);
                }
                if (previous.PcmEnabled != current.PcmEnabled)
                {
                    objInfo.GetProperties()["acm"] = string.Format("原值:[{0}] 新值:[{1}]", previous.PcmEnabled, current.PcmEnabled);
                }
                if (previous.MaxSubLayers != current.MaxSubLayers)
                {
                    objInfo.GetProperties()["acn"] = string.Format("原值:[{0}] 新值:[{1}]", previous.MaxSubLayers, current.MaxSubLayers);
                }
                // Array and nested-object fields record only that they changed. Both placeholders
                // are filled with string.Empty, which gives the text "原值:[] 新值:[]".
                if (!ConfigState.AreEqual(previous.TemporalLayers, current.TemporalLayers))
                {
                    objInfo.GetProperties()["aco"] = string.Format("原值:[{0}] 新值:[{1}]", string.Empty, string.Empty);
                }
                if (previous.TemporalIdNesting != current.TemporalIdNesting)
                {
                    objInfo.GetProperties()["acp"] = string.Format("原值:[{0}] 新值:[{1}]", previous.TemporalIdNesting, current.TemporalIdNesting);
                }
                if (previous.Checksum != current.Checksum)
                {
                    objInfo.GetProperties()["acq"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Checksum, current.Checksum);
                }
                // Vui changes are merged key by key under whatever names
                // SequenceParameters.Compare uses. They are not grouped under "acr", so
                // allowedModifiedProperties must list those names.
                var objCompareInfo = SequenceParameters.Compare(previous.Vui, current.Vui);
                // A sub-result is merged only when its flag is false and it holds at least one
                // key. A sub-result with a true flag contributes nothing, even if it holds keys.
                if (!objCompareInfo.GetFlag() && objCompareInfo.GetProperties().Count > 0)
                {
                    foreach (string strOnePropertyName in objCompareInfo.GetProperties().Keys)
                    {
                        // Merged entries keep the message text that SequenceParameters.Compare
                        // produced; it is not reformatted here.
                        objInfo.GetProperties()[strOnePropertyName] = objCompareInfo.GetProperties()[strOnePropertyName];
                    }
                }
                // ProfileTierLevel is judged whole by ContainerState.AreEqual and reported under
                // "acs" without values.
                if (!ContainerState.AreEqual(previous.ProfileTierLevel, current.ProfileTierLevel))
                {
                    objInfo.GetProperties()["acs"] = string.Format("原值:[{0}] 新值:[{1}]", string.Empty, string.Empty);
                }
                if (previous.ScalingListEnabled != current.ScalingListEnabled)
                {
                    objInfo.GetProperties()["act"] = string.Format("原值:[{0}] 新值:[{1}]", previous.ScalingListEnabled, current.ScalingListEnabled);
                }
                // ScalingList ("acu") is never compared, so a change there is not reported.
                if (previous.NumShortTermRefPicSets != current.NumShortTermRefPicSets)
                {
                    objInfo.GetProperties()["acv"] = string.Format("原值:[{0}] 新值:[{1}]", previous.NumShortTermRefPicSets, current.NumShortTermRefPicSets);
                }
                // All 64 slots are compared no matter what NumShortTermRefPicSets holds. The scan
                // stops at the first mismatch and the message carries no index, so it never says
                // which slot differed.
                if (!ConfigState.AreEqual(previous.ShortTermRefPicSets, current.ShortTermRefPicSets))
                {
                    objInfo.GetProperties()["acw"] = string.Format("原值:[{0}] 新值:[{1}]", string.Empty, string.Empty);
                }
                if (previous.AmpEnabled != current.AmpEnabled)
                {
                    objInfo.GetProperties()["acx"] = string.Format("原值:[{0}] 新值:[{1}]", previous.AmpEnabled, current.AmpEnabled);
                }
                if (previous.SaoEnabled != current.SaoEnabled)
                {
                    objInfo.GetProperties()["acy"] = string.Format("原值:[{0}] 新值:[{1}]", previous.SaoEnabled, current.SaoEnabled);
                }
                if (previous.LongTermRefPicsPresent != current.LongTermRefPicsPresent)
                {
                    objInfo.GetProperties()["acz"] = string.Format("原值:[{0}] 新值:[{1}]", previous.LongTermRefPicsPresent, current.LongTermRefPicsPresent);
                }
                // All 32 entries are compared, not only the first NumLongTermRefPicsSps of them,
                // so a difference in a later entry still records "ada".
                if (!ConfigState.AreEqual(previous.LtRefPicPocLsbSps, current.LtRefPicPocLsbSps))
                {
                    objInfo.GetProperties()["ada"] = string.Format("原值:[{0}] 新值:[{1}]", string.Empty, string.Empty);
                }
                if (!ConfigState.AreEqual(previous.UsedByCurrPicLtSps, current.UsedByCurrPicLtSps))
                {
                    objInfo.GetProperties()["adb"] = string.Format("原值:[{0}] 新值:[{1}]", string.Empty, string.Empty);
                }
                if (previous.NumLongTermRefPicsSps != current.NumLongTermRefPicsSps)
                {
                    objInfo.GetProperties()["adc"] = string.Format("原值:[{0}] 新值:[{1}]", previous.NumLongTermRefPicsSps, current.NumLongTermRefPicsSps);
                }
                // Pcm is judged whole by VideoSettings.AreEqual and, like the other nested
                // objects, is reported without values.
                if (!VideoSettings.AreEqual(previous.Pcm, current.Pcm))
                {
                    objInfo.GetProperties()["ade"] = string.Format("原值:[{0}] 新值:[{1}]", string.Empty, string.Empty);
                }
                if (previous.TemporalMvpEnabled != current.TemporalMvpEnabled)
                {
                    objInfo.GetProperties()["adf"] = string.Format("原值:[{0}] 新值:[{1}]", previous.TemporalMvpEnabled, current.TemporalMvpEnabled);
                }
                if (previous.StrongIntraSmoothingEnabled != current.StrongIntraSmoothingEnabled)
                {
                    objInfo.GetProperties()["adg"] = string.Format("原值:[{0}] 新值:[{1}]", previous.StrongIntraSmoothingEnabled, current.StrongIntraSmoothingEnabled);
                }
                if (previous.Log2MinCbSize != current.Log2MinCbSize)
                {
                    objInfo.GetProperties()["adh"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Log2MinCbSize, current.Log2MinCbSize);
                }
                if (previous.Log2DiffMaxMinCbSize != current.Log2DiffMaxMinCbSize)
                {
                    objInfo.GetProperties()["adi"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Log2DiffMaxMinCbSize, current.Log2DiffMaxMinCbSize);
                }
                if (previous.Log2MinTbSize != current.Log2MinTbSize)
                {
                    objInfo.GetProperties()["adj"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Log2MinTbSize, current.Log2MinTbSize);
                }
                if (previous.Log2MaxTbSize != current.Log2MaxTbSize)
                {
                    objInfo.GetProperties()["adk"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Log2MaxTbSize, current.Log2MaxTbSize);
                }
                if (previous.Log2CtbSize != current.Log2CtbSize)
                {
                    objInfo.GetProperties()["adl"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Log2CtbSize, current.Log2CtbSize);
                }
                if (previous.Log2MinPuSize != current.Log2MinPuSize)
                {
                    objInfo.GetProperties()["adm"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Log2MinPuSize, current.Log2MinPuSize);
                }
                if (previous.MaxTransformHierarchyDepthInter != current.MaxTransformHierarchyDepthInter)
                {
                    objInfo.GetProperties()["adn"] = string.Format("原值:[{0}] 新值:[{1}]", previous.MaxTransformHierarchyDepthInter, current.MaxTransformHierarchyDepthInter);
                }
                if (previous.MaxTransformHierarchyDepthIntra != current.MaxTransformHierarchyDepthIntra)
                {
                    objInfo.GetProperties()["ado"] = string.Format("原值:[{0}] 新值:[{1}]", previous.MaxTransformHierarchyDepthIntra, current.MaxTransformHierarchyDepthIntra);
                }
                if (previous.RangeExtension != current.RangeExtension)
                {
                    objInfo.GetProperties()["adp"] = string.Format("原值:[{0}] 新值:[{1}]", previous.RangeExtension, current.RangeExtension);
                }
                if (previous.TransformSkipRotationEnabled != current.TransformSkipRotationEnabled)
                {
                    objInfo.GetProperties()["adq"] = string.Format("原值:[{0}] 新值:[{1}]", previous.TransformSkipRotationEnabled, current.TransformSkipRotationEnabled);
                }
                if (previous.TransformSkipContextEnabled != current.TransformSkipContextEnabled)
                {
                    objInfo.GetProperties()["adr"] = string.Format("原值:[{0}] 新值:[{1}]", previous.TransformSkipContextEnabled, current.TransformSkipContextEnabled);
                }
                if (previous.ImplicitRdpcmEnabled != current.ImplicitRdpcmEnabled)
                {
                    objInfo.GetProperties()["ads"] = string.Format("原值:[{0}] 新值:[{1}]", previous.ImplicitRdpcmEnabled, current.ImplicitRdpcmEnabled);
                }
                if (previous.ExplicitRdpcmEnabled != current.ExplicitRdpcmEnabled)
                {
                    objInfo.GetProperties()["adt"] = string.Format("原值:[{0}] 新值:[{1}]", previous.ExplicitRdpcmEnabled, current.ExplicitRdpcmEnabled);
                }
                if (previous.ExtendedPrecisionProcessing != current.ExtendedPrecisionProcessing)
                {
                    objInfo.GetProperties()["adu"] = string.Format("原值:[{0}] 新值:[{1}]", previous.ExtendedPrecisionProcessing, current.ExtendedPrecisionProcessing);
                }
                if (previous.IntraSmoothingDisabled != current.IntraSmoothingDisabled)
                {
                    objInfo.GetProperties()["adv"] = string.Format("原值:[{0}] 新值:[{1}]", previous.IntraSmoothingDisabled, current.IntraSmoothingDisabled);
                }
                if (previous.HighPrecisionOffsetsEnabled != current.HighPrecisionOffsetsEnabled)
                {
                    objInfo.GetProperties()["adw"] = string.Format("原值:[{0}] 新值:[{1}]", previous.HighPrecisionOffsetsEnabled, current.HighPrecisionOffsetsEnabled);
                }
                if (previous.PersistentRiceAdaptationEnabled != current.PersistentRiceAdaptationEnabled)
                {
                    objInfo.GetProperties()["adx"] = string.Format("原值:[{0}] 新值:[{1}]", previous.PersistentRiceAdaptationEnabled, current.PersistentRiceAdaptationEnabled);
                }
                if (previous.CabacBypassAlignmentEnabled != current.CabacBypassAlignmentEnabled)
                {
                    objInfo.GetProperties()["ady"] = string.Format("原值:[{0}] 新值:[{1}]", previous.CabacBypassAlignmentEnabled, current.CabacBypassAlignmentEnabled);
                }
                // Picture size and the per-unit counts after it are compared one by one, so a
                // single size change can record several keys. Each of those keys must be in the
                // allowed list for the flag to stay true.
                if (previous.PicWidth != current.PicWidth)
                {
                    objInfo.GetProperties()["adz"] = string.Format("原值:[{0}] 新值:[{1}]", previous.PicWidth, current.PicWidth);
                }
                if (previous.PicHeight != current.PicHeight)
                {
                    objInfo.GetProperties()["aea"] = string.Format("原值:[{0}] 新值:[{1}]", previous.PicHeight, current.PicHeight);
                }
                if (previous.PicWidthInCtbs != current.PicWidthInCtbs)
                {
                    objInfo.GetProperties()["aeb"] = string.Format("原值:[{0}] 新值:[{1}]", previous.PicWidthInCtbs, current.PicWidthInCtbs);
                }
                if (previous.PicHeightInCtbs != current.PicHeightInCtbs)
                {
                    objInfo.GetProperties()["aec"] = string.Format("原值:[{0}] 新值:[{1}]", previous.PicHeightInCtbs, current.PicHeightInCtbs);
                }
                if (previous.PicSizeInCtbs != current.PicSizeInCtbs)
                {
                    objInfo.GetProperties()["aed"] = string.Format("原值:[{0}] 新值:[{1}]", previous.PicSizeInCtbs, current.PicSizeInCtbs);
                }
                if (previous.PicWidthInMinCbs != current.PicWidthInMinCbs)
                {
                    objInfo.GetProperties()["aee"] = string.Format("原值:[{0}] 新值:[{1}]", previous.PicWidthInMinCbs, current.PicWidthInMinCbs);
                }
                if (previous.PicHeightInMinCbs != current.PicHeightInMinCbs)
                {
                    objInfo.GetProperties()["aef"] = string.Format("原值:[{0}] 新值:[{1}]", previous.PicHeightInMinCbs, current.PicHeightInMinCbs);
                }
                if (previous.PicWidthInMinTbs != current.PicWidthInMinTbs)
                {
                    objInfo.GetProperties()["aeg"] = string.Format("原值:[{0}] 新值:[{1}]", previous.PicWidthInMinTbs, current.PicWidthInMinTbs);
                }
                if (previous.PicHeightInMinTbs != current.PicHeightInMinTbs)
                {
                    objInfo.GetProperties()["aeh"] = string.Format("原值:[{0}] 新值:[{1}]", previous.PicHeightInMinTbs, current.PicHeightInMinTbs);
                }
                if (previous.PicWidthInMinPus != current.PicWidthInMinPus)
                {
                    objInfo.GetProperties()["aei"] = string.Format("原值:[{0}] 新值:[{1}]", previous.PicWidthInMinPus, current.PicWidthInMinPus);
                }
                if (previous.PicHeightInMinPus != current.PicHeightInMinPus)
                {
                    objInfo.GetProperties()["aej"] = string.Format("原值:[{0}] 新值:[{1}]", previous.PicHeightInMinPus, current.PicHeightInMinPus);
                }
                if (previous.TbMask != current.TbMask)
                {
                    objInfo.GetProperties()["aek"] = string.Format("原值:[{0}] 新值:[{1}]", previous.TbMask, current.TbMask);
                }
                if (previous.ConformanceWindowPresent != current.ConformanceWindowPresent)
                {
                    objInfo.GetProperties()["ael"] = string.Format("原值:[{0}] 新值:[{1}]", previous.ConformanceWindowPresent, current.ConformanceWindowPresent);
                }
                if (previous.QpBdOffset != current.QpBdOffset)
                {
                    objInfo.GetProperties()["aem"] = string.Format("原值:[{0}] 新值:[{1}]", previous.QpBdOffset, current.QpBdOffset);
                }
            }
            else
            {
                // Reached when both snapshots exist but at least one has IsEnabled false. No field
                // is compared, and this single key marks the pair as changed. For example, two
                // disabled snapshots with identical fields still give a false flag unless this key
                // is allowed.
                objInfo.GetProperties()["haveFromCol1Value"] = null;
            }
        }
        else
        {
            // Exactly one side is null here. It is recorded as a change under this key, with the
            // same effect on the flag as the other marker keys.
            objInfo.GetProperties()["objValue"] = null;
        }
        if (objInfo.GetProperties().Count > 0)
        {
            // This counts the recorded keys that are not allowed to change.
            int disallowedCount = 0;
            // With a non-empty list, each recorded key is checked with List.Contains, which uses
            // default string equality and so is exact and case-sensitive.
            if (null != allowedModifiedProperties && allowedModifiedProperties.Count > 0)
            {
                foreach (string strOnePropertyName in objInfo.GetProperties().Keys)
                {
                    if (!allowedModifiedProperties.Contains(strOnePropertyName))
                    {
                        disallowedCount++;
                    }
                }
            }
            else
            {
                // A null or empty allowed list permits nothing, so any recorded key makes the flag
                // false.
                disallowedCount = objInfo.GetProperties().Count;
            }
            // The count never goes negative, so this is true only when it is zero. When there are
            // no keys at all, this line is skipped and the flag stays true.
            objInfo.SetFlag(0 >= disallowedCount);
        }
        return objInfo;
    }

    /// <summary>
    /// Reference equality is checked first, so the same array or two nulls count as equal. One
    /// null, different lengths, or a differing element gives false. Example: {1,2,3} against
    /// {1,2,4} stops at index 2 and returns false.
    /// </summary>
    private static bool AreEqual(ushort[] previous, ushort[] current)
    {
        bool result = true;
        if (previous != current)
        {
            if (previous != null && current != null)
            {
                if (previous.Length == current.Length)
                {
                    for (int i = 0; i < previous.Length; i++)
                    {
                        if (previous[i] != current[i])
                        {
                            result = false;
                            break;
                        }
                    }
                }
                else
                {
                    result = false;
                }
            }
            else
            {
                result = false;
            }
        }
        return result;
    }

    /// <summary>
    /// Same rules as the ushort overload, applied to byte values. It serves UsedByCurrPicLtSps.
    /// </summary>
    private static bool AreEqual(byte[] previous, byte[] current)
    {
        bool result = true;
        if (previous != current)
        {
            if (previous != null && current != null)
            {
                if (previous.Length == current.Length)
                {
                    for (int i = 0; i < previous.Length; i++)
                    {
                        if (previous[i] != current[i])
                        {
                            result = false;
                            break;
                        }
                    }
                }
                else
                {
                    result = false;
                }
            }
            else
            {
                result = false;
            }
        }
        return result;
    }

    /// <summary>
    /// Same null and length rules as the other overloads. Each slot is compared through
    /// AudioSettings.AreEqual, so what counts as equal per slot, including null slots, is decided
    /// there.
    /// </summary>
    private static bool AreEqual(AudioSettings[] previous, AudioSettings[] current)
    {
        bool result = true;
        if (previous != current)
        {
            if (previous != null && current != null)
            {
                if (previous.Length == current.Length)
                {
                    for (int i = 0; i < previous.Length; i++)
                    {
                        if (!AudioSettings.AreEqual(previous[i], current[i]))
                        {
                            result = false;
                            break;
                        }
                    }
                }
                else
                {
                    result = false;
                }
            }
            else
            {
                result = false;
            }
        }
        return result;
    }

    /// <summary>
    /// Same null and length rules as the other overloads. Each slot goes to ScalingMatrix.AreEqual,
    /// and the first unequal slot ends the scan with false.
    /// </summary>
    private static bool AreEqual(ScalingMatrix[] previous, ScalingMatrix[] current)
    {
        bool result = true;
        if (previous != current)
        {
            if (previous != null && current != null)
            {
                if (previous.Length == current.Length)
                {
                    for (int i = 0; i < previous.Length; i++)
                    {
                        if (!ScalingMatrix.AreEqual(previous[i], current[i]))
                        {
                            result = false;
                            break;
                        }
                    }
                }
                else
                {
                    result = false;
                }
            }
            else
            {
                result = false;
            }
        }
        return result;
    }
}
