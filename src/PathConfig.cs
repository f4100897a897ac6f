using System.Collections.Generic;

namespace TrampledPaths;

/// <summary>
/// Settings stored as trampledpaths.json. These initializers are the defaults.
/// </summary>
public class PathConfig
{
    // Bumped whenever the default lists change shape.
    // On load, if the file's Version is lower than Default's, the default lists get replaced.
    public int Version { get; set; } = 12;

    /// <summary>
    /// Entry i is the wear target for reaching stage i. Values below 1 are raised to 1, and the
    /// array is padded to the longest Stages list.
    /// </summary>
    public int[] StepsPerStage { get; set; } = new int[] { 10, 30, 60 };

    // In-game days for a worn block to fully revert to its original when
    // nobody is walking on it. 0 = paths accumulate forever, no recovery tick.
    public float RecoveryDays { get; set; } = 5f;

    public string RecoveryFallback { get; set; } = "game:soil-medium-normal";

    public bool RespectLandClaims { get; set; } = true;
    /// <summary>
    /// Clamped to 50–10000 on load.
    /// </summary>
    public int TickIntervalMs { get; set; } = 250;

    public bool RemoveFoliage { get; set; } = true;
    public List<string> FoliagePrefixes { get; set; } = new List<string>
    {
        "tallgrass-",
        "fern-",
        "mushroom-"
    };
    // Protected plants are never cleared during a path consolidation.
    public List<string> ProtectedFoliage { get; set; } = new List<string>
    {
        "bush-",
        "berrybush-",
        "fruitingbush-",
        "flower-",
        "crop-",
        "sapling-",
        "fruittree-",
        "tallplant-"
    };

    public bool WearStacksWithPlayers { get; set; } = false;
    /// <summary>
    /// Clamped to 0–5 on load.
    /// </summary>
    public int WearRadius { get; set; } = 0;

    /// <summary>
    /// Prefixes of the block path. Matching blocks never form paths.
    /// </summary>
    public List<string> ExcludedMatches { get; set; } = new();

    public List<BlockTransition> BlockTransitions { get; set; } = new List<BlockTransition>
    {
        new BlockTransition
        {
            // Match is a prefix of the block path without its domain. Stages are full codes in
            // wear order.
            Match = "soil-",
            Stages = new string[]
            {
                "game:packeddirt-trampledearth",
                "game:packeddirt",
                "game:drypackeddirt"
            }
        },
        new BlockTransition
        {
            Match = "forestfloor-",
            Stages = new string[]
            {
                "game:packeddirt-trampledearth",
                "game:packeddirt",
                "game:drypackeddirt"
            }
        }
    };

    /// <summary>
    /// Returns a new instance on each access, so callers may mutate the result freely.
    /// </summary>
    public static PathConfig Default => new PathConfig();
}

public class BlockTransition
{
    public string Match { get; set; } = "";
    public string[] Stages { get; set; } = System.Array.Empty<string>();
}
