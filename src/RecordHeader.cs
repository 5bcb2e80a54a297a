/*
 * Builds and describes the fixed-size header that sits in front of each FLV tag body. Serialize
 * lays out the previous tag size, the tag kind, the body size, the timestamp and the stream id as
 * big-endian bytes. UpdatePayloadHeader writes that header back over the start of Payload.
 * Describe and GetKindName turn the fields and Flags into a dump line.
 */
using System;
using System.IO;

/// <summary>
/// FLVタグヘッダ情報
/// </summary>
internal struct RecordHeader
{
    /// <summary>
    /// FLVタグヘッダ
    /// </summary>
    internal int Sequence;
    /// <summary>
    /// FLVタグヘッダのファイル先頭から見たオフセット
    /// </summary>
    internal long Position;
    /// <summary>
    /// FLVタグヘッダ値
    /// </summary>
    internal byte[] Payload;

    /// <summary>
    /// 直前のFLVタグのサイズ
    /// </summary>
    internal int PreviousTagSize;
    /// <summary>
    /// FLVタグの種類
    /// </summary>
    internal ItemKind Kind;
    /// <summary>
    /// FLVタグのバイト数
    /// </summary>
    internal int DataSize;
    /// <summary>
    /// 表示可能時間
    /// </summary>
    internal uint Timestamp;
    /// <summary>
    /// StreamID.
    /// </summary>
    internal int StreamId;
    /// <summary>
    /// What the first bytes of the tag body say about it.
    /// </summary>
    internal ItemFlags Flags;

    /// <summary>
    /// FLVタグのヘッダのバイト列を構築する。
    /// </summary>
    /// <returns>バイト列。</returns>
    internal byte[] Serialize()
    {
        // The stream is disposed in the finally block, so it is released even if a write throws.
        var ms = new MemoryStream();
        try
        {
            // 直前のタグサイズ
            var previousSizeBytes = BitConverter.GetBytes(this.PreviousTagSize);
            // BitConverter gives host byte order, and FLV wants big-endian; for example, 300
            // (0x12C) is written as 00 00 01 2C.
            if (BitConverter.IsLittleEndian) Array.Reverse(previousSizeBytes);
            ms.Write(previousSizeBytes, 0, previousSizeBytes.Length);

            // タグ種類
            ms.WriteByte((byte)this.Kind);

            // タグサイズ
            var dataSizeBytes = BitConverter.GetBytes(this.DataSize);
            if (BitConverter.IsLittleEndian) Array.Reverse(dataSizeBytes);
            // Skipping the first big-endian byte writes a 24-bit size, so any bits above 0xFFFFFF
            // are dropped; for example, 0x01020304 is written as 02 03 04.
            ms.Write(dataSizeBytes, 1, dataSizeBytes.Length - 1);

            // 表示可能時間
            var timestampBytes = BitConverter.GetBytes(this.Timestamp);
            if (BitConverter.IsLittleEndian) Array.Reverse(timestampBytes);
            // The lower 24 bits come first and the top byte follows as the extended timestamp
            // byte; for example, 0x01020304 becomes 02 03 04 01.
            var flvTimestampBytes = new byte[] { timestampBytes[1], timestampBytes[2], timestampBytes[3], timestampBytes[0] };
            ms.Write(flvTimestampBytes, 0, flvTimestampBytes.Length);

            // StreamID
            var streamIdBytes = BitConverter.GetBytes(this.StreamId);
            if (BitConverter.IsLittleEndian) Array.Reverse(streamIdBytes);
            // Only the low three bytes of the stream id are written.
            ms.Write(streamIdBytes, 1, streamIdBytes.Length - 1);

            // The result is always 4+1+3+4+3 = 15 bytes.
            return ms.ToArray();
        }
        finally
        {
            ms.Dispose();
        }
    }

    /// <summary>
    /// 構築したヘッダバイト列をヘッダ値の先頭に書き込む。
    /// </summary>
    internal void UpdatePayloadHeader()
    {
        var header = this.Serialize();
        // The payload must be strictly longer than the header, so a null payload or one of 15
        // bytes or fewer is left untouched.
        if (header != null && header.Length != 0 && this.Payload != null && header.Length < this.Payload.Length)
        {
            // This overwrites the payload array in place, and struct copies share that array.
            Array.Copy(header, 0, this.Payload, 0, header.Length);
        }
    }

    /// <summary>
    /// FLVタグヘッダの内容をダンプ用の文字列にして返す。
    /// </summary>
    internal string Describe()
    {
        // Each flag is tested on its own, and any flag that is not set shows the same shared
        // placeholder text.
        return string.Format(ResourceStrings.GetString(-1150867454), this.GetKindName(),
            ((this.Flags & ItemFlags.IsAudioBuffer) == ItemFlags.IsAudioBuffer) ? ResourceStrings.GetString(-1150867007) : ResourceStrings.GetString(-1150867399),
            ((this.Flags & ItemFlags.IsVideoBuffer) == ItemFlags.IsVideoBuffer) ? ResourceStrings.GetString(-1150866999) : ResourceStrings.GetString(-1150867399),
            ((this.Flags & ItemFlags.IsSkip) == ItemFlags.IsSkip) ? ResourceStrings.GetString(-1150866991) : ResourceStrings.GetString(-1150867399),
            ((this.Flags & ItemFlags.IsNext) == ItemFlags.IsNext) ? ResourceStrings.GetString(-1150866983) : ResourceStrings.GetString(-1150867399),
            this.Timestamp, this.DataSize, this.Position);
    }

    /// <summary>
    /// FLVタグヘッダの種類を文字列に置き換える。
    /// </summary>
    private string GetKindName()
    {
        // This default name stays for any Kind that is not Audio, Video or Script.
        var name = ResourceStrings.GetString(-1150866975);

        switch(Kind)
        {
            case ItemKind.Audio:
                name = ResourceStrings.GetString(-1150866967);
                break;
            case ItemKind.Video:
                name = ResourceStrings.GetString(-1150866959);
                break;
            case ItemKind.Script:
                name = ResourceStrings.GetString(-1150866951);
                break;
        }

        return name;
    }

    /// <summary>
    /// 空のFLVタグかどうかを返す
    /// </summary>
    /// <returns>空のFLVタグならtrue。</returns>
    internal bool IsEmpty()
    {
        return (this.Payload == null || this.Payload.Length == 0);
    }
}
