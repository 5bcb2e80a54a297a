using System.Collections.Generic;
using System.Collections.Generic;
using System.Text;

sealed class AudioSettings
{
    #region this_public_var

    internal int Channels = 0;
    internal int SampleRate = 0;
    internal int SampleSize = 0;

    #endregion

    internal System.Collections.Generic.Dictionary<string, object> ToDictionary()
    {
        System.Collections.Generic.Dictionary<string, object> results = new System.Collections.Generic.Dictionary<string, object> {
                { ResourceStrings.GetString(-1150874436) , this.Channels},
                { ResourceStrings.GetString(-1150874544) , this.SampleRate},
                { ResourceStrings.GetString(-1150874519) , this.SampleSize}
            };
        return results;
    }

    /// <summary>
    /// Returns false when both are null, as in VideoSettings.AreEqual.
    /// </summary>
    internal static bool AreEqual(AudioSettings first, AudioSettings second)
    {
        bool b = true;
        if (first == null && second == null)
        {
            b = false;
        }
        else if (first != null && second != null)
        {
            b = (first.Channels == second.Channels && first.SampleRate == second.SampleRate && first.SampleSize == second.SampleSize);
        }
        else
        {
            b = false;
        }
        return b;
    }
    /// <summary>
    /// Returns null for a null or empty array. Null entries stay null in the result.
    /// </summary>
    internal static System.Collections.Generic.Dictionary<string, object>[] ToDictionaries(AudioSettings[] keyFrames)
    {
        if (keyFrames == null || keyFrames.Length == 0)
        {
            return null;
        }
        System.Collections.Generic.Dictionary<string, object>[] results = new System.Collections.Generic.Dictionary<string, object>[keyFrames.Length];
        for (int i = 0; i < keyFrames.Length; i++)
        {
            if (keyFrames[i] != null)
            {
                results[i] = keyFrames[i].ToDictionary();
            }
        }
        return results;
    }
}
