using System.Collections.Generic;

/// <summary>
/// The H.265 profile, tier and level: the general block in General, one block per sub-layer in
/// SubLayers, with the sub-layer profile-present flags in SubLayerProfilePresent and level-present
/// flags in SubLayerLevelPresent.
/// </summary>
internal sealed class ContainerState
{
    internal FrameState General;
    internal FrameState[] SubLayers;
    internal byte[] SubLayerProfilePresent = new byte[8];
    internal byte[] SubLayerLevelPresent = new byte[8];

    /// <summary>
    /// General and every sub-layer block are filled, CompatibilityFlags arrays included, so that the
    /// parser, ToDictionary and AreEqual can reach into them without null checks.
    /// </summary>
    internal ContainerState()
    {
        General = new FrameState();
        General.CompatibilityFlags = new byte[32];
        SubLayers = new FrameState[8];
        for (int i = 0; i < SubLayers.Length; i++)
        {
            SubLayers[i] = new FrameState();
            SubLayers[i].CompatibilityFlags = new byte[32];
        }
    }

    internal Dictionary<string, object> ToDictionary()
    {
        var blocks = new Dictionary<string, object>[SubLayers.Length];
        for (int i = 0; i < SubLayers.Length; i++)
        {
            blocks[i] = SubLayers[i] == null ? null : SubLayers[i].ToDictionary();
        }
        return new Dictionary<string, object>()
        {
            {"Header", this.General.ToDictionary()},
            {"Blocks", blocks},
            {"Signature", this.SubLayerProfilePresent},
            {"Checksum", this.SubLayerLevelPresent}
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
            b = FrameState.AreEqual(first.General, second.General) && ScalingMatrix.ArraysEqual(first.SubLayerProfilePresent, second.SubLayerProfilePresent) && ScalingMatrix.ArraysEqual(first.SubLayerLevelPresent, second.SubLayerLevelPresent) && first.SubLayers.Length == second.SubLayers.Length;
            for (int i = 0; b && i < first.SubLayers.Length; i++)
            {
                b = FrameState.AreEqual(first.SubLayers[i], second.SubLayers[i]);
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
/// One profile-tier-level block: profile space, tier, profile, the 32 compatibility flags, the
/// progressive, interlaced, non-packed and frame-only flags and the level.
/// </summary>
internal sealed class FrameState
{
    internal byte ProfileSpace;
    internal byte Tier;
    internal byte ProfileIdc;
    internal byte[] CompatibilityFlags;
    internal byte ProgressiveSource;
    internal byte InterlacedSource;
    internal byte NonPackedConstraint;
    internal byte FrameOnlyConstraint;
    internal byte LevelIdc;

    internal Dictionary<string, object> ToDictionary()
    {
        return new Dictionary<string, object>()
        {
            {"Mode", this.ProfileSpace},
            {"Flags", this.Tier},
            {"Level", this.ProfileIdc},
            {"Key", this.CompatibilityFlags},
            {"Volume", this.ProgressiveSource},
            {"Balance", this.InterlacedSource},
            {"Mask", this.NonPackedConstraint},
            {"Tag", this.FrameOnlyConstraint},
            {"Gain", this.LevelIdc}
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
            b = (first.ProfileSpace == second.ProfileSpace && first.Tier == second.Tier && first.ProfileIdc == second.ProfileIdc && ScalingMatrix.ArraysEqual(first.CompatibilityFlags, second.CompatibilityFlags) && first.ProgressiveSource == second.ProgressiveSource && first.InterlacedSource == second.InterlacedSource && first.NonPackedConstraint == second.NonPackedConstraint && first.FrameOnlyConstraint == second.FrameOnlyConstraint && first.LevelIdc == second.LevelIdc);
        }
        else
        {
            b = false;
        }
        return b;
    }
}

/// <summary>
/// The scaling lists: Coefficients holds the coefficients by size, matrix and position,
/// DcCoefficients the DC values of sizes 2 and 3.
/// </summary>
internal sealed class CoefficientProbabilities
{
    internal byte[,,] Coefficients = new byte[4, 6, 64];
    internal byte[,] DcCoefficients = new byte[2, 6];

    internal Dictionary<string, object> ToDictionary()
    {
        return new Dictionary<string, object>()
        {
            {"mc", this.Coefficients},
            {"md", this.DcCoefficients}
        };
    }
}
