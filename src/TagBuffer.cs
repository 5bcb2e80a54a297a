using System;
using System.Collections.Generic;

sealed class TagBuffer
{
    #region flv_tag_public_var

    internal int Index = 0;
    internal byte[] Payload;
    internal int PayloadLength = 0;
    internal BitReader2 Handler;
    internal int Offset = 0;
    internal int Count = 0;
    internal int Depth = 0;
    internal int Status = 0;
    internal List<int> Positions = new List<int>();
    internal int Kind = 0;
    internal int Level = 0;
    internal byte[] Buffer;

    #endregion
}
