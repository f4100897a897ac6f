using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace TrampledPaths;

/// <summary>
/// Decides which plants above a path tile are cleared and which are kept, using case-insensitive
/// path prefixes.
/// </summary>
public class FoliageHelper
{
    private readonly ICoreServerAPI sapi;
    private readonly List<string> foliagePrefixes;
    private readonly List<string> protectedPrefixes;

    public FoliageHelper(ICoreServerAPI api, List<string> foliagePrefixes, List<string> protectedPrefixes)
    {
        this.sapi = api;
        // Null lists become empty, so nothing counts as foliage or protected.
        this.foliagePrefixes = foliagePrefixes ?? new List<string>();
        this.protectedPrefixes = protectedPrefixes ?? new List<string>();
    }

    // Clears the block directly above the worn path tile, plus up to one extra block
    // if that also matches a foliage prefix.
    public void RemoveFoliageAbove(BlockPos pos)
    {
        var above1 = pos.UpCopy(1);
        var b1 = sapi.World.BlockAccessor.GetBlock(above1);
        if (!IsFoliage(b1)) return;

        // Block id 0 replaces the plant with air.
        sapi.World.BlockAccessor.SetBlock(0, above1);

        // The second block is only looked at once the first was cleared, and clearing never goes
        // higher than two blocks.
        var above2 = pos.UpCopy(2);
        var b2 = sapi.World.BlockAccessor.GetBlock(above2);
        if (IsFoliage(b2))
        {
            sapi.World.BlockAccessor.SetBlock(0, above2);
        }
    }

    // Checks if a block code path starts with a protected plant prefix.
    public bool IsProtected(Block block)
    {
        if (block == null || block.BlockId == 0) return false;
        var path = block.Code?.Path ?? "";
        
        foreach (var prefix in protectedPrefixes)
        {
            // An empty prefix would match every path. The config loader strips empty entries
            // before these lists get here.
            if (path.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    // Exposed so the debug command can display the right tag without
    // re-implementing the foliage check.
    public bool IsFoliage(Block block)
    {
        if (block == null || block.BlockId == 0) return false;
        var path = block.Code?.Path ?? "";
        // Protected prefixes are checked first, so a path matching both lists is never cleared.
        foreach (var prefix in protectedPrefixes)
        {
            if (path.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                return false;
        }
        foreach (var prefix in foliagePrefixes)
        {
            if (path.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
