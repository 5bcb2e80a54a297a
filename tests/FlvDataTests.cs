/*
 * Checks two parts of the program against the sample h264_aac.flv. AmfDocument turns the body of a
 * script-data tag into a name and ordered properties and writes it back. FlvWriter holds back
 * frames that come before the first key frame. The sample is split into tags with
 * RecordingTests.Parse. For the writer test those tags are rebuilt with RecordingTests.Build and
 * read back through PacketReader.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class AmfDocumentTests
{
    static byte[] MetadataBody()
    {
        // Uses the body of the first script-data tag (type 18) in the sample.
        return RecordingTests.Parse(File.ReadAllBytes(TestSupport.DataPath("h264_aac.flv"))).First(t => t.Type == 18).Body;
    }

    [Fact]
    public void RealOnMetaDataParsesAndRoundTripsByteForByte()
    {
        var body = MetadataBody();
        var doc = AmfDocument.Parse(body);
        Assert.Equal("onMetaData", doc.GetName().Text);
        var properties = doc.GetProperties();
        // Keys keep the order they have in the file, so the first three can be compared as a
        // sequence.
        Assert.Equal(new[] { "duration", "width", "height" }, properties.Keys.Take(3));
        Assert.Equal(320d, ((NumberValue)properties["width"]).Number);
        Assert.Equal(ValueKind.Boolean, properties["stereo"].Kind);
        Assert.StartsWith("Lavf", ((StringValue2)properties["encoder"]).Text);
        // Parsing and writing back must lose nothing: the output is compared byte for byte with
        // the input.
        Assert.Equal(body, doc.ToBytes());
    }

    [Fact]
    public void EditedNumberIsWrittenBack()
    {
        var body = MetadataBody();
        var doc = AmfDocument.Parse(body);
        ((NumberValue)doc.GetProperties()["duration"]).Number = 12.5;
        var bytes = doc.ToBytes();
        Assert.Equal(body.Length, bytes.Length);
        // Changing one number may only change bytes inside that one 8-byte value, and the length
        // stays the same.
        Assert.InRange(Enumerable.Range(0, body.Length).Count(i => body[i] != bytes[i]), 1, 8);
        Assert.Equal(12.5, ((NumberValue)AmfDocument.Parse(bytes).GetProperties()["duration"]).Number);
    }

    /// <summary>Not a String name followed by an Object or ECMA array: a number first, a name and a number, a cut-off object.</summary>
    [Theory]
    [InlineData("00 40 09 21 FB 54 44 2D 18")]
    [InlineData("02 00 01 61 00 40 09 21 FB 54 44 2D 18")]
    [InlineData("02 00 01 61 03 00 01 62 00 40 09")]
    public void NonScriptDataGivesNull(string hex)
    {
        Assert.Null(AmfDocument.Parse(hex.Split(' ').Select(h => Convert.ToByte(h, 16)).ToArray()));
    }
}

public class FlvWriterSyncTests
{
    /// <summary>Feeds the tags through PacketReader and FlvWriter as Downloader does, to the stream's end.</summary>
    static FlvWriter Write(System.Collections.Generic.List<RecordingTests.Tag> tags, out byte[] written)
    {
        var reader = new PacketReader(new MemoryStream(RecordingTests.Build(5, tags)), null);
        var output = new MemoryStream();
        var writer = new FlvWriter(output, false, false, 0);
        writer.WriteFileHeader(reader.ReadHeader());
        // ReadRecord sets state to true at the stream's end. Records whose payload is null or at
        // most 4 bytes are not passed to the writer.
        bool? state = false;
        while (state != true)
        {
            var record = reader.ReadRecord(out state);
            if (record.Payload != null && record.Payload.Length > 4) writer.WriteTag(ref record);
        }
        // Whatever the writer still holds is flushed before the stream end is written.
        writer.FlushPending();
        writer.WriteStreamEnd();
        written = output.ToArray();
        return writer;
    }

    static System.Collections.Generic.List<RecordingTests.Tag> Sample()
    {
        return RecordingTests.Parse(File.ReadAllBytes(TestSupport.DataPath("h264_aac.flv")));
    }

    /// <summary>A stream whose first key frame comes after 1 s: every frame before it is held back and counted.</summary>
    [Fact]
    public void FramesBeforeFirstKeyFrameAreHeldBackAndCounted()
    {
        var tags = Sample();
        // Removing the first key frame makes a later one the first, so every frame in between must
        // be held back.
        tags.RemoveAt(tags.FindIndex(t => t.IsKey));
        int key = tags.FindIndex(t => t.IsKey);
        int held = tags.Take(key).Count(t => t.IsFrame);
        byte[] output;
        var writer = Write(tags, out output);
        // Makes sure the sample really puts many frames before that key frame; otherwise the test
        // would prove little.
        Assert.True(held > 20);
        Assert.Equal(held, writer.GetSyncCounter());
        var written = RecordingTests.Parse(output).Where(t => t.IsFrame).ToList();
        Assert.True(written[0].IsKey);
        // The first written frame is the key frame, and its time starts at 0.
        Assert.Equal(0u, written[0].Ts);
        Assert.Equal(tags.Count(t => t.IsFrame) - held, written.Count);
    }
}
