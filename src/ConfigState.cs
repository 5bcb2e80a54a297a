using System;
using System.Collections.Generic;

internal sealed class ConfigState
{
    internal bool IsEnabled;
    internal int Revision;
    internal int Channel;
    internal int Slot;
    internal byte Kind;
    internal CropRegion Origin;
    internal CropRegion Target;
    internal int Offset;
    internal int Length;
    internal int Stride;
    internal int Depth;
    internal int Weight;
    internal int Height;
    internal int Limit;
    internal AudioSettings[] Segments;
    internal byte Mode;
    internal uint Checksum;
    internal SequenceParameters Meta;
    internal ContainerState Header;
    internal byte Variant;
    internal CoefficientProbabilities Tag;
    internal int Count;
    internal ScalingMatrix[] Items;
    internal byte Quality;
    internal byte Gain;
    internal byte Bias;
    internal byte Style;
    internal VideoSettings Options;
    internal byte Rate;
    internal byte Pitch;
    internal int Left;
    internal int Right;
    internal int Top;
    internal int Bottom;
    internal int Front;
    internal int Back;
    internal int Start;
    internal int End;
    internal int Anchor;
    internal int Cursor;
    internal int Span;
    internal int Shift;
    internal int Radius;
    internal int Ordinal;
    internal int Position;
    internal int Ratio;
    internal int Scale;
    internal int Rotation;
    internal int Tilt;
    internal int XOffset;
    internal int YOffset;
    internal int ZOffset;
    internal int Width;
    internal int Alpha;
    internal int Beta;
    internal int Gamma;
    internal int Delta;
    internal int Epsilon;
    internal int Zeta;
    internal int Eta;
    internal byte Theta;
    internal int Iota;
    /// <summary>
    /// Fixed at 32 entries. AreEqual treats arrays of different lengths as unequal, so replacing
    /// one with a different size counts as a change.
    /// </summary>
    internal ushort[] Codes = new ushort[32];
    internal byte[] Flags = new byte[32];

    /// <summary>
    /// Nested objects and every array slot are filled so that ToDictionary and Compare can reach
    /// into them without null checks. Segments always has 7 entries and Items has 64.
    /// </summary>
    internal ConfigState()
    {
        Origin = new CropRegion();
        Target = new CropRegion();
        Segments = new AudioSettings[7];
        for (int i = 0; i < Segments.Length; i++)
        {
            Segments[i] = new AudioSettings();
        }
        Meta = new SequenceParameters();
        Header = new ContainerState();
        Tag = new CoefficientProbabilities();
        Items = new ScalingMatrix[64];
        for (int i = 0; i < Items.Length; i++)
        {
            Items[i] = new ScalingMatrix();
        }
        Options = new VideoSettings();
    }

    /// <summary>
    /// Each field maps to a fixed short key. The Compare keys and allowedModifiedProperties depend
    /// on these names, so renaming a key breaks callers that filter on it.
    /// </summary>
    internal Dictionary<string, object> ToDictionary()
    {
        return new Dictionary<string, object>()
        {
            {"aca", this.IsEnabled},
            {"acb", this.Revision},
            {"acc", this.Channel},
            {"acd", this.Slot},
            {"ace", this.Kind},
            {"acf", this.Origin.ToDictionary()},
            {"acg", this.Target.ToDictionary()},
            {"ach", this.Offset},
            {"aci", this.Length},
            {"acj", this.Stride},
            {"ack", this.Depth},
            {"acl", this.Weight},
            {"acm", this.Height},
            {"acn", this.Limit},
            {"aco", AudioSettings.ToDictionaries(this.Segments)},
            {"acp", this.Mode},
            {"acq", this.Checksum},
            {"acr", this.Meta.ToValues()},
            {"acs", this.Header.ToDictionary()},
            {"act", this.Variant},
            {"acu", this.Tag.ToDictionary()},
            {"acv", this.Count},
            {"acw", ScalingMatrix.ToDictionaries(this.Items)},
            {"acx", this.Quality},
            {"acy", this.Gain},
            {"acz", this.Bias},
            {"ada", this.Codes},
            {"adb", this.Flags},
            {"adc", this.Style},
            {"ade", this.Options.ToDictionary()},
            {"adf", this.Rate},
            {"adg", this.Pitch},
            {"adh", this.Left},
            {"adi", this.Right},
            {"adj", this.Top},
            {"adk", this.Bottom},
            {"adl", this.Front},
            {"adm", this.Back},
            {"adn", this.Start},
            {"ado", this.End},
            {"adp", this.Anchor},
            {"adq", this.Cursor},
            {"adr", this.Span},
            {"ads", this.Shift},
            {"adt", this.Radius},
            {"adu", this.Ordinal},
            {"adv", this.Position},
            {"adw", this.Ratio},
            {"adx", this.Scale},
            {"ady", this.Rotation},
            {"adz", this.Tilt},
            {"aea", this.XOffset},
            {"aeb", this.YOffset},
            {"aec", this.ZOffset},
            {"aed", this.Width},
            {"aee", this.Alpha},
            {"aef", this.Beta},
            {"aeg", this.Gamma},
            {"aeh", this.Delta},
            {"aei", this.Epsilon},
            {"aej", this.Zeta},
            {"aek", this.Eta},
            {"ael", this.Theta},
            {"aem", this.Iota}
        };
    }

    /// <summary>
    /// Returns an ObjectMeta whose flag is true when there is no change, or when every changed key
    /// is in allowedModifiedProperties. A null or empty allowed list permits no change at all, so
    /// any recorded key makes the flag false.
    /// </summary>
    internal static ObjectMeta Compare(ConfigState previous, ConfigState current, List<string> allowedModifiedProperties)
    {
        var objInfo = new ObjectMeta();
        objInfo.SetFlag(true);
        if (null == previous && null == current)
        {
            // Two null states are still recorded under a marker key. With an empty allowed list
            // the result is therefore reported as not passing.
            objInfo.GetProperties()["accumulatePropertys"] = null;
        }
        else if (null != previous && null != current)
        {
            // Revision is never compared, so a state that differs only in Revision reports no
            // change.
            if (previous.IsEnabled && current.IsEnabled)
            {
                if (previous.Channel != current.Channel)
                {
                    // Every changed-value message uses this same format, keyed by the same short
                    // name that ToDictionary uses for the field. Keep the two maps in step when
                    // adding or renaming a field.
                    objInfo.GetProperties()["acc"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Channel, current.Channel);
                }
                if (previous.Slot != current.Slot)
                {
                    objInfo.GetProperties()["acd"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Slot, current.Slot);
                }
                if (previous.Kind != current.Kind)
                {
                    objInfo.GetProperties()["ace"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Kind, current.Kind);
                }
                if (!CropRegion.AreEqual(previous.Origin, current.Origin))
                {
                    // This uses CropRegion's string form, which prints a readable value only if
                    // that type overrides ToString.
                    objInfo.GetProperties()["acf"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Origin, current.Origin);
                }
                if (!CropRegion.AreEqual(previous.Target, current.Target))
                {
                    objInfo.GetProperties()["acg"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Target, current.Target);
                }
                if (previous.Offset != current.Offset)
                {
                    objInfo.GetProperties()["ach"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Offset, current.Offset);
                }
                if (previous.Length != current.Length)
                {
                    objInfo.GetProperties()["aci"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Length, current.Length);
                }
                if (previous.Stride != current.Stride)
                {
                    objInfo.GetProperties()["acj"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Stride, current.Stride);
                }
                if (previous.Depth != current.Depth)
                {
                    objInfo.GetProperties()["ack"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Depth, current.Depth);
                }
                if (previous.Weight != current.Weight)
                {
                    objInfo.GetProperties()["acl"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Weight, current.Weight);
                }
                if (previous.Height != current.Height)
                {
                    objInfo.GetProperties()["acm"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Height, current.Height);
                }
                if (previous.Limit != current.Limit)
                {
                    objInfo.GetProperties()["acn"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Limit, current.Limit);
                }
                // For arrays and nested objects only the key is recorded, with both values empty.
                // The difference shows up as a key, not as readable values.
                if (!ConfigState.AreEqual(previous.Segments, current.Segments))
                {
                    objInfo.GetProperties()["aco"] = string.Format("原值:[{0}] 新值:[{1}]", string.Empty, string.Empty);
                }
                if (previous.Mode != current.Mode)
                {
                    objInfo.GetProperties()["acp"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Mode, current.Mode);
                }
                if (previous.Checksum != current.Checksum)
                {
                    objInfo.GetProperties()["acq"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Checksum, current.Checksum);
                }
                // Meta changes are merged key by key under whatever names
                // SequenceParameters.Compare uses. They are not grouped under "acr", so
                // allowedModifiedProperties must list those names.
                var objCompareInfo = SequenceParameters.Compare(previous.Meta, current.Meta);
                // The merge happens only when the nested result has keys and its flag is false. A
                // nested result whose flag is true contributes nothing, even if it has keys.
                if (!objCompareInfo.GetFlag() && objCompareInfo.GetProperties().Count > 0)
                {
                    foreach (string strOnePropertyName in objCompareInfo.GetProperties().Keys)
                    {
                        // Nested keys overwrite any key of the same name already set here.
                        objInfo.GetProperties()[strOnePropertyName] = objCompareInfo.GetProperties()[strOnePropertyName];
                    }
                }
                if (!ContainerState.AreEqual(previous.Header, current.Header))
                {
                    objInfo.GetProperties()["acs"] = string.Format("原值:[{0}] 新值:[{1}]", string.Empty, string.Empty);
                }
                if (previous.Variant != current.Variant)
                {
                    objInfo.GetProperties()["act"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Variant, current.Variant);
                }
                // Tag ("acu") is never compared, so a change there is not reported.
                if (previous.Count != current.Count)
                {
                    objInfo.GetProperties()["acv"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Count, current.Count);
                }
                if (!ConfigState.AreEqual(previous.Items, current.Items))
                {
                    objInfo.GetProperties()["acw"] = string.Format("原值:[{0}] 新值:[{1}]", string.Empty, string.Empty);
                }
                if (previous.Quality != current.Quality)
                {
                    objInfo.GetProperties()["acx"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Quality, current.Quality);
                }
                if (previous.Gain != current.Gain)
                {
                    objInfo.GetProperties()["acy"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Gain, current.Gain);
                }
                if (previous.Bias != current.Bias)
                {
                    objInfo.GetProperties()["acz"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Bias, current.Bias);
                }
                if (!ConfigState.AreEqual(previous.Codes, current.Codes))
                {
                    objInfo.GetProperties()["ada"] = string.Format("原值:[{0}] 新值:[{1}]", string.Empty, string.Empty);
                }
                if (!ConfigState.AreEqual(previous.Flags, current.Flags))
                {
                    objInfo.GetProperties()["adb"] = string.Format("原值:[{0}] 新值:[{1}]", string.Empty, string.Empty);
                }
                if (previous.Style != current.Style)
                {
                    objInfo.GetProperties()["adc"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Style, current.Style);
                }
                if (!VideoSettings.AreEqual(previous.Options, current.Options))
                {
                    objInfo.GetProperties()["ade"] = string.Format("原值:[{0}] 新值:[{1}]", string.Empty, string.Empty);
                }
                if (previous.Rate != current.Rate)
                {
                    objInfo.GetProperties()["adf"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Rate, current.Rate);
                }
                if (previous.Pitch != current.Pitch)
                {
                    objInfo.GetProperties()["adg"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Pitch, current.Pitch);
                }
                if (previous.Left != current.Left)
                {
                    objInfo.GetProperties()["adh"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Left, current.Left);
                }
                if (previous.Right != current.Right)
                {
                    objInfo.GetProperties()["adi"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Right, current.Right);
                }
                if (previous.Top != current.Top)
                {
                    objInfo.GetProperties()["adj"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Top, current.Top);
                }
                if (previous.Bottom != current.Bottom)
                {
                    objInfo.GetProperties()["adk"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Bottom, current.Bottom);
                }
                if (previous.Front != current.Front)
                {
                    objInfo.GetProperties()["adl"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Front, current.Front);
                }
                if (previous.Back != current.Back)
                {
                    objInfo.GetProperties()["adm"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Back, current.Back);
                }
                if (previous.Start != current.Start)
                {
                    objInfo.GetProperties()["adn"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Start, current.Start);
                }
                if (previous.End != current.End)
                {
                    objInfo.GetProperties()["ado"] = string.Format("原值:[{0}] 新值:[{1}]", previous.End, current.End);
                }
                if (previous.Anchor != current.Anchor)
                {
                    objInfo.GetProperties()["adp"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Anchor, current.Anchor);
                }
                if (previous.Cursor != current.Cursor)
                {
                    objInfo.GetProperties()["adq"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Cursor, current.Cursor);
                }
                if (previous.Span != current.Span)
                {
                    objInfo.GetProperties()["adr"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Span, current.Span);
                }
                if (previous.Shift != current.Shift)
                {
                    objInfo.GetProperties()["ads"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Shift, current.Shift);
                }
                if (previous.Radius != current.Radius)
                {
                    objInfo.GetProperties()["adt"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Radius, current.Radius);
                }
                if (previous.Ordinal != current.Ordinal)
                {
                    objInfo.GetProperties()["adu"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Ordinal, current.Ordinal);
                }
                if (previous.Position != current.Position)
                {
                    objInfo.GetProperties()["adv"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Position, current.Position);
                }
                if (previous.Ratio != current.Ratio)
                {
                    objInfo.GetProperties()["adw"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Ratio, current.Ratio);
                }
                if (previous.Scale != current.Scale)
                {
                    objInfo.GetProperties()["adx"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Scale, current.Scale);
                }
                if (previous.Rotation != current.Rotation)
                {
                    objInfo.GetProperties()["ady"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Rotation, current.Rotation);
                }
                if (previous.Tilt != current.Tilt)
                {
                    objInfo.GetProperties()["adz"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Tilt, current.Tilt);
                }
                if (previous.XOffset != current.XOffset)
                {
                    objInfo.GetProperties()["aea"] = string.Format("原值:[{0}] 新值:[{1}]", previous.XOffset, current.XOffset);
                }
                if (previous.YOffset != current.YOffset)
                {
                    objInfo.GetProperties()["aeb"] = string.Format("原值:[{0}] 新值:[{1}]", previous.YOffset, current.YOffset);
                }
                if (previous.ZOffset != current.ZOffset)
                {
                    objInfo.GetProperties()["aec"] = string.Format("原值:[{0}] 新值:[{1}]", previous.ZOffset, current.ZOffset);
                }
                if (previous.Width != current.Width)
                {
                    objInfo.GetProperties()["aed"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Width, current.Width);
                }
                if (previous.Alpha != current.Alpha)
                {
                    objInfo.GetProperties()["aee"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Alpha, current.Alpha);
                }
                if (previous.Beta != current.Beta)
                {
                    objInfo.GetProperties()["aef"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Beta, current.Beta);
                }
                if (previous.Gamma != current.Gamma)
                {
                    objInfo.GetProperties()["aeg"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Gamma, current.Gamma);
                }
                if (previous.Delta != current.Delta)
                {
                    objInfo.GetProperties()["aeh"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Delta, current.Delta);
                }
                if (previous.Epsilon != current.Epsilon)
                {
                    objInfo.GetProperties()["aei"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Epsilon, current.Epsilon);
                }
                if (previous.Zeta != current.Zeta)
                {
                    objInfo.GetProperties()["aej"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Zeta, current.Zeta);
                }
                if (previous.Eta != current.Eta)
                {
                    objInfo.GetProperties()["aek"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Eta, current.Eta);
                }
                if (previous.Theta != current.Theta)
                {
                    objInfo.GetProperties()["ael"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Theta, current.Theta);
                }
                if (previous.Iota != current.Iota)
                {
                    objInfo.GetProperties()["aem"] = string.Format("原值:[{0}] 新值:[{1}]", previous.Iota, current.Iota);
                }
            }
            else
            {
                // If either side has IsEnabled false, no field is compared. This marker key is
                // recorded instead, even when the two states are otherwise identical.
                objInfo.GetProperties()["haveFromCol1Value"] = null;
            }
        }
        else
        {
            // Exactly one side is null here. This marker key is recorded, and no field is
            // compared.
            objInfo.GetProperties()["objValue"] = null;
        }
        // This check also counts the marker keys written for the null and disabled cases. Because
        // they are never plain property keys, they count as disallowed unless the caller lists
        // them by name.
        if (objInfo.GetProperties().Count > 0)
        {
            // Despite its name, this counts the recorded keys that are not allowed to change.
            int intCanbeModifiedPropertysCount = 0;
            if (null != allowedModifiedProperties && allowedModifiedProperties.Count > 0)
            {
                foreach (string strOnePropertyName in objInfo.GetProperties().Keys)
                {
                    if (!allowedModifiedProperties.Contains(strOnePropertyName))
                    {
                        intCanbeModifiedPropertysCount++;
                    }
                }
            }
            else
            {
                intCanbeModifiedPropertysCount = objInfo.GetProperties().Count;
            }
            // Set the flag to true only when no recorded key falls outside the allowed list. For
            // example, changes to "acc" and "adh" with only "acc" allowed give a count of 1, so
            // the flag is false.
            objInfo.SetFlag(0 >= intCanbeModifiedPropertysCount);
        }
        return objInfo;
    }

    /// <summary>
    /// The four AreEqual overloads share one rule. The same reference, or both null, counts as
    /// equal. Exactly one null, or different lengths, counts as unequal. Otherwise elements are
    /// compared in order, and the loop stops at the first difference.
    /// </summary>
    private static bool AreEqual(ushort[] previous, ushort[] current)
    {
        bool result = true;
        // Comparing references first covers both-null and the same instance without walking the
        // array.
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
    /// Elements are compared with AudioSettings.AreEqual, so how it handles null entries decides
    /// the result for arrays that contain nulls.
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
    /// Elements are compared with ScalingMatrix.AreEqual, in index order. For example, two 64-entry
    /// arrays that differ only at index 63 are walked in full before returning false.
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
