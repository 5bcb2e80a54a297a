using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// The link with the parent program: the test process plays the parent, as the stand-in
// stubs/ParentProgram does, through the program's own Tracer; the program runs under mono from its start.
public class ParentLinkTests
{
    // A notice is ProcessIdentity.Serialize's text: its hidden format, then one hidden argument format
    // per argument (a segment's start has 3, its end 5, the final notice 7).
    private const string Notice = "-1150876375", Argument = "-1150846265";
    private static readonly int Self = Process.GetCurrentProcess().Id;

    // h264_aac.flv with its frames played rounds times (timestamps running on), without the closing
    // PreviousTagSize (a live stream cut after a tag) unless trailer.
    private static byte[] Stream(int rounds, bool trailer)
    {
        var tags = RecordingTests.Parse(File.ReadAllBytes(TestSupport.DataPath("h264_aac.flv")));
        var head = tags.Where(t => t.Type == 18 || t.IsHeader);
        var frames = tags.Where(t => t.Type != 18 && !t.IsHeader).ToList();
        byte[] flv = RecordingTests.Build(5, head.Concat(Enumerable.Range(0, rounds).SelectMany(round => frames.Select(t => t.With(t.Ts + (uint)round * 3200)))));
        return trailer ? flv : flv.Take(flv.Length - 4).ToArray();
    }

    private sealed class Child : IDisposable
    {
        internal readonly StreamServer Server;
        internal readonly Process Process;
        internal readonly string Output;
        internal readonly List<string> Notices = new List<string>();
        internal DateTime FinalAt;
        private readonly StringBuilder log = new StringBuilder();

        internal Child(byte[] stream, bool paced, string options, bool listen = true)
        {
            Server = new StreamServer(stream, paced);
            Server.Start();
            Output = Path.Combine(TestSupport.NewTempDir(), "rec.flv");
            Process = TestSupport.Start(options + " --host-name " + Server.Url + " --log-file-path " + Output);
            Process.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            Process.BeginOutputReadLine();
            if (listen)
            {
                Tracer.Receive(Process.Id, m => { lock (Notices) { Notices.Add(m); if (m == Notice + Repeat(7)) FinalAt = DateTime.Now; } return "answer"; });
            }
        }

        internal int Count(int arguments) { lock (Notices) return Notices.Count(m => m == Notice + Repeat(arguments)); }

        internal string Log { get { lock (log) return log.ToString(); } }

        internal void Exit(int timeoutMs)
        {
            Assert.True(Process.WaitForExit(timeoutMs), "still running:\n" + log);
            Process.WaitForExit();
            Assert.Equal(0, Process.ExitCode);
        }

        public void Dispose()
        {
            try { if (!Process.HasExited) Process.Kill(); } catch { }
            Server.Dispose();
        }
    }

    private static string Repeat(int arguments)
    {
        return string.Concat(Enumerable.Repeat(Argument, arguments));
    }

    private static string StopRequest(int nameId)
    {
        return Self + "$1$" + ResourceStrings.GetString(nameId);
    }

    private static void AssertWholeFlv(string path)
    {
        Assert.True(RecordingTests.Parse(File.ReadAllBytes(path)).Count > 2);
    }

    [Fact]
    public void ParentReceivesSegmentAndFinalNoticesAndItsAnswersReachTheProgram()
    {
        using (var child = new Child(Stream(1, false), true, "--compress --worker-count " + Self + " --debug --headless --port 0 --max-bytes 2000"))
        {
            child.Exit(60000);
            DateTime exitedAt = DateTime.Now;
            // One start notice a segment (its start line is -1150861789), an end notice for each
            // segment before the last, and one final notice.
            int segments = child.Log.Split('\n').Count(line => line.Trim() == "-1150861789");
            Assert.True(segments >= 3);
            Assert.Equal(segments, child.Count(3));
            Assert.Equal(segments - 1, child.Count(5));
            Assert.Equal(1, child.Count(7));
            Assert.Equal(2 * segments, child.Notices.Count);
            // The final notice waits for the answer: had it not come, the program would wait 5 s more.
            Assert.True((exitedAt - child.FinalAt).TotalMilliseconds < 3500);
        }
    }

    [Theory]
    [InlineData(-1150863395)]
    [InlineData(-1150863381)]
    public void StopRequestFromTheParentEndsTheRecordingWithAWholeFlv(int stopId)
    {
        using (var child = new Child(Stream(10, true), true, "--compress --worker-count " + Self + " --debug"))
        {
            for (int i = 0; i < 300 && child.Count(3) == 0; i++) Thread.Sleep(50);
            Thread.Sleep(1000);
            string reply;
            // The program exits inside its handler, so no reply comes back.
            Tracer.TrySend(child.Process.Id, StopRequest(stopId), out reply);
            child.Exit(8000);
            AssertWholeFlv(child.Output);
        }
    }

    [Fact]
    public void NoNoticeWithoutDebug()
    {
        using (var child = new Child(Stream(1, false), false, "--compress --worker-count " + Self))
        {
            child.Exit(60000);
            Thread.Sleep(500);
            AssertWholeFlv(child.Output);
            Assert.Empty(child.Notices);
        }
    }

    [Fact]
    public void StopRequestFromAnotherProcessThanTheParentIsNotHandled()
    {
        using (Process parent = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
        using (var child = new Child(Stream(5, true), true, "--compress --worker-count " + parent.Id, false))
        {
            for (int i = 0; i < 300 && (!File.Exists(child.Output) || new FileInfo(child.Output).Length < 1000); i++) Thread.Sleep(50);
            string reply;
            Assert.False(Tracer.TrySend(child.Process.Id, StopRequest(-1150863381), out reply));
            Assert.False(child.Process.HasExited);
            parent.Kill();
        }
    }

    // --workers: Escape typed at the console (a terminal from script(1)) ends the recording the same way.
    [Fact]
    public void EscapeAtTheConsoleEndsTheRecordingWithAWholeFlv()
    {
        using (var server = new StreamServer(Stream(10, true), true))
        {
            server.Start();
            string output = Path.Combine(TestSupport.NewTempDir(), "rec.flv");
            var info = new ProcessStartInfo("script", "-qfec \"mono '" + TestSupport.ExePath + "' --compress --workers --host-name " + server.Url + " --log-file-path '" + output + "'\" /dev/null")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (Process console = Process.Start(info))
            {
                console.BeginOutputReadLine();
                for (int i = 0; i < 300 && (!File.Exists(output) || new FileInfo(output).Length < 1000); i++) Thread.Sleep(50);
                console.StandardInput.Write('\u001b');
                console.StandardInput.Flush();
                bool exited = console.WaitForExit(8000);
                if (!exited) console.Kill();
                Assert.True(exited);
                Assert.Equal(0, console.ExitCode);
                AssertWholeFlv(output);
            }
        }
    }
}
