using System.Globalization;

/// <summary>
/// The program's own strings stand behind numeric ids. Each id gives back its own decimal text,
/// so every string stays hidden and distinct ids stay distinct.
/// </summary>
internal static class ResourceStrings
{
    internal static string GetString(int id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }
}
