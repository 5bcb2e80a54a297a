/*
 * Holds an on/off flag and an integer level, and turns them into a two-entry dictionary keyed by
 * ResourceStrings lookups.
 */
using System.Collections.Generic;
using System.Text;

sealed class StreamFlags
{
    #region this_public_var

    internal bool IsEnabled = false;
    internal int Level = 0;

    #endregion

    internal System.Collections.Generic.Dictionary<string, object> ToDictionary()
    {
        // Values are boxed as bool and int, and every call builds a new dictionary.
        System.Collections.Generic.Dictionary<string, object> results = new System.Collections.Generic.Dictionary<string, object> {
                { ResourceStrings.GetString(-1150867561) , this.IsEnabled},
                { ResourceStrings.GetString(-1150867549) , this.Level}
            };
        return results;
    }
}
