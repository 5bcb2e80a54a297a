using System.Collections.Generic;

/// <summary>
/// FLVのサイズ
/// </summary>
internal sealed class Coordinate
{
    /// <summary>
    /// 横幅
    /// </summary>
    internal int Width;
    /// <summary>
    /// 高さ
    /// </summary>
    internal int Height;

    /// <summary>
    /// 初期化処理
    /// </summary>
    public Coordinate()
    {

    }

    /// <summary>
    /// デバッグ用文字列を返す。
    /// </summary>
    /// <returns>デバッグ用文字列。</returns>
    public override string ToString()
    {
        return string.Format(ResourceStrings.GetString(-1150869056), this.Width, this.Height);
    }

    /// <summary>
    /// ディクショナリに変換する。
    /// </summary>
    /// <returns>ディクショナリ。</returns>
    internal Dictionary<string, object> AsDictionary()
    {
        var result = new Dictionary<string, object>();
        // Keys come from resource strings, so two equal keys would let the second write replace
        // the first.
        result[ResourceStrings.GetString(-1150869030)] = this.Width;
        result[ResourceStrings.GetString(-1150869024)] = this.Height;

        return result;
    }

    /// <summary>
    /// 比較する。
    /// </summary>
    /// <param name="x">FLVサイズ。</param>
    /// <param name="y">FLVサイズ。</param>
    /// <returns>比較結果。</returns>
    internal static bool AreEqual(Coordinate x, Coordinate y)
    {
        // Two null arguments compare as not equal, so the method is not reflexive for null.
        var result = true;

        if (x == null && y == null)
        {
            result = false;
        }
        else if (x != null && y != null)
        {
            // Both fields must match; reference identity plays no part.
            result = (x.Width == y.Width && x.Height == y.Height);
        }
        else
        {
            result = false;
        }

        return result;
    }
}
