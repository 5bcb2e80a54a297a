/*
 * Holds three integer settings, turns one instance or an array of instances into string-keyed
 * dictionaries, and compares two instances field by field. The keys come from ResourceStrings
 * lookups, so code that reads these dictionaries must use the same lookups.
 */
using System.Collections.Generic;
using System.Text;

sealed class AudioSettings
{
    #region this_public_var

    internal int MaxDecPicBuffering = 0;
    internal int NumReorderPics = 0;
    internal int MaxLatencyIncrease = 0;

    #endregion

    internal System.Collections.Generic.Dictionary<string, object> ToDictionary()
    {
        // Each entry pairs a looked-up key with the current field value boxed as an int, and every
        // call builds a new dictionary.
        System.Collections.Generic.Dictionary<string, object> results = new System.Collections.Generic.Dictionary<string, object> {
                { ResourceStrings.GetString(-1150874436) , this.MaxDecPicBuffering},
                { ResourceStrings.GetString(-1150874544) , this.NumReorderPics},
                { ResourceStrings.GetString(-1150874519) , this.MaxLatencyIncrease}
            };
        return results;
    }

    /// <summary>
    /// Two nulls return false, and so does a single null. Only two non-null instances with all
    /// three fields equal return true.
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
            b = (first.MaxDecPicBuffering == second.MaxDecPicBuffering && first.NumReorderPics == second.NumReorderPics && first.MaxLatencyIncrease == second.MaxLatencyIncrease);
        }
        else
        {
            b = false;
        }
        return b;
    }
    internal static System.Collections.Generic.Dictionary<string, object>[] ToDictionaries(AudioSettings[] layers)
    {
        // Null or empty input gives null, not an empty array.
        if (layers == null || layers.Length == 0)
        {
            return null;
        }
        System.Collections.Generic.Dictionary<string, object>[] results = new System.Collections.Generic.Dictionary<string, object>[layers.Length];
        for (int i = 0; i < layers.Length; i++)
        {
            // A null element leaves a null slot, so the result has the same length and indexes as
            // the input.
            if (layers[i] != null)
            {
                results[i] = layers[i].ToDictionary();
            }
        }
        return results;
    }
}
