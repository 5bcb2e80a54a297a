/*
 * Runs the built program from its start against StreamServer and checks the FLV files it writes.
 * Tag, Parse and Build read and make FLV byte streams, and other test classes use them too. Record
 * serves one body all at once and records it into a new folder. Output and AssertPlayable then
 * parse the written file and check that its tags are in a playable order. Each test builds its
 * input from the sample tags, changing times, order or content, and checks what the program made
 * of it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

/// <summary>Recording jobs, each run from the program's start against the stand-in server.</summary>
public class RecordingTests
{
    /// <summary>
    /// One FLV tag: the tag type, its 32-bit timestamp in ms, its body, and the PreviousTagSize
    /// that stood before it.
    /// </summary>
    internal sealed class Tag
    {
        internal int Type;
        internal uint Ts;
        internal byte[] Body;
        internal int PrevSize;
        /// <summary>
        /// Audio (8) and video (9) bodies give their packet type in byte 1: 0 is a sequence header
        /// and 1 is a frame.
        /// </summary>
        internal bool IsHeader { get { return (Type == 8 || Type == 9) && Body.Length > 1 && Body[1] == 0; } }
        internal bool IsFrame { get { return (Type == 8 || Type == 9) && Body.Length > 1 && Body[1] == 1; } }
        /// <summary>
        /// The upper nibble of byte 0 of a video body is the frame type, and 1 means a key frame.
        /// </summary>
        internal bool IsKey { get { return Type == 9 && Body[0] >> 4 == 1 && Body[1] == 1; } }
        /// <summary>
        /// Gives a new timestamp. The new tag shares the same body array, and PrevSize is left at
        /// 0, which Build does not read.
        /// </summary>
        internal Tag With(uint ts) { return new Tag { Type = Type, Ts = ts, Body = Body }; }
    }

    /// <summary>Splits an FLV file into its tags; checks the file header, every previous-tag size and the end marker.</summary>
    internal static List<Tag> Parse(byte[] flv)
    {
        // 13 bytes are the 9-byte file header plus the first PreviousTagSize.
        Assert.True(flv.Length >= 13, "file too short: " + flv.Length);
        Assert.Equal(new byte[] { 0x46, 0x4c, 0x56, 1 }, flv.Take(4).ToArray());
        // The data offset at byte 5 must be 9, so tags start right after the header.
        Assert.Equal(9, Int(flv, 5, 4));
        var tags = new List<Tag>();
        int pos = 9, last = 0;
        while (true)
        {
            // Each PreviousTagSize must be 11 plus the body size of the tag before it, and 0
            // before the first tag.
            Assert.Equal(last, Int(flv, pos, 4));
            pos += 4;
            // The file must end exactly after a PreviousTagSize. If a tail is cut inside a tag, a
            // later read goes past the array and fails.
            if (pos == flv.Length) return tags;
            int size = Int(flv, pos + 1, 3);
            // Only the low 5 bits of the first byte are the type. The timestamp takes 3 bytes and
            // then an upper byte: bytes 00 0B B8 00 give 3000.
            tags.Add(new Tag { Type = flv[pos] & 0x1f, Ts = (uint)(Int(flv, pos + 4, 3) | flv[pos + 7] << 24), Body = flv.Skip(pos + 11).Take(size).ToArray(), PrevSize = last });
            last = 11 + size;
            pos += last;
        }
    }

    static int Int(byte[] b, int pos, int n)
    {
        int v = 0;
        // Reads the bytes big-endian: 00 00 09 gives 9.
        for (int i = 0; i < n; i++) v = v << 8 | b[pos + i];
        return v;
    }

    internal static byte[] Build(byte flags, IEnumerable<Tag> tags)
    {
        var ms = new MemoryStream();
        // The header ends with data offset 9. The flags byte sets which tracks the header
        // announces: 1 video, 4 audio, 5 both.
        ms.Write(new byte[] { 0x46, 0x4c, 0x56, 1, flags, 0, 0, 0, 9 }, 0, 9);
        int last = 0;
        foreach (var t in tags)
        {
            int n = t.Body.Length;
            // Writes 15 bytes: the 4-byte PreviousTagSize, then the 11-byte tag header. The
            // timestamp is written as 3 low bytes, then the upper byte, then a zero stream id.
            ms.Write(new byte[] { (byte)(last >> 24), (byte)(last >> 16), (byte)(last >> 8), (byte)last, (byte)t.Type, (byte)(n >> 16), (byte)(n >> 8), (byte)n,
                (byte)(t.Ts >> 16), (byte)(t.Ts >> 8), (byte)t.Ts, (byte)(t.Ts >> 24), 0, 0, 0 }, 0, 15);
            ms.Write(t.Body, 0, n);
            last = 11 + n;
        }
        // The closing PreviousTagSize lets Parse end cleanly on the returned bytes.
        ms.Write(new byte[] { (byte)(last >> 24), (byte)(last >> 16), (byte)(last >> 8), (byte)last }, 0, 4);
        return ms.ToArray();
    }

    static readonly byte[] Sample = File.ReadAllBytes(TestSupport.DataPath("h264_aac.flv"));
    /// <summary>
    /// SampleTags parses again on each read, so a test may change its list without touching other
    /// tests.
    /// </summary>
    static List<Tag> SampleTags { get { return Parse(Sample); } }

    /// <summary>Serves body once and records it into a new folder with the given options.</summary>
    static RunResult Record(byte[] body, string options, out string dir)
    {
        dir = TestSupport.NewTempDir();
        // The server is not paced, so the whole body goes out at once and the program sees the
        // stream end quickly.
        using (var server = new StreamServer(body, false))
        {
            server.Start();
            return TestSupport.Run("--compress --host-name " + server.Url + " --log-file-path \"" + Path.Combine(dir, "rec.flv") + "\" " + options);
        }
    }

    static List<Tag> Output(string dir, string name = "rec.flv")
    {
        return Parse(File.ReadAllBytes(Path.Combine(dir, name)));
    }

    /// <summary>Metadata first, both sequence headers before the first frame, frames in rising time order.</summary>
    static void AssertPlayable(List<Tag> tags)
    {
        Assert.Equal(18, tags[0].Type);
        int firstFrame = tags.FindIndex(t => t.IsFrame);
        Assert.True(firstFrame > 0);
        Assert.Contains(tags.Take(firstFrame), t => t.Type == 9 && t.IsHeader);
        Assert.Contains(tags.Take(firstFrame), t => t.Type == 8 && t.IsHeader);
        // The first frame may be audio, but a video frame in that place must be a key frame.
        Assert.True(tags[firstFrame].IsKey || tags[firstFrame].Type == 8);
        var frames = tags.Where(t => t.IsFrame).ToList();
        // Timestamps may repeat but never fall.
        for (int i = 1; i < frames.Count; i++) Assert.True(frames[i].Ts >= frames[i - 1].Ts, "timestamp falls at frame " + i);
    }

    /// <summary>Whole input, and input cut inside a tag near its end: the cut tag is dropped, the file still whole.</summary>
    [Theory]
    [InlineData(0)]
    [InlineData(1000)]
    public void RecordWritesWholeFlvAndEndsAtStreamEnd(int cut)
    {
        string dir;
        var run = Record(Sample.Take(Sample.Length - cut).ToArray(), "", out dir);
        Assert.Equal(0, run.ExitCode);
        var tags = Output(dir);
        AssertPlayable(tags);
        // end follows the end offset of each tag together with the PreviousTagSize after it, each
        // tag adding 15 plus its body. A tag counts when its bytes, apart from that last size
        // field, fit in the cut input.
        int end = 13;
        // The assignment runs before the && check, so end moves forward for every tag, not just
        // for frames. With cut 0 every frame is expected; with 1000 the frames whose bytes reach
        // into the last 1000 bytes are not.
        Assert.Equal(SampleTags.Count(t => (end += 15 + t.Body.Length) - 4 <= Sample.Length - cut && t.IsFrame), tags.Count(t => t.IsFrame));
    }

    [Fact]
    public void NoServerTriesThreeTimesAndWritesNothing()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // Takes a free port and closes it again, so nothing answers there.
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string dir = TestSupport.NewTempDir();
        var run = TestSupport.Run("--compress --host-name http://127.0.0.1:" + port + "/live.flv --log-file-path \"" + Path.Combine(dir, "rec.flv") + "\"");
        Assert.Equal(0, run.ExitCode);
        // The same line is printed three times.
        Assert.Equal(3, run.Output.Split('\n').Count(l => l.Trim() == "-1150862636"));
        Assert.Empty(Directory.GetFiles(dir));
    }

    [Fact]
    public void SilentKeepsRawCopyOfServedBytes()
    {
        string dir;
        var run = Record(Sample, "--silent", out dir);
        Assert.Equal(0, run.ExitCode);
        // The only file besides rec.flv must hold exactly the served bytes.
        string raw = Directory.GetFiles(dir).Single(f => Path.GetFileName(f) != "rec.flv");
        Assert.Equal(Sample, File.ReadAllBytes(raw));
    }

    /// <summary>A video-only stream starting at 5 s: --daemon moves its first frame to 0, without it the time stays.</summary>
    [Theory]
    [InlineData("--daemon", 0u)]
    [InlineData("", 5000u)]
    public void DaemonStartsFirstFrameAtZero(string options, uint expected)
    {
        // Leaves out the audio tags and marks the header as video only (flags 1). Every tag is
        // moved 5000 ms later.
        var body = Build(1, SampleTags.Where(t => t.Type != 8).Select(t => t.With(t.Ts + 5000)));
        string dir;
        Record(body, options, out dir);
        Assert.Equal(expected, Output(dir).First(t => t.IsFrame).Ts);
    }

    /// <summary>An audio-only stream: with no video header in sight, FlvWriter flushes the tags it held and the one at hand.</summary>
    [Fact]
    public void AudioOnlyStreamKeepsEveryFrame()
    {
        // Leaves out the video tags and marks the header as audio only (flags 4).
        var audio = SampleTags.Where(t => t.Type != 9).ToList();
        string dir;
        Record(Build(4, audio), "", out dir);
        Assert.Equal(audio.Count(t => t.IsFrame), Output(dir).Count(t => t.IsFrame));
    }

    /// <summary>Two frames arrive out of time order; the reorder window puts them back in order.</summary>
    [Theory]
    [InlineData("--no-window --interval-seconds 5", true)]
    [InlineData("", false)]
    public void ReorderWindowSortsTags(string options, bool sorted)
    {
        var tags = SampleTags;
        // Swaps the first frame at or after 500 ms with the tag after it. The next line checks
        // that their times really are out of order now.
        int i = tags.FindIndex(t => t.IsFrame && t.Ts >= 500);
        var swap = tags[i]; tags[i] = tags[i + 1]; tags[i + 1] = swap;
        Assert.True(tags[i].Ts > tags[i + 1].Ts);
        string dir;
        Record(Build(5, tags), options, out dir);
        var frames = Output(dir).Where(t => t.IsFrame).ToList();
        // Compares whether the written frames come out in order with whether they are expected to.
        Assert.Equal(sorted, Enumerable.Range(1, frames.Count - 1).All(k => frames[k].Ts >= frames[k - 1].Ts));
    }

    [Fact]
    public void PriorityAndRetriesShiftAudioAndVideoClampedAtZero()
    {
        string dir;
        Record(Sample, "--priority -60 --retries -40", out dir);
        var output = Output(dir);
        foreach (int type in new[] { 8, 9 })
        {
            // Audio moves by -60 and video by -40. A time of 0 stays 0, and a result below 0
            // becomes 0: audio at 30 gives 0, and at 100 gives 40.
            long shift = type == 8 ? -60 : -40;
            var expected = SampleTags.Where(t => t.Type == type && t.IsFrame).Select(t => t.Ts == 0 ? 0 : Math.Max(0, t.Ts + shift));
            Assert.Equal(expected, output.Where(t => t.Type == type && t.IsFrame).Select(t => (long)t.Ts));
        }
    }

    /// <summary>Later segments all take the hidden format's one name, beside the output.</summary>
    static List<Tag> AssertTwoSegments(string dir)
    {
        // Sorting is ordinal, so the segment name comes before "rec.flv".
        Assert.Equal(new[] { "-1150861804", "rec.flv" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        var second = Output(dir, "-1150861804");
        AssertPlayable(Output(dir));
        AssertPlayable(second);
        return second;
    }

    [Fact]
    public void TimestampJumpOfThreeMinutesStartsNewSegment()
    {
        var tags = SampleTags;
        // From the first key frame at or after 1 s, every tag is moved 180000 ms later.
        int cut = tags.FindIndex(t => t.IsKey && t.Ts >= 1000);
        string dir;
        var run = Record(Build(5, tags.Select((t, k) => k >= cut ? t.With(t.Ts + 180000) : t)), "", out dir);
        Assert.Equal(0, run.ExitCode);
        // The second segment holds exactly the frames from that key frame on.
        Assert.Equal(tags.Count(t => t.IsFrame && t.Ts >= tags[cut].Ts), AssertTwoSegments(dir).Count(t => t.IsFrame));
    }

    /// <summary>Port 0 cuts at the first key frame once N - 1000 ms are written, port 1 once N bytes are.</summary>
    [Theory]
    [InlineData(0, 2500)]
    [InlineData(1, 20000)]
    public void HeadlessCutsAtKeyFrameAfterLimit(int port, int limit)
    {
        string dir;
        Record(Sample, "--headless --port " + port + " --max-bytes " + limit, out dir);
        var first = Output(dir);
        // The second segment must start its video with a key frame.
        Assert.True(AssertTwoSegments(dir).First(t => t.IsFrame && t.Type == 9).IsKey);
        var lastFrame = first.Last(t => t.IsFrame);
        // cutTs is the time of the first key frame after the last frame of the first file, the
        // latest place a cut can fall.
        uint cutTs = SampleTags.First(t => t.IsKey && t.Ts > lastFrame.Ts).Ts;
        long length = new FileInfo(Path.Combine(dir, "rec.flv")).Length;
        // Port 0 allows 100 ms slack below the time limit. Port 1 allows up to half the sample
        // beyond the byte limit while waiting for the key frame.
        if (port == 0) Assert.InRange<long>(lastFrame.Ts, limit - 1000 - 100, cutTs);
        else Assert.InRange<long>(length, limit, limit + Sample.Length / 2);
    }

    [Fact]
    public void ResetEndsRecordingWhenTimestampsKeepGoingBack()
    {
        var tags = SampleTags;
        var head = tags.TakeWhile(t => !t.IsFrame).ToList();
        var key = tags.First(t => t.IsKey);
        var audio = tags.First(t => t.Type == 8 && t.IsFrame);
        // Each of the 300 rounds runs 0, 10, 40, so timestamps go back to 0 again and again.
        var body = head.Concat(Enumerable.Range(0, 300).SelectMany(k => new[] { key.With(0), audio.With(10), key.With(40) }));
        string dir;
        var run = Record(Build(5, body), "--reset", out dir);
        Assert.Equal(0, run.ExitCode);
        Assert.Contains("-1150861349", run.Output);
        // Fewer video frames than the 600 served show that the recording stopped before the stream
        // ended.
        Assert.True(Output(dir).Count(t => t.Type == 9 && t.IsFrame) < 2 * 300);
    }

    [Fact]
    public void NonFlvResponseIsReportedAndEndsCleanly()
    {
        string dir;
        // The server answers 200, but the body is not FLV.
        var run = Record(System.Text.Encoding.ASCII.GetBytes("<html><body>not a stream</body></html>"), "", out dir);
        Assert.Equal(0, run.ExitCode);
        Assert.Contains("-1150862636", run.Output);
        // The failure must be reported as a message, not as a printed exception.
        Assert.DoesNotContain("Exception", run.Output);
    }
}
