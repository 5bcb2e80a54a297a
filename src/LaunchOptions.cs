/*
 * Turns the command line into a static table of names and values, then serves typed values from
 * it. ParseArguments must run before any getter, and each run starts from an empty table; until it
 * runs, every getter returns its default. Switches are stored with a null value and read by
 * presence. Options with a value keep the text, and number options are parsed again by their
 * getter on each call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Writes the program's lines to standard output, where the parent program reads them.
/// </summary>
internal static class ErrorReporter2
{
    /// <summary>
    /// Flushing after each line hands it on at once instead of leaving it in the output buffer.
    /// </summary>
    internal static void WriteLine(string line)
    {
        Console.Out.WriteLine(line);
        Console.Out.Flush();
    }
}

/// <summary>
/// The command line: "--name value" options and "--name" switches. An unknown option, or a value
/// that is missing or malformed, throws; what was read before it is kept.
/// </summary>
internal static class LaunchOptions
{
    /// <summary>
    /// Names here take no value, so the token after one is parsed as the next option.
    /// </summary>
    private static readonly HashSet<string> switches = new HashSet<string>
    {
        "silent", "daemon", "no-window", "debug", "reset", "show-help", "recursive", "headless", "compress", "workers"
    };

    private static readonly HashSet<string> textOptions = new HashSet<string>
    {
        "host-name", "log-file-path", "output-directory", "plugin-path", "config-file", "key-file", "certificate-path", "file-names", "label"
    };

    /// <summary>
    /// Values of these are checked as whole numbers during parsing, while text options accept any
    /// token that does not begin with "--".
    /// </summary>
    private static readonly HashSet<string> numberOptions = new HashSet<string>
    {
        "timeout-milliseconds", "interval-seconds", "priority", "retries", "port", "max-bytes", "worker-count"
    };

    /// <summary>
    /// Shared by every call; a name given twice keeps the later value.
    /// </summary>
    private static readonly Dictionary<string, string> values = new Dictionary<string, string>();

    internal static void ParseArguments(string[] args)
    {
        values.Clear();
        for (int i = 0; i < args.Length; i++)
        {
            // A token without "--" gets no name and falls through to the unknown-option error, as
            // does a bare "--".
            string name = args[i].StartsWith("--", StringComparison.Ordinal) ? args[i].Substring(2) : null;
            if (name != null && switches.Contains(name))
            {
                values[name] = null;
            }
            else if (name != null && (textOptions.Contains(name) || numberOptions.Contains(name)))
            {
                // A following token that starts with "--" counts as a missing value, so "-5" is
                // taken as a value but "--5" is not.
                if (i + 1 >= args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    throw new ArgumentException("option --" + name + " needs a value");
                }
                long number;
                // NumberStyles.Integer allows surrounding white space and a leading sign, and the
                // range checked is that of long.
                if (numberOptions.Contains(name) && !long.TryParse(args[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                {
                    throw new FormatException("option --" + name + " takes a whole number, not " + args[i + 1]);
                }
                // The increment consumes the value so the loop does not read it as an option.
                values[name] = args[++i];
            }
            else
            {
                throw new ArgumentException("unknown option " + args[i]);
            }
        }
    }

    private static string GetText(string name)
    {
        string value;
        return values.TryGetValue(name, out value) ? value : null;
    }

    private static int GetInt(string name, int defaultValue)
    {
        string value = GetText(name);
        // Parsed on every call; a stored value outside the int range throws OverflowException
        // here.
        return value == null ? defaultValue : int.Parse(value, CultureInfo.InvariantCulture);
    }

    internal static string GetStreamUrl() { return GetText("host-name"); }
    internal static string GetOutputPath() { return GetText("log-file-path"); }
    internal static string GetAccept() { return GetText("output-directory"); }
    internal static string GetUserAgent() { return GetText("plugin-path"); }
    internal static string GetReferer() { return GetText("config-file"); }
    internal static string GetFirstExtraHeader() { return GetText("key-file"); }
    internal static string GetSecondExtraHeader() { return GetText("certificate-path"); }
    /// <summary>
    /// Without the option the timeout is 30000; the other int getters default to 0.
    /// </summary>
    internal static int GetTimeoutMilliseconds() { return GetInt("timeout-milliseconds", 30000); }
    internal static int GetReorderWindowSize() { return GetInt("interval-seconds", 0); }
    internal static int GetAudioShift() { return GetInt("priority", 0); }
    internal static int GetVideoShift() { return GetInt("retries", 0); }
    internal static int GetCutMode() { return GetInt("port", 0); }
    internal static int GetWorkerCount() { return GetInt("worker-count", 0); }
    internal static string GetLabel() { return GetText("label"); }
    /// <summary>
    /// Switch getters test presence only, since switches store null.
    /// </summary>
    internal static bool GetRawCopy() { return values.ContainsKey("silent"); }
    internal static bool GetRelativeTimestamps() { return values.ContainsKey("daemon"); }
    internal static bool GetReorderWindow() { return values.ContainsKey("no-window"); }
    internal static bool GetNotifyParent() { return values.ContainsKey("debug"); }
    internal static bool GetDetectReset() { return values.ContainsKey("reset"); }
    internal static bool GetWriteHeaderInfo() { return values.ContainsKey("show-help"); }
    internal static bool GetCompareHeaders() { return values.ContainsKey("recursive"); }
    internal static bool GetCutSegments() { return values.ContainsKey("headless"); }
    internal static bool GetCompress() { return values.ContainsKey("compress"); }
    internal static bool GetWatchEscape() { return values.ContainsKey("workers"); }

    internal static long GetCutLimit()
    {
        string value = GetText("max-bytes");
        // Parsed as long, the same range ParseArguments checked; 0 when the option is absent.
        return value == null ? 0 : long.Parse(value, CultureInfo.InvariantCulture);
    }

    internal static string[] GetAllowedChanges()
    {
        string value = GetText("file-names");
        // Empty pieces are dropped, so "a,,b," gives a and b; without the option the result is an
        // empty array, not null.
        return value == null ? new string[0] : value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
    }
}
