/*
 * Writes an FLV stream. The caller sends the file header through WriteFileHeader, then each tag
 * through WriteTag, and ends with FlushPending or WriteStreamEnd. WriteTag holds early tags in
 * startupTags until a video sequence header lets it put the picture size into the metadata tag.
 * Each tag then passes through alignTimestamp, an optional sorted buffer, a fixed-size preview
 * window and writeTagToStream. That last step drops media frames until audio and video can start
 * together, then fills in the previous-tag-size field. A 4-byte end marker drains every stage,
 * rewrites the metadata tag in place with duration and file size, and closes the writer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

sealed class FlvWriter
{
    /// <summary>
    /// Set from the flag bits of the file header, and null until WriteFileHeader runs.
    /// </summary>
    bool? videoEnabled = null;
    bool? audioEnabled = null;
    /// <summary>
    /// Null means "not yet decided". WriteTag detects the start phase by tagWritten and finished
    /// both being null, so false and null are not interchangeable here.
    /// </summary>
    bool? headerWritten = null;
    bool? tagWritten = null;
    bool? finished = null;
    bool? audioHeaderWritten = null;
    /// <summary>
    /// Counts of video and audio tags actually written to the stream. alignTimestamp tests them for
    /// zero to choose a sequence header's timestamp.
    /// </summary>
    int videoCount = 0;
    int audioCount = 0;
    bool? closed = null;
    /// <summary>
    /// Picture size from the last video sequence header that parsed, and -1 until one does.
    /// </summary>
    int width = -1;
    int height = -1;
    bool? metadataNeedsUpdate = null;
    /// <summary>
    /// firstTimestamp is the first regular media frame and latestTimestamp the largest timestamp
    /// seen, both taken before relative rebasing. Their difference gives the elapsed time and the
    /// duration.
    /// </summary>
    uint? firstTimestamp = null;
    uint? latestTimestamp = null;
    bool useRelativeTimestamps = false;
    bool bufferingEnabled = false;
    int bufferSize;
    /// <summary>
    /// The first script tag, video sequence header, video key frame and audio sequence header
    /// actually written. The start gating in writeTagToStream tests these with IsEmpty.
    /// </summary>
    RecordHeader writtenScriptTag;
    RecordHeader firstVideoSequenceHeader;
    RecordHeader firstVideoKeyFrame;
    RecordHeader firstAudioSequenceHeader;
    Stream stream;
    /// <summary>
    /// Copy of the 9-byte file header, kept so UpdateHeaderFlags can patch it and write it again at
    /// offset 0.
    /// </summary>
    byte[] headerData = null;
    /// <summary>
    /// The metadata script tag, kept for the whole write. Its Position is set when it is written so
    /// that rewriteMetadataTag can overwrite it at the end.
    /// </summary>
    RecordHeader metadataTag;
    /// <summary>
    /// Latest non-empty sequence headers from CacheAudioHeader and CacheVideoHeader, put in front
    /// of frames that arrive before any header was sent.
    /// </summary>
    RecordHeader audioHeaderTag;
    RecordHeader videoHeaderTag;
    /// <summary>
    /// Size of the last written tag without its leading 4 bytes. It is written big-endian into the
    /// next tag's first 4 bytes.
    /// </summary>
    int previousTagSize = 0;
    /// <summary>
    /// Audio frames seen by writeTagToStream. They are counted before the start gating, so frames
    /// it drops are counted too.
    /// </summary>
    int audioFrameCount = 0;
    /// <summary>
    /// Timestamp of the first video key frame that passed the gating. Every tag written after it is
    /// shifted back by this amount.
    /// </summary>
    uint timestampOffset = 0;
    /// <summary>
    /// Count, timestamp and reason flags of the last frame dropped by the start gating, exposed
    /// through getters.
    /// </summary>
    int syncCounter = 0;
    /// <summary>
    /// Tags held during the start phase, before the metadata tag is complete.
    /// </summary>
    List<RecordHeader> startupTags = new List<RecordHeader>();
    /// <summary>
    /// Stays true until a video key frame arrives after both sequence headers were written.
    /// </summary>
    private bool waitingForKeyFrame = true;
    uint syncTimestamp = 0;
    /// <summary>
    /// Reorder buffer keyed by the tags themselves in DescriptorComparer order, holding at most
    /// bufferSize entries, with the timestamp as the value. SortedList.Add throws if the comparer
    /// finds an equal key.
    /// </summary>
    SortedList<RecordHeader, uint> bufferedTags = new SortedList<RecordHeader, uint>(new DescriptorComparer());
    SyncFlags syncFlags;
    /// <summary>
    /// Preview window keyed by a running insertion index, so it keeps arrival order. Once it holds
    /// more than previewLimit tags, the oldest is written. This lets hasAudioFrameNear look ahead
    /// over up to 36 tags.
    /// </summary>
    int previewLimit = 36;
    int previewIndex = 0;
    SortedList<int, RecordHeader> previewTags = new SortedList<int, RecordHeader>();
    #region Constructor
    internal FlvWriter(Stream output, bool useRelativeTimestamps, bool bufferingEnabled, int bufferSize)
    {
        // The stream must support Length, Position and seeking, which GetLength, UpdateHeaderFlags
        // and rewriteMetadataTag use.
        this.stream = output;
        this.SetUseRelativeTimestamps(useRelativeTimestamps);
        this.SetBufferingEnabled(bufferingEnabled);
        this.SetBufferSize(bufferSize);
        // A size of zero or less would switch off bufferTag and drainBufferedTags, so it falls
        // back to 120. Whether buffering happens still depends on bufferingEnabled.
        if (this.GetBufferSize() <= 0)
        {
            this.SetBufferSize(120);
        }
    }
    #endregion
    #region Properties

    #region VideoEnabled
    internal bool? GetVideoEnabled()
    {
        return this.videoEnabled;
    }
    private void SetVideoEnabled(bool? value)
    {
        this.videoEnabled = value;
    }
    #endregion

    #region AudioEnabled
    internal bool? GetAudioEnabled()
    {
        return this.audioEnabled;
    }
    private void SetAudioEnabled(bool? value)
    {
        this.audioEnabled = value;
    }
    #endregion

    #region HeaderWritten
    internal bool? GetHeaderWritten()
    {
        return this.headerWritten;
    }
    private void SetHeaderWritten(bool? value)
    {
        this.headerWritten = value;
    }
    #endregion

    #region TagWritten
    internal bool? GetTagWritten()
    {
        return this.tagWritten;
    }
    private void SetTagWritten(bool? value)
    {
        this.tagWritten = value;
    }
    #endregion

    #region Finished
    internal bool? GetFinished()
    {
        return this.finished;
    }
    private void SetFinished(bool? value)
    {
        this.finished = value;
    }
    #endregion

    #region AudioHeaderWritten
    internal bool? GetAudioHeaderWritten()
    {
        return this.audioHeaderWritten;
    }
    private void SetAudioHeaderWritten(bool? value)
    {
        this.audioHeaderWritten = value;
    }
    #endregion

    #region VideoCount
    internal int GetVideoCount()
    {
        return this.videoCount;
    }
    private void SetVideoCount(int value)
    {
        this.videoCount = value;
    }
    #endregion

    #region AudioCount
    internal int GetAudioCount()
    {
        return this.audioCount;
    }
    private void SetAudioCount(int value)
    {
        this.audioCount = value;
    }
    #endregion

    #region Closed
    internal bool? GetClosed()
    {
        return this.closed;
    }
    private void SetClosed(bool? value)
    {
        this.closed = value;
    }
    #endregion

    #region Width
    internal int GetWidth()
    {
        return this.width;
    }
    private void SetWidth(int value)
    {
        this.width = value;
    }
    #endregion

    #region Height
    internal int GetHeight()
    {
        return this.height;
    }
    private void SetHeight(int value)
    {
        this.height = value;
    }
    #endregion

    #region MetadataNeedsUpdate
    internal bool? GetMetadataNeedsUpdate()
    {
        return this.metadataNeedsUpdate;
    }
    private void SetMetadataNeedsUpdate(bool? value)
    {
        this.metadataNeedsUpdate = value;
    }
    /// <summary>
    /// Flags the size in the metadata as stale. WriteTag resets it to false only when a size is
    /// found and none was known before.
    /// </summary>
    internal void MarkMetadataDirty()
    {
        this.SetMetadataNeedsUpdate(true);
    }
    #endregion

    #region FirstTimestamp
    internal uint? GetFirstTimestamp()
    {
        return this.firstTimestamp;
    }
    private void SetFirstTimestamp(uint? value)
    {
        this.firstTimestamp = value;
    }
    #endregion

    #region LatestTimestamp
    internal uint? GetLatestTimestamp()
    {
        return this.latestTimestamp;
    }
    private void SetLatestTimestamp(uint? value)
    {
        this.latestTimestamp = value;
    }
    #endregion

    #region UseRelativeTimestamps
    internal bool GetUseRelativeTimestamps()
    {
        return this.useRelativeTimestamps;
    }
    private void SetUseRelativeTimestamps(bool value)
    {
        this.useRelativeTimestamps = value;
    }
    #endregion

    #region BufferingEnabled
    internal bool GetBufferingEnabled()
    {
        return this.bufferingEnabled;
    }
    private void SetBufferingEnabled(bool value)
    {
        this.bufferingEnabled = value;
    }
    #endregion

    #region BufferSize
    internal int GetBufferSize()
    {
        return this.bufferSize;
    }
    private void SetBufferSize(int value)
    {
        this.bufferSize = value;
    }
    #endregion
    #region ElapsedMs
    internal uint GetElapsedMs()
    {
        uint elapsed = 0;
        // Returns latest minus first once both are set, otherwise 0. For example, first 1000 and
        // latest 6500 give 5500.
        if (this.GetLatestTimestamp().HasValue)
        {
            if (this.GetFirstTimestamp().HasValue)
            {
                elapsed = NumberConverter.Convert(this.GetLatestTimestamp(), 0u) - NumberConverter.Convert(this.GetFirstTimestamp(), 0u);
            }
        }
        if (elapsed < 0)
        {
            elapsed = 0;
        }
        return elapsed;
    }
    #endregion
    #region Length
    /// <summary>
    /// Counts only bytes already written, not tags still held in startupTags, the sorted buffer or
    /// the preview window.
    /// </summary>
    internal long GetLength()
    {
        return this.stream.Length;
    }
    #endregion
    #region WrittenScriptTag
    internal RecordHeader GetWrittenScriptTag()
    {
        return this.writtenScriptTag;
    }
    private void SetWrittenScriptTag(RecordHeader value)
    {
        this.writtenScriptTag = value;
    }
    #endregion
    #region FirstVideoSequenceHeader
    internal RecordHeader GetFirstVideoSequenceHeader()
    {
        return this.firstVideoSequenceHeader;
    }

    private void SetFirstVideoSequenceHeader(RecordHeader value)
    {
        this.firstVideoSequenceHeader = value;
    }
    #endregion

    #region FirstVideoKeyFrame
    internal RecordHeader GetFirstVideoKeyFrame()
    {
        return this.firstVideoKeyFrame;
    }
    private void SetFirstVideoKeyFrame(RecordHeader value)
    {
        this.firstVideoKeyFrame = value;
    }
    #endregion
    #region FirstAudioSequenceHeader
    internal RecordHeader GetFirstAudioSequenceHeader()
    {
        return this.firstAudioSequenceHeader;
    }
    private void SetFirstAudioSequenceHeader(RecordHeader value)
    {
        this.firstAudioSequenceHeader = value;
    }
    #endregion
    #region SyncCounter
    internal int GetSyncCounter()
    {
        return this.syncCounter;
    }
    private void SetSyncCounter(int value)
    {
        this.syncCounter = value;
    }
    #endregion
    #region SyncTimestamp
    internal uint GetSyncTimestamp()
    {
        return this.syncTimestamp;
    }
    private void SetSyncTimestamp(uint value)
    {
        this.syncTimestamp = value;
    }
    #endregion
    internal SyncFlags GetSyncFlags()
    {
        return this.syncFlags;
    }
    private void SetSyncFlags(SyncFlags value)
    {
        this.syncFlags = value;
    }
    #endregion
    #region WriteFileHeader
    internal void WriteFileHeader(byte[] headerData)
    {
        if (headerData == null)
        {
            throw new ValidationException(ResourceStrings.GetString(-1150866571));
        }
        // Only the first 9 bytes are used. Longer arrays are accepted and the rest is ignored.
        if (headerData.Length < 9)
        {
            throw new ValidationException(ResourceStrings.GetString(-1150866674));
        }
        // Bytes 0 to 3 must be the FLV signature with version 1. Byte 4 holds the flags and is not
        // checked.
        if (headerData[0] != 0x46 || headerData[1] != 0x4c || headerData[2] != 0x56 || headerData[3] != 0x01)
        {
            throw new ValidationException(ResourceStrings.GetString(-1150866851));
        }
        // Bytes 5 to 8 must hold the big-endian data offset 9, which is the size of the header
        // itself.
        if (headerData[5] != 0x00 || headerData[6] != 0x00 || headerData[7] != 0x00 || headerData[8] != 0x09)
        {
            throw new ValidationException(ResourceStrings.GetString(-1150866938));
        }
        // UpdateHeaderFlags later patches this copy and writes it again.
        this.headerData = new byte[9];
        Array.Copy(headerData, 0, this.headerData, 0, this.headerData.Length);
        this.stream.Write(headerData, 0, 9);
        // In the FLV flag byte, bit 0 marks video and bit 2 marks audio. For example, 0x05 enables
        // both.
        this.SetVideoEnabled((headerData[4] & 1) == 1);
        this.SetAudioEnabled((headerData[4] & 4) == 4);
        this.SetHeaderWritten(true);
    }
    #endregion

    #region CacheAudioHeader
    internal void CacheAudioHeader(ref RecordHeader tagInput)
    {
        // Keeps only a non-empty audio sequence header, each one replacing the last. Other tags
        // are ignored, and nothing is written here.
        if (tagInput.Kind == ItemKind.Audio && (tagInput.Flags & ItemFlags.SequenceHeader) == ItemFlags.SequenceHeader)
        {
            if (tagInput.Payload != null && tagInput.Payload.Length != 0)
            {
                this.audioHeaderTag = tagInput;
            }
        }
    }
    #endregion
    #region CacheVideoHeader
    internal void CacheVideoHeader(ref RecordHeader tagInput)
    {
        // Same rule for video. WriteTag puts this header in front of a video frame that arrives in
        // the start phase when no sequence header came with it.
        if (tagInput.Kind == ItemKind.Video && (tagInput.Flags & ItemFlags.SequenceHeader) == ItemFlags.SequenceHeader)
        {
            if (tagInput.Payload != null && tagInput.Payload.Length != 0)
            {
                this.videoHeaderTag = tagInput;
            }
        }
    }
    #endregion
    #region WriteTag
    internal void WriteTag(ref RecordHeader tagInput)
    {
        // Tags with no payload are ignored entirely.
        if (tagInput.Payload != null && tagInput.Payload.Length != 0)
        {
            int i;
            int j;
            int k;
            int l;
            // After the metadata tag has gone out, a later script tag first pushes the buffered
            // tags on to the preview window. writeTagToStream still writes only the first script
            // tag.
            if (this.GetTagWritten() == true)
            {
                if (tagInput.Kind == ItemKind.Script)
                {
                    this.drainBufferedTags();
                }
            }

            // The start phase lasts while tagWritten and finished are both null, and tags are held
            // until a video sequence header is available.
            if (!this.GetTagWritten().HasValue)
            {
                if (!this.GetFinished().HasValue)
                {
                    if (tagInput.Kind == ItemKind.Script)
                    {
                        // The first two keys are the same ones rewriteMetadataTag later fills with
                        // duration and file size, and they start at 0. A failure is ignored, and
                        // the script tag stays stored either way.
                        this.metadataTag = tagInput;
                        try
                        {
                            this.updateMetadata(ref this.metadataTag, new Dictionary<string, object>() { { ResourceStrings.GetString(-1150866663), 0d }, { ResourceStrings.GetString(-1150866646), 0d } });
                        }
                        catch { }
                    }
                    else
                    {
                        // The start phase is flushed when a video sequence header arrives, or when
                        // any other video tag arrives while a cached video header exists.
                        if ((tagInput.Kind == ItemKind.Video && (tagInput.Flags & ItemFlags.SequenceHeader) == ItemFlags.SequenceHeader) || (tagInput.Kind == ItemKind.Video && (tagInput.Flags & ItemFlags.SequenceHeader) != ItemFlags.SequenceHeader && (this.videoHeaderTag.Payload != null && this.videoHeaderTag.Payload.Length != 0)))
                        {
                            RecordHeader videoHeader = tagInput;
                            // In the second case the cached header is held ahead of the frame and
                            // is also the one parsed for the picture size.
                            if (tagInput.Kind == ItemKind.Video && (tagInput.Flags & ItemFlags.SequenceHeader) != ItemFlags.SequenceHeader && (this.videoHeaderTag.Payload != null && this.videoHeaderTag.Payload.Length != 0))
                            {
                                videoHeader = this.videoHeaderTag;
                                this.startupTags.Add(this.videoHeaderTag);
                            }
                            this.startupTags.Add(tagInput);
                            // Only a metadata tag longer than 11 bytes is filled in and written.
                            // Otherwise tagWritten becomes false and only the held tags go out.
                            if (this.metadataTag.Payload != null && this.metadataTag.Payload.Length > 11)
                            {
                                try
                                {
                                    int videoWidth = -1;
                                    int videoHeight = -1;
                                    int rotation = -1;
                                    this.getVideoSize(ref videoHeader, out videoWidth, out videoHeight, out rotation);
                                    if (videoWidth > 0 && videoHeight > 0)
                                    {
                                        int oldVideoWidth = this.GetWidth();
                                        int oldVideoHeight = this.GetHeight();
                                        this.SetWidth(videoWidth);
                                        this.SetHeight(videoHeight);
                                        // Only the first size ever found clears
                                        // MetadataNeedsUpdate.
                                        if (oldVideoWidth <= 0 && oldVideoHeight <= 0)
                                        {
                                            this.SetMetadataNeedsUpdate(false);
                                        }
                                        // The size is rounded down to a multiple of 10 for the
                                        // metadata, so 1366x766 becomes 1360x760. The stored width
                                        // and height keep the exact values.
                                        int metaWidth = videoWidth / 10 * 10;
                                        int metaHeight = videoHeight / 10 * 10;
                                        // Four keys are set, two from the width and two from the
                                        // height. updateMetadata skips any key the metadata lacks.
                                        this.updateMetadata(ref this.metadataTag, new Dictionary<string, object>() { { ResourceStrings.GetString(-1150866629), metaWidth }, { ResourceStrings.GetString(-1150867249), metaHeight }, { ResourceStrings.GetString(-1150867246), metaWidth }, { ResourceStrings.GetString(-1150867217), metaHeight } });
                                    }
                                }
                                catch { }
                                try
                                {
                                    // The metadata tag takes the timestamp of the first held media
                                    // tag that is not a sequence header, falling back to the first
                                    // media tag of any kind. For example, a video header at 0 and
                                    // an audio frame at 40 give 40.
                                    if (this.startupTags.Count > 0)
                                    {
                                        uint? timestamp = null;
                                        for (i = 0; i < this.startupTags.Count; i++)
                                        {
                                            if (this.startupTags[i].Kind == ItemKind.Audio || this.startupTags[i].Kind == ItemKind.Video)
                                            {
                                                if ((this.startupTags[i].Flags & ItemFlags.SequenceHeader) != ItemFlags.SequenceHeader)
                                                {
                                                    timestamp = this.startupTags[i].Timestamp;
                                                    break;
                                                }
                                            }
                                        }
                                        if (timestamp == null)
                                        {
                                            for (j = 0; j < this.startupTags.Count; j++)
                                            {
                                                if (this.startupTags[j].Kind == ItemKind.Audio || this.startupTags[j].Kind == ItemKind.Video)
                                                {
                                                    timestamp = this.startupTags[j].Timestamp;
                                                    break;
                                                }
                                            }
                                        }
                                        if (timestamp != null)
                                        {
                                            // UpdatePayloadHeader puts the new timestamp into the
                                            // payload bytes that get written.
                                            this.metadataTag.Timestamp = timestamp.Value;
                                            this.metadataTag.UpdatePayloadHeader();
                                        }
                                    }
                                }
                                catch { }
                                try
                                {
                                    // The metadata tag enters the pipeline ahead of the held tags.
                                    // If this step fails, the held tags are still written.
                                    this.alignAndBufferTag(ref this.metadataTag);
                                    this.SetTagWritten(true);
                                }
                                catch
                                {
                                    this.SetTagWritten(false);
                                }
                            }
                            else { this.SetTagWritten(false); }
                            // Held tags are passed on in arrival order. An audio sequence header
                            // among them marks the audio header as sent, so alignAndBufferTag does
                            // not inject the cached one before later audio frames.
                            for (k = 0; k < this.startupTags.Count; k++)
                            {
                                RecordHeader heldTag = this.startupTags[k];
                                this.alignAndBufferTag(ref heldTag);
                                if (heldTag.Kind == ItemKind.Audio && (heldTag.Flags & ItemFlags.SequenceHeader) == ItemFlags.SequenceHeader)
                                {
                                    this.SetAudioHeaderWritten(true);
                                }
                            }
                            this.startupTags.Clear();
                            // Setting finished ends the start phase for all later tags.
                            this.SetFinished(true);
                            return;
                        }
                        else
                        {
                            // With no video header in sight, the held tags and the current one are
                            // flushed once more than previewLimit are held. A metadata tag that was
                            // never set then fails inside the try.
                            if (this.startupTags.Count > previewLimit)
                            {
                                this.startupTags.Add(tagInput);
                                try
                                {
                                    this.alignAndBufferTag(ref this.metadataTag);
                                    this.SetTagWritten(true);
                                }
                                catch
                                {
                                    this.SetTagWritten(false);
                                }
                                for (l = 0; l < this.startupTags.Count; l++)
                                {
                                    RecordHeader heldTag = this.startupTags[l];
                                    this.alignAndBufferTag(ref heldTag);
                                    if (heldTag.Kind == ItemKind.Audio && (heldTag.Flags & ItemFlags.SequenceHeader) == ItemFlags.SequenceHeader)
                                    {
                                        this.SetAudioHeaderWritten(true);
                                    }
                                }
                                this.startupTags.Clear();
                                return;
                            }
                            else
                            {
                                // Below the limit the tag is only held, and nothing reaches the
                                // stream yet.
                                this.startupTags.Add(tagInput);
                            }
                            return;
                        }
                    }
                    // In the start phase a script tag is only stored as metadataTag. It is not
                    // added to the held tags.
                    return;
                }
            }
            // After the start phase every tag goes straight to alignAndBufferTag. A video sequence
            // header here refreshes the stored width and height.
            if (tagInput.Kind == ItemKind.Audio && (tagInput.Flags & ItemFlags.SequenceHeader) == ItemFlags.SequenceHeader)
            {
                // Marks the audio header as sent, so alignAndBufferTag will not inject the cached
                // one.
                this.SetAudioHeaderWritten(true);
            }
            // A video sequence header also sets finished. Only MetadataNeedsUpdate changes here,
            // and the metadata tag itself is not rewritten.
            if (tagInput.Kind == ItemKind.Video && (tagInput.Flags & ItemFlags.SequenceHeader) == ItemFlags.SequenceHeader)
            {
                this.SetFinished(true);
                try
                {
                    int videoWidth = -1;
                    int videoHeight = -1;
                    int rotation = -1;
                    this.getVideoSize(ref tagInput, out videoWidth, out videoHeight, out rotation);
                    if (videoWidth > 0 && videoHeight > 0)
                    {
                        int oldVideoWidth = this.GetWidth();
                        int oldVideoHeight = this.GetHeight();
                        this.SetWidth(videoWidth);
                        this.SetHeight(videoHeight);
                        if (oldVideoWidth <= 0 && oldVideoHeight <= 0)
                        {
                            this.SetMetadataNeedsUpdate(false);
                        }
                    }
                }
                catch { }
            }
            this.alignAndBufferTag(ref tagInput);
        }
    }
    #endregion

    #region FlushPending
    internal void FlushPending()
    {
        // Held start-phase tags go out without the metadata tag being added.
        if (this.startupTags.Count > 0)
        {
            for (int k = 0; k < this.startupTags.Count; k++)
            {
                RecordHeader heldTag = this.startupTags[k];
                this.alignAndBufferTag(ref heldTag);
                if (heldTag.Kind == ItemKind.Audio && (heldTag.Flags & ItemFlags.SequenceHeader) == ItemFlags.SequenceHeader)
                {
                    this.SetAudioHeaderWritten(true);
                }
            }
            this.startupTags.Clear();
        }
        // The sorted buffer drains first, into the preview window and its gating, then the window
        // is written and the stream flushed. The writer stays open for more tags.
        this.drainBufferedTags();
        this.drainPreviewTags();
        this.stream.Flush();
    }
    #endregion

    #region WriteStreamEnd
    internal void WriteStreamEnd()
    {
        // Does nothing once the writer is closed.
        if (this.GetClosed() != true)
        {
            this.drainBufferedTags();
            // A payload of only 4 bytes is the end marker, carrying just the final
            // previous-tag-size field. addToPreview drains everything ahead of it, and
            // writeTagToStream then rewrites the metadata and closes the writer.
            RecordHeader endMarker = new RecordHeader() { Payload = new byte[4] };
            this.addToPreview(ref endMarker, false);
            // Tries the metadata rewrite once more and ignores any error.
            try
            {
                this.rewriteMetadataTag();
            }
            catch { }
        }
    }
    #endregion

    #region UpdateHeaderFlags
    internal void UpdateHeaderFlags()
    {
        // Only switches audio on, and returns at once if the audio bit is already set. headerData
        // must already have been set by WriteFileHeader.
        if (this.GetAudioEnabled() == true)
        {
            return;
        }
        // The header is written again at offset 0 and the old position restored, so tags keep
        // appending where they left off.
        long oldPosition = this.stream.Position;
        this.headerData[4] |= 4;
        this.stream.Position = 0;
        this.stream.Write(this.headerData, 0, 9);
        this.stream.Position = oldPosition;
        this.stream.Flush();
        // Re-reading the patched byte makes AudioEnabled true, which allows alignAndBufferTag to
        // start injecting the cached audio header.
        this.SetAudioEnabled((this.headerData[4] & 4) == 4);
    }
    #endregion

    private void rewriteMetadataTag()
    {
        // Needs a metadata tag whose Position points to where it was written.
        if (this.metadataTag.Payload != null && this.metadataTag.Payload.Length != 0)
        {
            Dictionary<string, object> newValues = new Dictionary<string, object>();
            // Duration in seconds from the raw first and latest timestamps, rounded to 3 and then
            // to 1 decimal. For example, first 1000 and latest 65432 give 64.432, then 64.4.
            double duration = Math.Round((NumberConverter.Convert(this.GetLatestTimestamp(), 0u) - NumberConverter.Convert(this.GetFirstTimestamp(), 0u)) / 1000.0, 3);
            if (duration >= 0)
            {
                newValues[ResourceStrings.GetString(-1150866663)] = Math.Round(duration, 1);
            }
            // File size is the current stream length. When called after the end marker, it covers
            // every written byte.
            long fileSize = this.stream.Length;
            if (fileSize >= 0)
            {
                newValues[ResourceStrings.GetString(-1150866646)] = fileSize;
            }
            if (newValues.Count > 0)
            {
                // Only keys already present change. If none changed, nothing is written.
                int changedCount = this.updateMetadata(ref this.metadataTag, newValues);
                if (changedCount > 0)
                {
                    // The rebuilt tag overwrites the original bytes, and the position then returns
                    // to the end of the stream.
                    this.stream.Position = this.metadataTag.Position;
                    this.stream.Write(this.metadataTag.Payload, 0, this.metadataTag.Payload.Length);
                    this.stream.Flush();
                    this.stream.Position = this.stream.Length;
                }
            }
        }
    }
    private int updateMetadata(ref RecordHeader tagInput, Dictionary<string, object> meta)
    {
        int result = 0;
        if (tagInput.Payload != null && tagInput.Payload.Length != 0)
        {
            if (tagInput.Kind == ItemKind.Script && meta != null && meta.Count > 0)
            {
                // The body starts after the 4-byte previous-tag-size and the 11-byte tag header,
                // and runs to the end of the payload.
                byte[] body = new byte[tagInput.Payload.Length - 4 - 11];
                Array.Copy(tagInput.Payload, 15, body, 0, body.Length);
                AmfDocument document = AmfDocument.Parse(body);
                // A document is changed only if it parses, its name matches the expected resource
                // string, and it has properties.
                if (document != null && document.GetName() != null && document.GetName().Text == ResourceStrings.GetString(-1150867205) && document.GetProperties() != null && document.GetProperties().Count > 0)
                {
                    foreach (string key in meta.Keys)
                    {
                        try
                        {
                            // Keys the document lacks are skipped. A failed conversion for one key
                            // is ignored and does not stop the others.
                            if (document.GetProperties().ContainsKey(key))
                            {
                                ValueKind kind = document.GetProperties()[key].Kind;
                                // Numbers are rounded to 3 decimals, strings get a string
                                // conversion of the value, and properties of other kinds are left
                                // alone.
                                if (kind == ValueKind.Number)
                                {
                                    ((NumberValue)document.GetProperties()[key]).Number = Math.Round(NumberConverter.Convert(meta[key], 0d), 3);
                                    result++;
                                }
                                else if (kind == ValueKind.String)
                                {
                                    ((StringValue2)document.GetProperties()[key]).Text = NumberConverter.Convert(meta[key], null);
                                    result++;
                                }
                            }
                        }
                        catch { }
                    }
                    // The count of properties set is returned, and rewriteMetadataTag uses it to
                    // decide whether to write. The payload is rebuilt only when the count is above
                    // zero.
                    if (result > 0)
                    {
                        byte[] newBody = document.ToBytes();
                        if (newBody.Length != 0)
                        {
                            // DataSize carries the body length that Serialize puts into the
                            // rebuilt tag header.
                            tagInput.DataSize = newBody.Length;
                            byte[] header = tagInput.Serialize();
                            // The new payload is the serialized header followed by the new body.
                            byte[] payload = new byte[header.Length + newBody.Length];
                            Array.Copy(header, 0, payload, 0, header.Length);
                            Array.Copy(newBody, 0, payload, header.Length, newBody.Length);
                            tagInput.Payload = payload;
                        }
                    }
                }
            }
        }
        return result;
    }
    private void alignAndBufferTag(ref RecordHeader tagInput)
    {
        if (this.GetAudioEnabled() == true)
        {
            // Injects the cached audio sequence header before a regular audio frame when audio is
            // enabled and no audio header has been sent yet.
            if (this.GetAudioHeaderWritten() != true && tagInput.Kind == ItemKind.Audio && (tagInput.Flags & ItemFlags.SequenceHeader) != ItemFlags.SequenceHeader && this.audioHeaderTag.Payload != null && this.audioHeaderTag.Payload.Length != 0)
            {
                if (this.GetLatestTimestamp().HasValue)
                {
                    // In relative mode the header gets the elapsed time so far, latest minus
                    // first. In absolute mode it gets the frame's own timestamp. For example,
                    // first 2000 and latest 5000 give 3000.
                    if (this.GetUseRelativeTimestamps())
                    {
                        if (this.GetFirstTimestamp().HasValue && NumberConverter.Convert(this.GetLatestTimestamp(), 0u) - NumberConverter.Convert(this.GetFirstTimestamp(), 0u) >= 0u)
                        {
                            this.audioHeaderTag.Timestamp = NumberConverter.Convert(this.GetLatestTimestamp(), 0u) - NumberConverter.Convert(this.GetFirstTimestamp(), 0u);
                        }
                        else
                        {
                            this.audioHeaderTag.Timestamp = 0;
                        }
                    }
                    else
                    {
                        this.audioHeaderTag.Timestamp = tagInput.Timestamp;
                    }
                }
                else if (this.GetUseRelativeTimestamps())
                {
                    this.audioHeaderTag.Timestamp = 0;
                }
                else
                {
                    this.audioHeaderTag.Timestamp = tagInput.Timestamp;
                }
                // The serialized header overwrites the leading bytes of the cached payload, so the
                // new timestamp is what gets written.
                byte[] tagHeader = this.audioHeaderTag.Serialize();
                Array.Copy(tagHeader, 0, this.audioHeaderTag.Payload, 0, tagHeader.Length);
                // Only this method and tag handling set the flag, and always to true, so the
                // header is injected at most once.
                this.SetAudioHeaderWritten(true);
                this.bufferTag(ref this.audioHeaderTag);
            }
        }
        // The frame itself is always aligned and buffered, after any injected header.
        this.alignTimestamp(ref tagInput);
        this.bufferTag(ref tagInput);
    }
    private void alignTimestamp(ref RecordHeader tagInput)
    {
        // Script tags and sequence headers have their timestamps replaced, based on how far the
        // stream has progressed.
        if (tagInput.Kind == ItemKind.Script || ((tagInput.Kind == ItemKind.Audio || tagInput.Kind == ItemKind.Video) && (tagInput.Flags & ItemFlags.SequenceHeader) == ItemFlags.SequenceHeader))
        {
            if (this.GetLatestTimestamp().HasValue)
            {
                if (this.GetUseRelativeTimestamps())
                {
                    if (this.GetFirstTimestamp().HasValue && NumberConverter.Convert(this.GetLatestTimestamp(), 0u) - NumberConverter.Convert(this.GetFirstTimestamp(), 0u) >= 0u)
                    {
                        // While no tag of its kind has been written, a sequence header gets 0 if
                        // the stream began within 3000 ms. For example, first 2500 gives 0, while
                        // first 8000 and latest 9000 give 1000. Script tags always take latest
                        // minus first.
                        if (tagInput.Kind == ItemKind.Video && this.GetVideoCount() == 0 || tagInput.Kind == ItemKind.Audio && this.GetAudioCount() == 0)
                        {
                            if (this.GetFirstTimestamp().HasValue && NumberConverter.Convert(this.GetFirstTimestamp(), 0u) <= 3000)
                            {
                                tagInput.Timestamp = 0;
                            }
                            else
                            {
                                tagInput.Timestamp = NumberConverter.Convert(this.GetLatestTimestamp(), 0u) - NumberConverter.Convert(this.GetFirstTimestamp(), 0u);
                            }
                        }
                        else
                        {
                            tagInput.Timestamp = NumberConverter.Convert(this.GetLatestTimestamp(), 0u) - NumberConverter.Convert(this.GetFirstTimestamp(), 0u);
                        }
                    }
                    else
                    {
                        tagInput.Timestamp = 0;
                    }
                }
                else if (tagInput.Timestamp - NumberConverter.Convert(this.GetLatestTimestamp(), 0u) < 0 || tagInput.Timestamp - NumberConverter.Convert(this.GetLatestTimestamp(), 0u) > 30000)
                {
                    // In absolute mode, a timestamp more than 30000 after the latest is pulled
                    // back to the latest. For example, latest 10000 and a tag at 45000 give 10000.
                    tagInput.Timestamp = NumberConverter.Convert(this.GetLatestTimestamp(), 0u);
                }
            }
            else if (this.GetUseRelativeTimestamps())
            {
                // Before any media timestamp, relative mode starts these tags at 0 and absolute
                // mode keeps their own values.
                tagInput.Timestamp = 0;
            }
            // The new timestamp is written into the payload's header bytes.
            byte[] tagHeader = tagInput.Serialize();
            Array.Copy(tagHeader, 0, tagInput.Payload, 0, tagHeader.Length);
        }
        // The first regular media frame fixes firstTimestamp. Sequence headers and script tags
        // never do.
        if (this.GetFirstTimestamp() == null)
        {
            if (tagInput.Kind == ItemKind.Audio || tagInput.Kind == ItemKind.Video)
            {
                if ((tagInput.Flags & ItemFlags.SequenceHeader) != ItemFlags.SequenceHeader)
                {
                    this.SetFirstTimestamp(tagInput.Timestamp);
                }
            }
        }
        // latestTimestamp only grows, and it sees the timestamp before the relative rebasing
        // below.
        if (NumberConverter.Convert(this.GetLatestTimestamp(), 0u) < tagInput.Timestamp)
        {
            this.SetLatestTimestamp(tagInput.Timestamp);
        }
        if (this.GetUseRelativeTimestamps() && this.GetFirstTimestamp() != null)
        {
            if (tagInput.Kind == ItemKind.Audio || tagInput.Kind == ItemKind.Video)
            {
                if ((tagInput.Flags & ItemFlags.SequenceHeader) != ItemFlags.SequenceHeader)
                {
                    // Relative mode rebases regular media frames to firstTimestamp. With first
                    // 5000, a tag at 5400 gives 400 and one at 4000 is clamped to 0. A tag at 1000
                    // is 4000 ms early and keeps its raw value.
                    long relativeTimestamp = (long)tagInput.Timestamp - this.GetFirstTimestamp().Value;
                    if (relativeTimestamp > -3000)
                    {
                        if (relativeTimestamp < 0)
                        {
                            relativeTimestamp = 0;
                        }
                        tagInput.Timestamp = NumberConverter.Convert(relativeTimestamp, 0u);
                        byte[] tagHeader = tagInput.Serialize();
                        Array.Copy(tagHeader, 0, tagInput.Payload, 0, tagHeader.Length);
                    }
                }
            }
        }
    }
    private void drainBufferedTags()
    {
        // Passes every buffered tag to the preview window in comparer order, then empties the
        // buffer. Does nothing when buffering is off.
        if (this.GetBufferingEnabled() == true && this.GetBufferSize() > 0 && this.bufferedTags.Count > 0)
        {
            RecordHeader[] tags = (from k in this.bufferedTags.Keys select k).ToArray<RecordHeader>();
            foreach (RecordHeader tag in tags)
            {
                RecordHeader current = tag;
                // Passing true stops addToPreview from draining this buffer again if it meets an
                // end marker.
                this.addToPreview(ref current, true);
            }
            this.bufferedTags.Clear();
        }
    }
    private void bufferTag(ref RecordHeader tagInput)
    {
        if (this.GetBufferingEnabled() == true && this.GetBufferSize() > 0)
        {
            // Only payloads longer than 4 bytes are added.
            if (tagInput.Payload.Length > 4)
            {
                this.bufferedTags.Add(tagInput, tagInput.Timestamp);
            }
            // When the buffer goes past bufferSize, the first entry in comparer order leaves for
            // the preview window. Tags are therefore reordered only within a window of bufferSize.
            if (this.bufferedTags.Count > this.GetBufferSize())
            {
                uint nextMediaTimestamp;
                RecordHeader dropTag = new RecordHeader();
                foreach (RecordHeader key in bufferedTags.Keys)
                {
                    dropTag = key;
                    break;
                }
                this.bufferedTags.RemoveAt(0);
                // A script tag that leaves takes the timestamp of the first regular media frame
                // still buffered, and the kept metadataTag takes it too.
                if (dropTag.Kind == ItemKind.Script)
                {
                    nextMediaTimestamp = 0;
                    bool foundNextTimestamp = false;
                    foreach (RecordHeader key in bufferedTags.Keys)
                    {
                        if (key.Kind == ItemKind.Video || key.Kind == ItemKind.Audio)
                        {
                            if ((key.Flags & ItemFlags.SequenceHeader) != ItemFlags.SequenceHeader)
                            {
                                foundNextTimestamp = true;
                                nextMediaTimestamp = key.Timestamp;
                                break;
                            }
                        }
                    }
                    if (foundNextTimestamp)
                    {
                        if (dropTag.Timestamp != nextMediaTimestamp)
                        {
                            dropTag.Timestamp = nextMediaTimestamp;
                            dropTag.UpdatePayloadHeader();
                        }
                        if (this.metadataTag.Payload != null && this.metadataTag.Payload.Length != 0)
                        {
                            if (this.metadataTag.Timestamp != nextMediaTimestamp)
                            {
                                this.metadataTag.Timestamp = nextMediaTimestamp;
                                this.metadataTag.UpdatePayloadHeader();
                            }
                        }
                        // Next, the leading run of script tags and sequence headers in the buffer
                        // gets that same timestamp. The run ends at the first other tag.
                        List<RecordHeader> tagsToMove = new List<RecordHeader>();
                        foreach (RecordHeader key in bufferedTags.Keys)
                        {
                            if (key.Kind != ItemKind.Script && ((key.Kind != ItemKind.Video && key.Kind != ItemKind.Audio) || (key.Flags & ItemFlags.SequenceHeader) != ItemFlags.SequenceHeader))
                            {
                                break;
                            }
                            if (key.Timestamp != nextMediaTimestamp)
                            {
                                tagsToMove.Add(key);
                            }
                        }
                        if (tagsToMove.Count > 0)
                        {
                            foreach (RecordHeader key in tagsToMove)
                            {
                                if (key.Timestamp != nextMediaTimestamp)
                                {
                                    int removeIndex = -1;
                                    int index = 0;
                                    // Changing Timestamp may change the key's sort position, so
                                    // Remove can miss it. The entry is then found by Sequence, and
                                    // it is an error if it is not there.
                                    if (!this.bufferedTags.Remove(key))
                                    {
                                        foreach (RecordHeader entry in bufferedTags.Keys)
                                        {
                                            if (entry.Sequence == key.Sequence)
                                            {
                                                removeIndex = index;
                                                break;
                                            }
                                            index++;
                                        }
                                        if (removeIndex >= 0)
                                        {
                                            bufferedTags.RemoveAt(removeIndex);
                                        }
                                        else
                                        {
                                            throw new Exception(ResourceStrings.GetString(-1150867318));
                                        }
                                    }
                                    RecordHeader movedTag = key;
                                    movedTag.Timestamp = nextMediaTimestamp;
                                    movedTag.UpdatePayloadHeader();
                                    // The retimed tag is added again so it sorts into its new
                                    // place.
                                    if (movedTag.Payload.Length > 4)
                                    {
                                        this.bufferedTags.Add(movedTag, movedTag.Timestamp);
                                    }
                                }
                            }
                        }
                    }
                }
                // The removed entry, retimed if it was a script tag, moves on to the preview
                // window.
                this.addToPreview(ref dropTag, false);
            }
        }
        else
        {
            // With buffering off, or a size of zero or less, tags go straight to the preview
            // window.
            this.addToPreview(ref tagInput, false);
        }
    }
    private void drainPreviewTags()
    {
        // Writes every tag in the window in arrival order, with the gating still applied, then
        // empties the window.
        RecordHeader[] tags = (from k in this.previewTags.Values select k).ToArray<RecordHeader>();
        foreach (RecordHeader tag in tags)
        {
            RecordHeader current = tag;
            this.writeTagToStream(ref current, true);
        }
        this.previewTags.Clear();
    }
    private bool hasAudioFrameNear(uint nearTimestamp)
    {
        // Scans the window in arrival order for a regular audio frame and stops at the first tag
        // more than 100 ms after nearTimestamp. For 1000, an audio frame at 1080 counts, but the
        // scan ends at a tag stamped 1150.
        bool result = false;
        if (this.previewTags.Count > 0)
        {
            RecordHeader[] tags = (from k in this.previewTags.Values select k).ToArray<RecordHeader>();
            for (int i = 0; i < tags.Length; i++)
            {
                if ((tags[i].Timestamp - nearTimestamp) > 100)
                {
                    break;
                }
                else
                {
                    if (tags[i].Kind == ItemKind.Audio && (tags[i].Flags & ItemFlags.SequenceHeader) != ItemFlags.SequenceHeader)
                    {
                        result = true;
                        break;
                    }
                }
            }
        }
        return result;
    }
    private void addToPreview(ref RecordHeader tagInput, bool drainingBuffer)
    {
        // Ignored once the writer is closed.
        if (this.GetClosed() != true)
        {
            // For a 4-byte end marker, the sorted buffer drains first unless this call comes from
            // that drain. Then the whole window is written, then the marker.
            if (tagInput.Payload.Length == 4 && drainingBuffer != true)
            {
                drainBufferedTags();
            }
            if (tagInput.Payload.Length == 4)
            {
                this.drainPreviewTags();
                this.writeTagToStream(ref tagInput, true);
                return;
            }
            if (tagInput.Payload.Length > 4)
            {
                // The index only increases, which keeps arrival order.
                this.previewTags.Add(this.previewIndex++, tagInput);
            }
            // Over the limit, the oldest tag is written, so the 37th tag pushes out the 1st.
            if (this.previewTags.Count > this.previewLimit)
            {
                RecordHeader dropTag = new RecordHeader();
                foreach (RecordHeader key in previewTags.Values)
                {
                    dropTag = key;
                    break;
                }
                this.previewTags.RemoveAt(0);
                this.writeTagToStream(ref dropTag, false);
            }
        }
    }
    private void writeTagToStream(ref RecordHeader tagInput, bool draining = false)
    {
        if (this.GetClosed() != true)
        {
            // The audio frame is counted before the gating below, so a dropped frame still counts.
            if (tagInput.Kind == ItemKind.Audio && (tagInput.Flags & ItemFlags.SequenceHeader) != ItemFlags.SequenceHeader)
            {
                this.audioFrameCount++;
            }
            // Gating applies only to regular media frames when the header enables both audio and
            // video. Audio before the first written video key frame is dropped. Video is dropped
            // while no audio frame has been seen and none lies within 100 ms in the window.
            // Everything is dropped until a video key frame arrives after both sequence headers
            // were written. Each drop records a count, the timestamp and reason flags.
            if (tagInput.Kind != ItemKind.Script && (tagInput.Flags & ItemFlags.SequenceHeader) != ItemFlags.SequenceHeader)
            {
                if (this.GetAudioEnabled() == true)
                {
                    if (this.GetVideoEnabled() == true)
                    {
                        if (GetFirstVideoKeyFrame().IsEmpty() && tagInput.Kind == ItemKind.Audio)
                        {
                            this.SetSyncCounter(this.GetSyncCounter() + 1);
                            this.SetSyncTimestamp(tagInput.Timestamp);
                            this.SetSyncFlags(SyncFlags.VideoAudioSync_AudioBeforeVideoKeyFrame);
                            if (GetFirstVideoSequenceHeader().IsEmpty())
                            {
                                SetSyncFlags(this.GetSyncFlags() | SyncFlags.VideoAudioSync_WaitVideoHeader);
                            }
                            if (GetFirstAudioSequenceHeader().IsEmpty())
                            {
                                SetSyncFlags(this.GetSyncFlags() | SyncFlags.VideoAudioSync_WaitAudioHeader);
                            }
                            return;
                        }
                        if (audioFrameCount == 0 && !hasAudioFrameNear(tagInput.Timestamp))
                        {
                            this.SetSyncCounter(this.GetSyncCounter() + 1);
                            this.SetSyncTimestamp(tagInput.Timestamp);
                            this.SetSyncFlags(SyncFlags.VideoAudioSync_WaitAudioFrame);
                            if (GetFirstVideoSequenceHeader().IsEmpty())
                            {
                                SetSyncFlags(this.GetSyncFlags() | SyncFlags.VideoAudioSync_WaitVideoHeader);
                            }
                            if (GetFirstAudioSequenceHeader().IsEmpty())
                            {
                                SetSyncFlags(this.GetSyncFlags() | SyncFlags.VideoAudioSync_WaitAudioHeader);
                            }
                            return;
                        }
                        if (this.waitingForKeyFrame == true)
                        {
                            if (!GetFirstVideoSequenceHeader().IsEmpty() && !GetFirstAudioSequenceHeader().IsEmpty() && tagInput.Kind == ItemKind.Video && (tagInput.Flags & ItemFlags.KeyFrame) == ItemFlags.KeyFrame)
                            {
                                this.waitingForKeyFrame = false;
                                // The first key frame that passes becomes time zero for every tag
                                // written after it.
                                this.timestampOffset = tagInput.Timestamp;
                            }
                            else
                            {
                                this.SetSyncCounter(this.GetSyncCounter() + 1);
                                this.SetSyncTimestamp(tagInput.Timestamp);
                                this.SetSyncFlags(SyncFlags.VideoAudioSync_WaitVideoKeyFrame);
                                if (GetFirstVideoSequenceHeader().IsEmpty())
                                {
                                    SetSyncFlags(this.GetSyncFlags() | SyncFlags.VideoAudioSync_WaitVideoHeader);
                                }
                                if (GetFirstAudioSequenceHeader().IsEmpty())
                                {
                                    SetSyncFlags(this.GetSyncFlags() | SyncFlags.VideoAudioSync_WaitAudioHeader);
                                }
                                return;
                            }
                        }
                    }
                }
            }

            // Shifts every later tag, headers and script included, by that key frame's timestamp.
            // With offset 2000, 2500 becomes 500 and 1800 becomes 0. An offset of 0 changes
            // nothing.
            if (this.timestampOffset > 0)
            {
                long rebased = (long)tagInput.Timestamp - this.timestampOffset;
                if (rebased < 0)
                {
                    rebased = 0;
                }
                tagInput.Timestamp = NumberConverter.Convert(rebased, 0u);
                tagInput.UpdatePayloadHeader();
            }

            // Only the first script tag reaches the stream, and later ones are skipped.
            if (tagInput.Kind == ItemKind.Script)
            {
                if (!this.GetWrittenScriptTag().IsEmpty())
                {
                    return;
                }
            }

            // The first 4 bytes get the previous tag's size in network byte order, which is 0
            // before the first tag.
            byte[] previousSizeBytes = NetworkOrderExtensions.ToNetworkOrder(BitConverter.GetBytes(this.previousTagSize));
            Array.Copy(previousSizeBytes, 0, tagInput.Payload, 0, previousSizeBytes.Length);
            tagInput.Position = this.stream.Position;
            if (tagInput.Kind == ItemKind.Script)
            {
                // Keeps metadataTag's Position at the spot where the script tag went, which is
                // where rewriteMetadataTag seeks to overwrite it.
                if (this.metadataTag.Payload != null && this.metadataTag.Payload.Length != 0)
                {
                    if (this.metadataTag.Position != tagInput.Position)
                    {
                        this.metadataTag.Position = tagInput.Position;
                    }
                }
            }
            this.stream.Write(tagInput.Payload, 0, tagInput.Payload.Length);
            // Stored without the leading 4 bytes, so it covers the tag header plus the body.
            this.previousTagSize = tagInput.Payload.Length - 4;
            // After the end marker the metadata is rewritten and the writer closes, and every
            // later call does nothing.
            if (tagInput.Payload.Length == 4)
            {
                try
                {
                    this.rewriteMetadataTag();
                }
                catch { }
                this.SetClosed(true);
            }
            if (this.GetWrittenScriptTag().IsEmpty() && tagInput.Kind == ItemKind.Script)
            {
                this.SetWrittenScriptTag(tagInput);
            }
            // Records the first tag of each kind written, which the gating above tests.
            if (this.GetFirstVideoSequenceHeader().IsEmpty() && tagInput.Kind == ItemKind.Video && (tagInput.Flags & ItemFlags.SequenceHeader) == ItemFlags.SequenceHeader)
            {
                this.SetFirstVideoSequenceHeader(tagInput);
            }
            if (this.GetFirstVideoKeyFrame().IsEmpty() && tagInput.Kind == ItemKind.Video && (tagInput.Flags & ItemFlags.KeyFrame) == ItemFlags.KeyFrame)
            {
                this.SetFirstVideoKeyFrame(tagInput);
            }
            if (this.GetFirstAudioSequenceHeader().IsEmpty() && tagInput.Kind == ItemKind.Audio && (tagInput.Flags & ItemFlags.SequenceHeader) == ItemFlags.SequenceHeader)
            {
                this.SetFirstAudioSequenceHeader(tagInput);
            }
            // These counts drive the rule in alignTimestamp for a kind's first tag.
            if (tagInput.Kind == ItemKind.Video)
            {
                this.SetVideoCount(this.GetVideoCount() + 1);
            }
            if (tagInput.Kind == ItemKind.Audio)
            {
                this.SetAudioCount(this.GetAudioCount() + 1);
            }
        }
    }
    private void getVideoSize(ref RecordHeader tagInput, out int videoWidth, out int videoHeight, out int rotation)
    {
        videoWidth = -1;
        videoHeight = -1;
        rotation = -1;
        // Only video sequence headers are parsed. Anything else returns -1 for all three values.
        if (tagInput.Kind == ItemKind.Video && (tagInput.Flags & ItemFlags.SequenceHeader) == ItemFlags.SequenceHeader)
        {
            this.parseVideoSize(ref tagInput, out videoWidth, out videoHeight, out rotation);
        }
    }
    private void parseVideoSize(ref RecordHeader tagInput, out int videoWidth, out int videoHeight, out int rotation)
    {
        videoWidth = -1;
        videoHeight = -1;
        rotation = -1;
        // The payload must be longer than 11 bytes. BitstreamParser reads the whole payload, and
        // only a valid result with both sides positive is passed out. Otherwise all three values
        // stay -1.
        if (tagInput.Payload.Length > 11)
        {
            int parsedWidth = 0;
            int parsedHeight = 0;
            int parsedRotation = 0;
            MediaInfoBase info = BitstreamParser.ParsePacket(tagInput.Payload);
            if (info != null && info.IsValid == true)
            {
                parsedWidth = info.Width;
                parsedHeight = info.Height;
                // The rotation value is read from FrameRate. It is only passed out, and
                // callers here ignore it.
                parsedRotation = info.FrameRate;
            }
            if (parsedWidth > 0 && parsedHeight > 0)
            {
                videoWidth = parsedWidth;
                videoHeight = parsedHeight;
                rotation = parsedRotation;
            }
        }
    }
}
