using System.Collections.Generic;

/// <summary>
/// The H.265 profile, tier and level: the general block in Header, one block per sub-layer in
/// Blocks, with the sub-layer profile-present flags in Signature and level-present flags in
/// Checksum.
/// </summary>
internal sealed class ContainerState
{
    internal FrameState Header;
    internal FrameState[] Blocks;
    internal byte[] Signature = new byte[8];
    internal byte[] Checksum = new byte[8];

    /// <summary>
    /// Header and every block are filled, Key arrays included, so that the parser, ToDictionary
    /// and AreEqual can reach into them without null checks.
    /// </summary>
    internal ContainerState()
    {
        Header = new FrameState();
        Header.Key = new byte[32];
        Blocks = new FrameState[8];
        for (int i = 0; i < Blocks.Length; i++)
        {
            Blocks[i] = new FrameState();
            Blocks[i].Key = new byte[32];
        }
    }

    internal Dictionary<string, object> ToDictionary()
    {
        var blocks = new Dictionary<string, object>[Blocks.Length];
        for (int i = 0; i < Blocks.Length; i++)
        {
            blocks[i] = Blocks[i] == null ? null : Blocks[i].ToDictionary();
        }
        return new Dictionary<string, object>()
        {
            {"Header", this.Header.ToDictionary()},
            {"Blocks", blocks},
            {"Signature", this.Signature},
            {"Checksum", this.Checksum}
        };
    }

    /// <summary>
    /// Returns false when both are null, as in the AreEqual methods beside it. Equality needs two
    /// non-null instances with every part equal.
    /// </summary>
    internal static bool AreEqual(ContainerState first, ContainerState second)
    {
        bool b = true;
        if (first == null && second == null)
        {
            b = false;
        }
        else if (first != null && second != null)
        {
            b = FrameState.AreEqual(first.Header, second.Header) && ScalingMatrix.ArraysEqual(first.Signature, second.Signature) && ScalingMatrix.ArraysEqual(first.Checksum, second.Checksum) && first.Blocks.Length == second.Blocks.Length;
            for (int i = 0; b && i < first.Blocks.Length; i++)
            {
                b = FrameState.AreEqual(first.Blocks[i], second.Blocks[i]);
            }
        }
        else
        {
            b = false;
        }
        return b;
    }
}

/// <summary>
/// One profile-tier-level block: profile space (Mode), tier (Flags), profile (Level), the 32
/// compatibility flags (Key), the progressive, interlaced, non-packed and frame-only flags
/// (Volume, Balance, Mask, Tag) and the level (Gain).
/// </summary>
internal sealed class FrameState
{
    internal byte Mode;
    internal byte Flags;
    internal byte Level;
    internal byte[] Key;
    internal byte Volume;
    internal byte Balance;
    internal byte Mask;
    internal byte Tag;
    internal byte Gain;

    internal Dictionary<string, object> ToDictionary()
    {
        return new Dictionary<string, object>()
        {
            {"Mode", this.Mode},
            {"Flags", this.Flags},
            {"Level", this.Level},
            {"Key", this.Key},
            {"Volume", this.Volume},
            {"Balance", this.Balance},
            {"Mask", this.Mask},
            {"Tag", this.Tag},
            {"Gain", this.Gain}
        };
    }

    /// <summary>
    /// Returns false when both are null, as in the AreEqual methods beside it.
    /// </summary>
    internal static bool AreEqual(FrameState first, FrameState second)
    {
        bool b = true;
        if (first == null && second == null)
        {
            b = false;
        }
        else if (first != null && second != null)
        {
            b = (first.Mode == second.Mode && first.Flags == second.Flags && first.Level == second.Level && ScalingMatrix.ArraysEqual(first.Key, second.Key) && first.Volume == second.Volume && first.Balance == second.Balance && first.Mask == second.Mask && first.Tag == second.Tag && first.Gain == second.Gain);
        }
        else
        {
            b = false;
        }
        return b;
    }
}

/// <summary>
/// The scaling lists: mc holds the coefficients by size, matrix and position, md the DC values of
/// sizes 2 and 3.
/// </summary>
internal sealed class CoefficientProbabilities
{
    internal byte[,,] mc = new byte[4, 6, 64];
    internal byte[,] md = new byte[2, 6];

    internal Dictionary<string, object> me()
    {
        return new Dictionary<string, object>()
        {
            {"mc", this.mc},
            {"md", this.md}
        };
    }
}
