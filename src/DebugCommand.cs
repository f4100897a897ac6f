/*
 * Registers a player-only chat command that reports on the block the caller stands on: its code,
 * whether it can wear into a path, and how far it has worn. The handler checks farmland, the
 * exclusion list, a protected plant above and a matching transition, in that order, and reports
 * only the first that applies. Progress combines the tracker's stage index and wear count with the
 * config's StepsPerStage threshold for the next stage. A FoliageHelper built from the same config
 * labels the block above.
 */
using System;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace TrampledPaths;

public class DebugCommand
{
    private const string MOD_VERSION = "1.0.2";

    private readonly ICoreServerAPI sapi;
    private readonly WearTracker tracker;
    private readonly PathConfig config;
    private readonly FoliageHelper foliage;

    public DebugCommand(ICoreServerAPI api, WearTracker tracker, PathConfig config)
    {
        this.sapi = api;
        this.tracker = tracker;
        this.config = config;
        this.foliage = new FoliageHelper(api, config.FoliagePrefixes, config.ProtectedFoliage);
    }

    public void Register()
    {
        sapi.ChatCommands.Create("trampledpaths")
            .WithDescription("Show info about the block under your feet (for bug reports)")
            .RequiresPrivilege(Privilege.chat)
            .RequiresPlayer()
            .HandleWith(OnCommand);
    }

    private TextCommandResult OnCommand(TextCommandCallingArgs args)
    {
        var player = args.Caller.Player as IServerPlayer;
        if (player == null) return TextCommandResult.Error("This command must be run by a player.");

        var sb = new StringBuilder();
        sb.AppendLine($"[Trampled Paths v{MOD_VERSION}]");

        var pos = player.Entity?.Pos;
        if (pos == null)
        {
            sb.AppendLine("Could not read your position.");
            return TextCommandResult.Success(sb.ToString());
        }

        // The position is converted to a block position and moved one down, so this is the block
        // the player stands on rather than the one at their feet.
        var under = pos.AsBlockPos.DownCopy(1);
        var block = sapi.World.BlockAccessor.GetBlock(under);
        string blockCode = block?.Code?.ToString() ?? "(none)";
        // The path carries no domain and is empty when the block has no code.
        string path = block?.Code?.Path ?? "";

        sb.AppendLine($"Position: {under.X}, {under.Y}, {under.Z}");
        sb.AppendLine($"Block under foot: {blockCode}");

        var transition = FindMatchingTransition(block, path);
        bool excluded = IsExcluded(path);
        // Both the block stood on and the block at foot level are checked, so farmland is found in
        // either.
        bool onFarmland = IsFarmlandAt(under) || IsFarmlandAt(under.UpCopy(1));

        var abovePos = under.UpCopy(1);
        var aboveBlock = sapi.World.BlockAccessor.GetBlock(abovePos);
        bool foliageBlocking = aboveBlock != null && aboveBlock.BlockId != 0
                               && foliage.IsProtected(aboveBlock);

        // A soil block under a protected flower reports the plant, not its wear.
        sb.Append("Status: ");
        if (onFarmland)
        {
            sb.AppendLine("Farmland (BlockEntityFarmland detected) — paths won't form here.");
        }
        else if (excluded)
        {
            sb.AppendLine("Excluded — this block is on the exclusion list, paths won't form here.");
        }
        else if (foliageBlocking)
        {
            sb.AppendLine($"Blocked by protected plant ({aboveBlock.Code?.Path}) above. Paths won't form while it's there.");
        }
        else if (transition == null)
        {
            sb.AppendLine("This block type doesn't form paths.");
        }
        else if (block?.Code != null)
        {
            int idx = tracker.GetStageIndex(block.Code, transition);
            // A negative index means the block is on no stage yet, so the next stage is the first.
            // With defaults, soil gives target 10 toward game:packeddirt-trampledearth, and
            // game:packeddirt gives next index 2 and target 60. For game:drypackeddirt, next index
            // 3 equals the stage count, so the final stage is reported.
            int nextIdx = idx < 0 ? 0 : idx + 1;
            if (nextIdx < transition.Stages.Length)
            {
                // A StepsPerStage array shorter than the stage list yields -1, shown as "?"
                // instead of throwing.
                int target = nextIdx < config.StepsPerStage.Length ? config.StepsPerStage[nextIdx] : -1;
                int curWear = tracker.GetWear(under);
                string nextStage = transition.Stages[nextIdx];
                string targetStr = target >= 0 ? target.ToString() : "?";
                sb.AppendLine($"Wearing — {curWear} of {targetStr} steps toward {nextStage}");
            }
            else
            {
                sb.AppendLine("Final stage — fully worn into a path.");
            }
        }

        if (aboveBlock == null || aboveBlock.BlockId == 0)
        {
            sb.AppendLine("Block above: empty");
        }
        else
        {
            string abovePath = aboveBlock.Code?.Path ?? "(none)";
            // IsFoliage also rejects protected prefixes, so a block gets at most one of the two
            // tags. Anything matching neither prefix list is "ignored".
            string aboveTag = foliage.IsProtected(aboveBlock) ? "protected"
                              : foliage.IsFoliage(aboveBlock) ? "will be cleared"
                              : "ignored";
            sb.AppendLine($"Block above: {abovePath} ({aboveTag})");
        }

        return TextCommandResult.Success(sb.ToString());
    }

    /// <summary>
    /// True when the position holds a BlockEntityFarmland or a block whose path starts with
    /// "farmland-", ignoring case.
    /// </summary>
    private bool IsFarmlandAt(BlockPos pos)
    {
        if (sapi.World.BlockAccessor.GetBlockEntity(pos) is BlockEntityFarmland) return true;
        var b = sapi.World.BlockAccessor.GetBlock(pos);
        return b?.Code?.Path?.StartsWith("farmland-", StringComparison.OrdinalIgnoreCase) == true;
    }

    // Exact block code match first, then path-prefix fallback.
    private BlockTransition FindMatchingTransition(Block block, string path)
    {
        if (block?.Code == null) return null;
        string blockCode = block.Code.ToString();

        // Compares the full domain-qualified code with every stage, so a worn block such as
        // game:packeddirt maps back to its transition though no Match prefix covers it.
        foreach (var t in config.BlockTransitions)
        {
            if (t?.Stages == null) continue;
            foreach (var stage in t.Stages)
            {
                if (string.Equals(blockCode, stage, StringComparison.OrdinalIgnoreCase))
                    return t;
            }
        }

        // Empty Match entries are skipped because every path starts with an empty string. The
        // first matching transition in list order wins.
        foreach (var t in config.BlockTransitions)
        {
            if (t == null || string.IsNullOrEmpty(t.Match)) continue;
            if (path.StartsWith(t.Match, StringComparison.OrdinalIgnoreCase)) return t;
        }

        return null;
    }

    private bool IsExcluded(string path)
    {
        foreach (var e in config.ExcludedMatches)
        {
            if (string.IsNullOrEmpty(e)) continue;
            if (path.StartsWith(e, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
