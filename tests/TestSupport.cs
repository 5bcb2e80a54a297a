using System;
using System.Diagnostics;
using System.IO;
using System.Text;

internal sealed class RunResult
{
    internal int ExitCode;
    internal string Output;
}

/// <summary>Starts the program under mono from its start, as a user does, and finds test data.</summary>
internal static class TestSupport
{
    internal static string ExePath
    {
        get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FLVParseDownloader.exe"); }
    }

    internal static string DataPath(string name)
    {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
    }

    internal static string NewTempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "flvtest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    internal static Process Start(string arguments, bool redirectInput = false)
    {
        // The exe path is quoted so a base folder with spaces stays one argument to mono.
        var info = new ProcessStartInfo("mono", "\"" + ExePath + "\" " + arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = redirectInput,
        };
        return Process.Start(info);
    }

    internal static RunResult Run(string arguments, int timeoutMs = 60000)
    {
        using (Process process = Start(arguments))
        {
            var output = new StringBuilder();
            // Both streams land in one buffer; the lock is needed because the handlers run on
            // other threads.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (!process.WaitForExit(timeoutMs))
            {
                // Killed before throwing so a hung run does not outlive the test.
                process.Kill();
                throw new TimeoutException("the program did not end within " + timeoutMs + " ms:\n" + output);
            }
            // The untimed wait returns only once the redirected output has been read to its end,
            // so no line is lost.
            process.WaitForExit();
            lock (output) return new RunResult { ExitCode = process.ExitCode, Output = output.ToString() };
        }
    }
}
