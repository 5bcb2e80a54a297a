using System;
using System.Collections.Generic;
using System.Collections.Generic;
using System.Text;

sealed class VideoSettings
{
    #region this_public_var

    internal byte Profile = 0;
    internal byte Level = 0;
    internal int Width = 0;
    internal int Height = 0;
    internal byte Flags = 0;

    #endregion

    internal System.Collections.Generic.Dictionary<string, object> ToDictionary()
    {
        System.Collections.Generic.Dictionary<string, object> results = new System.Collections.Generic.Dictionary<string, object> {
                { ResourceStrings.GetString(-1150867660) , this.Profile},
                { ResourceStrings.GetString(-1150868284) , this.Level},
                { ResourceStrings.GetString(-1150873595) , this.Width},
                { ResourceStrings.GetString(-1150873574) , this.Height},
                { ResourceStrings.GetString(-1150873537), this.Flags}
            };
        return results;
    }

    /// <summary>
    /// Returns false when both are null. Equality needs two non-null instances with every field
    /// equal.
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
            b = (first.Profile == second.Profile && first.Level == second.Level && first.Width == second.Width && first.Height == second.Height && first.Flags == second.Flags);
        }
        else
        {
            b = false;
        }
        return b;
    }
}
