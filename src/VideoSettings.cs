/*
 * Holds five settings, three bytes and two integers. It converts them to a dictionary keyed by
 * ResourceStrings lookups and compares two instances field by field.
 */
using System;
using System.Collections.Generic;
using System.Text;

sealed class VideoSettings
{
    #region this_public_var

    internal byte LumaBitDepth = 0;
    internal byte ChromaBitDepth = 0;
    internal int Log2MinCbSize = 0;
    internal int Log2MaxCbSize = 0;
    internal byte LoopFilterDisabled = 0;

    #endregion

    internal System.Collections.Generic.Dictionary<string, object> ToDictionary()
    {
        // Values are boxed as their field types, so the byte fields come out as byte, not int.
        System.Collections.Generic.Dictionary<string, object> results = new System.Collections.Generic.Dictionary<string, object> {
                { ResourceStrings.GetString(-1150867660) , this.LumaBitDepth},
                { ResourceStrings.GetString(-1150868284) , this.ChromaBitDepth},
                { ResourceStrings.GetString(-1150873595) , this.Log2MinCbSize},
                { ResourceStrings.GetString(-1150873574) , this.Log2MaxCbSize},
                { ResourceStrings.GetString(-1150873537), this.LoopFilterDisabled}
            };
        return results;
    }

    /// <summary>
    /// True only for two non-null instances equal in all five fields. Two nulls give false, and so
    /// does one null.
    /// </summary>
    internal static bool AreEqual(VideoSettings first, VideoSettings second)
    {
        bool b = true;
        if (first == null && second == null)
        {
            b = false;
        }
        else if (first != null && second != null)
        {
            b = (first.LumaBitDepth == second.LumaBitDepth && first.ChromaBitDepth == second.ChromaBitDepth && first.Log2MinCbSize == second.Log2MinCbSize && first.Log2MaxCbSize == second.Log2MaxCbSize && first.LoopFilterDisabled == second.LoopFilterDisabled);
        }
        else
        {
            b = false;
        }
        return b;
    }
}
