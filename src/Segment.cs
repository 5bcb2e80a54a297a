/// <summary>
/// バイト列の一部分を保持する
/// </summary>
internal sealed class Segment
{
    /// <summary>
    /// バイト列
    /// </summary>
    internal byte[] Data;
    /// <summary>
    /// 開始位置
    /// </summary>
    internal int Start;
    /// <summary>
    /// バイト数
    /// </summary>
    internal int Length;

    /// <summary>
    /// 初期化処理
    /// </summary>
    public Segment()
    {

    }
}
