using System.Diagnostics;
using Xunit;

public class StartTests
{
    [Theory]
    [InlineData("", 101)]
    [InlineData("--worker-count 1", 102)]
    [InlineData("--worker-count 2147483000 --label X", 103)]
    [InlineData("--worker-count {parent} --label NOTAKNOWNLABEL", 402)]
    [InlineData("--worker-count {parent} --label -1150862376", 403)]
    public void ParentCheckRefusesAStartWithoutItsParent(string arguments, int exitCode)
    {
        // {parent} becomes this test's own process id, a parent that is alive.
        string args = arguments.Replace("{parent}", Process.GetCurrentProcess().Id.ToString());
        RunResult result = TestSupport.Run(args + " --host-name http://127.0.0.1:1/live.flv");
        // Unix keeps the low 8 bits of an exit code: 402 and 403 arrive as 146 and 147.
        Assert.Equal(exitCode & 0xFF, result.ExitCode);
    }

    [Fact]
    public void CompressSkipsTheCheckAndReportsWhatIsMissing()
    {
        RunResult noUrl = TestSupport.Run("--compress");
        Assert.Equal(0, noUrl.ExitCode);
        Assert.Contains("-1150863777", noUrl.Output);

        RunResult noPath = TestSupport.Run("--compress --host-name http://127.0.0.1:1/live.flv");
        Assert.Equal(0, noPath.ExitCode);
        Assert.Contains("-1150863689", noPath.Output);

        RunResult badOption = TestSupport.Run("--compress --bogus");
        Assert.Equal(0, badOption.ExitCode);
        Assert.Contains("-1150862636", badOption.Output);
        Assert.Contains("-1150863777", badOption.Output);
    }

    [Theory]
    [InlineData(new[] { "--compress", "--unknown" }, "unknown option --unknown")]
    [InlineData(new[] { "--compress", "--log-file-path" }, "needs a value")]
    [InlineData(new[] { "--compress", "--port", "--debug" }, "needs a value")]
    [InlineData(new[] { "--compress", "--timeout-milliseconds", "soon" }, "whole number")]
    public void ParserRejectsUnknownOrMissingOrMalformedValues(string[] args, string message)
    {
        // ThrowsAny because only the message is fixed, not the exception type.
        var error = Assert.ThrowsAny<System.Exception>(() => LaunchOptions.ParseArguments(args));
        Assert.Contains(message, error.Message);
        // --compress, read before the bad argument, stays set in LaunchOptions' static state.
        Assert.True(LaunchOptions.GetCompress());
    }

    [Fact]
    public void ParserReadsValuesAndSwitches()
    {
        LaunchOptions.ParseArguments(new[] { "--priority", "-800", "--file-names", "a,b", "--max-bytes", "5000000000", "--reset" });
        Assert.Equal(-800, LaunchOptions.GetAudioShift());
        Assert.Equal(new[] { "a", "b" }, LaunchOptions.GetAllowedChanges());
        // 5000000000 exceeds int range, so the cut limit is a long.
        Assert.Equal(5000000000L, LaunchOptions.GetCutLimit());
        Assert.True(LaunchOptions.GetDetectReset());
        // Options not given read back as their defaults.
        Assert.False(LaunchOptions.GetRelativeTimestamps());
        Assert.Equal(30000, LaunchOptions.GetTimeoutMilliseconds());
    }
}
