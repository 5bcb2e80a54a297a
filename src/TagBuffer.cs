/*
 * Holds a payload and a source byte array with their lengths, a bit length, a reader, several
 * integer fields and a list of positions. All are plain fields with no behavior of their own, and
 * only the list starts out non-null.
 */
using System;
using System.Collections.Generic;

sealed class TagBuffer
{
    #region flv_tag_public_var

    internal int PayloadByteLength = 0;
    internal byte[] Payload;
    internal int PayloadBitLength = 0;
    internal BitReader2 Reader;
    internal int UnitType = 0;
    internal int TemporalId = 0;
    internal int EscapeCount = 0;
    internal int Status = 0;
    internal List<int> EscapePositions = new List<int>();
    internal int RefIdc = 0;
    internal int SourceLength = 0;
    internal byte[] Source;

    #endregion
}
