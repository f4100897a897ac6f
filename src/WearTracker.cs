/*
 * Tracks how much players wear down the ground and steps worn blocks through configured stage
 * chains, then steps them back after they go unwalked long enough. The caller drives it per
 * player: ProcessPlayer and UpdateAirborne feed wear into ApplyWearToBlock, which counts hits per
 * packed block position and swaps the block once a stage's step threshold is met. ProcessRecovery
 * runs on elapsed time, caps the tracked set and reverts stale blocks by one stage. Both per-block
 * dictionaries share the same packed keys and are persisted as JSON in the save game by Save and
 * Load.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Newtonsoft.Json;

namespace TrampledPaths {

    public class WearTracker {
        private readonly ICoreServerAPI sapi;
        private readonly PathConfig config;
        private readonly FoliageHelper foliage;

        private const string WEAR_SAVE_KEY = "trampledpaths_wear";
        private const string TIME_SAVE_KEY = "trampledpaths_lastwalked";

        private const float RECOVERY_CHECK_INTERVAL_SEC = 60f;

        // Wear persistence
        private Dictionary<long, int> wearData = new Dictionary<long, int>();

        // Per-player movement filter.
        private readonly Dictionary<string, (double X, double Z)> lastPlayerPos = new();

        // Per-player airborne transition tracking.
        private readonly Dictionary<string, bool> lastAirborne = new();

        // lastWalkTime is used as a persistence timestamp for tracked blocks.
        private Dictionary<long, double> lastWalkTime = new Dictionary<long, double>();
        /// <summary>
        /// Seconds of dt accumulated since the last recovery pass; it is reset only once it reaches
        /// RECOVERY_CHECK_INTERVAL_SEC.
        /// </summary>
        private float recoveryAccumulator = 0f;

        // Maximum tracked blocks before pruning oldest entries.
        // Max coordinate value for the expanded coordinate encoding scheme.
        private const int MAX_TRACKED_BLOCKS = 100000;
        private const int COORD_OFFSET = 500000;
        private const int COORD_MAX    = 1548575;

        public WearTracker(ICoreServerAPI api, PathConfig cfg) {
            sapi = api;
            config = cfg;
            foliage = new FoliageHelper(api, cfg.FoliagePrefixes, cfg.ProtectedFoliage);
        }

        /// <summary>
        /// Wear is applied to the block under the feet and its neighbours in a square of side
        /// 2*WearRadius+1, so a radius of 1 touches 9 blocks. A dedupeSet shared across several
        /// calls stops one block from being worn twice in that batch.
        /// </summary>
        public void ProcessPlayer(IPlayer player, HashSet<long> dedupeSet = null) {
            if (!player.Entity.OnGround) return;

            EntityPos pos = player.Entity.Pos;
            if (pos == null) return;

            string uid = player.PlayerUID;

            // Landing detection: check if this player was airborne on their last tracked tick
            // and is now on the ground. If so, the player just completed a jump/step-up.
            bool wasAirborne = lastAirborne.TryGetValue(uid, out bool prevAirborne) && prevAirborne;
            // Reading and then clearing the flag means a landing is counted once, whether
            // ProcessPlayer or UpdateAirborne sees the grounded tick first.
            lastAirborne[uid] = false; // mark as grounded

            // Movement filter: skip if player didn't move (standing still gives no wear).
            bool shouldTrackMovement = true;
            if (lastPlayerPos.TryGetValue(uid, out var lastPos)) {
                double dx = pos.X - lastPos.X;
                double dz = pos.Z - lastPos.Z;
                // Squared distances are compared to avoid a square root; moving 0.03 on both X and
                // Z gives 0.0018, which is below 0.0025, so that tick adds no movement wear.
                shouldTrackMovement = dx * dx + dz * dz >= 0.05 * 0.05;
            }
            lastPlayerPos[uid] = (pos.X, pos.Z);

            // Apply wear if player either moved horizontally OR just landed from a jump/step-up.
            // This handles step-ups (which set OnGround=false) followed by landing — the landing
            // tick is horizontally still but should count as one wear tick.
            if (!shouldTrackMovement && !wasAirborne) return;

            // A tick that both moved and landed gives 2; a tick that did only one of the two gives
            // 1.
            int wearAmount = 0;
            if (shouldTrackMovement) wearAmount++;
            if (wasAirborne) wearAmount++;

            BlockPos onBlock = pos.AsBlockPos.DownCopy(1);
            int radius = config.WearRadius;
            for (int dx = -radius; dx <= radius; dx++)
            for (int dz = -radius; dz <= radius; dz++)
                ApplyWearToBlock(onBlock.AddCopy(dx, 0, dz), player, dedupeSet, wearAmount);
        }

        /// <summary>
        /// Checks run cheapest-first, and the key enters dedupeSet before the claim, farmland and
        /// foliage checks, so a rejected block is still treated as handled for the rest of the
        /// batch.
        /// </summary>
        private void ApplyWearToBlock(BlockPos onBlock, IPlayer player, HashSet<long> dedupeSet, int wearAmount = 1) {
            if (wearAmount <= 0) return;
            if (!IsEncodable(onBlock)) return;

            long key = EncodePos(onBlock);
            if (dedupeSet != null) {
                if (dedupeSet.Contains(key)) return;
                dedupeSet.Add(key);
            }
            if (config.RespectLandClaims && player != null) {
                var access = sapi.World.Claims.TestAccess(player, onBlock, EnumBlockAccessFlags.BuildOrBreak);
                if (access != EnumWorldAccessResponse.Granted) return;
            }

            if (IsFarmland(sapi.World.BlockAccessor.GetBlock(onBlock), sapi.World.BlockAccessor.GetBlockEntity(onBlock))) return;
            // The block above is checked too, so ground directly under farmland is left alone.
            if (IsFarmland(sapi.World.BlockAccessor.GetBlock(onBlock.UpCopy(1)), sapi.World.BlockAccessor.GetBlockEntity(onBlock.UpCopy(1)))) return;

            Block above = sapi.World.BlockAccessor.GetBlock(onBlock.UpCopy(1));
            if (above != null && above.BlockId != 0 && foliage.IsProtected(above)) return;

            Block block = sapi.World.BlockAccessor.GetBlock(onBlock);
            if (block == null || block.BlockId == 0 || block.Code == null) return;
            BlockTransition transition = FindTransition(block.Code);
            if (transition == null) return;

            // A block matched only by a transition's Match prefix is not in Stages, so it gets -1
            // and its first wear target is stage 0.
            int currentStage = GetCurrentStageIndex(block.Code, transition);
            int nextStage = currentStage + 1;

            // The timestamp is refreshed even for blocks already at their last stage, which keeps
            // recovery from reverting a path that is still in use.
            lastWalkTime[key] = sapi.World.Calendar.TotalDays;
            if (nextStage >= transition.Stages.Length) return;
            // StepsPerStage is indexed by target stage, so it needs an entry for each stage that
            // can be reached.
            if (nextStage >= config.StepsPerStage.Length) return;

            int steps = config.StepsPerStage[nextStage];
            wearData.TryGetValue(key, out int wear);
            wear += wearAmount;
            wearData[key] = wear;

            // Example: with StepsPerStage[0] = 3, a prefix-matched block needs three single-wear
            // ticks, or one moving landing plus one move, before it turns into Stages[0].
            if (wear < steps) return;

            // This always equals nextStage, because -1 + 1 is 0.
            int targetStage = (currentStage < 0) ? 0 : currentStage + 1;
            string blockCode = transition.Stages[targetStage];

            Block newBlock = sapi.World.GetBlock(new AssetLocation(blockCode));
            // The wear count is kept when the target code is missing, so it stays at the threshold
            // and the same swap is tried again on the next step.
            if (newBlock == null || newBlock.BlockId == 0) {
                sapi.Logger.Warning($"[TrampledPaths] Block '{blockCode}' not found.");
                return;
            }

            sapi.World.BlockAccessor.SetBlock(newBlock.BlockId, onBlock);
            sapi.World.BlockAccessor.TriggerNeighbourBlockUpdate(onBlock);
            if (config.RemoveFoliage) foliage.RemoveFoliageAbove(onBlock);
            // Clearing the count makes the next stage count its own steps from zero.
            wearData.Remove(key);
        }

        /// <summary>
        /// Only lastWalkTime entries are sorted and removed, oldest timestamp first, and each
        /// removal also clears that key's wear. toRemove uses the larger of the two counts.
        /// </summary>
        private void EnforceMaxTracked() {
            int tracked = Math.Max(wearData.Count, lastWalkTime.Count);
            if (tracked <= MAX_TRACKED_BLOCKS) return;

            int toRemove = tracked - MAX_TRACKED_BLOCKS;

            var sorted = new List<KeyValuePair<long, double>>(lastWalkTime);
            sorted.Sort((a, b) => a.Value.CompareTo(b.Value));

            for (int i = 0; i < toRemove && i < sorted.Count; i++) {
                wearData.Remove(sorted[i].Key);
                lastWalkTime.Remove(sorted[i].Key);
            }

            sapi.Logger.Notification(
                $"[TrampledPaths] Pruned {toRemove} oldest entries " +
                $"(cap: {MAX_TRACKED_BLOCKS}, wearData: {wearData.Count}, lastWalkTime: {lastWalkTime.Count}).");
        }

        /// <summary>
        /// The cap is enforced on every interval, even when recovery is turned off by a
        /// RecoveryDays of zero or less.
        /// </summary>
        public void ProcessRecovery(float dt) {
            recoveryAccumulator += dt;
            if (recoveryAccumulator < RECOVERY_CHECK_INTERVAL_SEC) return;
            EnforceMaxTracked();
            if (config.RecoveryDays <= 0) {
                recoveryAccumulator = 0f;
                return;
            }

            recoveryAccumulator = 0f;
            double currentDays = sapi.World.Calendar.TotalDays;
            List<long> toRecover = new List<long>();

            foreach (var entry in lastWalkTime) {
                // Ages are compared in in-game calendar days, so the speed of recovery follows the
                // world's day length.
                if (currentDays - entry.Value >= config.RecoveryDays) toRecover.Add(entry.Key);
            }

            foreach (long key in toRecover) {
                BlockPos pos = DecodePos(key);
                Block block = sapi.World.BlockAccessor.GetBlock(pos);
                // Positions that now hold air are skipped before the removals below, so their
                // entries stay tracked.
                if (block == null || block.BlockId == 0) continue;

                Block prevBlock = GetPreviousStageBlock(block);
                if (prevBlock != null && prevBlock.BlockId != 0) {
                    // Only one stage is reverted per pass. The entry is then dropped, so a block
                    // only reverts again if it is walked on and becomes stale once more.
                    sapi.World.BlockAccessor.SetBlock(prevBlock.BlockId, pos);
                    sapi.World.BlockAccessor.TriggerNeighbourBlockUpdate(pos);
                }

                wearData.Remove(key);
                lastWalkTime.Remove(key);
            }
        }

        public void Save() {
            try {
                // The two dictionaries are stored under separate keys, and Load reads them back
                // independently.
                sapi.WorldManager.SaveGame.StoreData(WEAR_SAVE_KEY, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(wearData)));
                sapi.WorldManager.SaveGame.StoreData(TIME_SAVE_KEY, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(lastWalkTime)));
                sapi.Logger.Debug($"[TrampledPaths] Saved {wearData.Count} wear entries.");
            } catch (Exception ex) {
                sapi.Logger.Error($"[TrampledPaths] Save failed: {ex.Message}");
            }
        }

        public void Load() {
            try {
                byte[] wearBytes = sapi.WorldManager.SaveGame.GetData(WEAR_SAVE_KEY);
                // A missing or empty record leaves the dictionary already in memory unchanged
                // instead of clearing it.
                if (wearBytes != null && wearBytes.Length > 0)
                    wearData = JsonConvert.DeserializeObject<Dictionary<long, int>>(Encoding.UTF8.GetString(wearBytes)) ?? new Dictionary<long, int>();

                byte[] timeBytes = sapi.WorldManager.SaveGame.GetData(TIME_SAVE_KEY);
                if (timeBytes != null && timeBytes.Length > 0)
                    lastWalkTime = JsonConvert.DeserializeObject<Dictionary<long, double>>(Encoding.UTF8.GetString(timeBytes)) ?? new Dictionary<long, double>();

                sapi.Logger.Notification($"[TrampledPaths] Loaded {wearData.Count} wear entries.");

                // Enforce the tracked-block cap after save data is restored.
                EnforceMaxTracked();
            } catch (Exception ex) {
                sapi.Logger.Error($"[TrampledPaths] Load failed: {ex.Message}. Starting fresh.");
                // Any failure while reading resets both dictionaries, so partial data never mixes
                // with the old state.
                wearData = new Dictionary<long, int>();
                lastWalkTime = new Dictionary<long, double>();
            }
        }

        /// <summary>
        /// Only per-session movement state is dropped; block wear belongs to positions and is kept.
        /// </summary>
        public void OnPlayerDisconnect(string playerUID) {
            lastPlayerPos.Remove(playerUID);
            lastAirborne.Remove(playerUID);
        }

        /// <summary>
        /// This lets a landing count even when the landing tick has no horizontal movement. Unlike
        /// ProcessPlayer, it passes no dedupe set and always applies exactly 1 wear.
        /// </summary>
        public void UpdateAirborne(IPlayer player) {
            bool grounded = player.Entity.OnGround;
            string uid = player.PlayerUID;
            bool wasAirborne = lastAirborne.TryGetValue(uid, out bool prev) && prev;

            if (!grounded) {
                lastAirborne[uid] = true;
            } else if (wasAirborne) {
                // Player just landed by physics. Apply the landing wear tick directly
                // so jump/step-up landings still count without waiting for movement.
                lastAirborne[uid] = false;
                EntityPos landingPos = player.Entity.Pos;
                if (landingPos == null) return;
                BlockPos onBlock = landingPos.AsBlockPos.DownCopy(1);
                int r = config.WearRadius;
                for (int dx = -r; dx <= r; dx++)
                    for (int dz = -r; dz <= r; dz++)
                        ApplyWearToBlock(onBlock.AddCopy(dx, 0, dz), player, null, 1);
            }
        }

        /// <summary>
        /// Returns whether this player was airborne on their last tracked tick.
        /// </summary>
        public bool WasAirborne(string playerUID) {
            // An unknown player reads as not airborne.
            lastAirborne.TryGetValue(playerUID, out bool flag);
            return flag;
        }

        public int GetWear(BlockPos pos) {
            // An untracked block, or one whose count was cleared after a stage change, reads as 0.
            wearData.TryGetValue(EncodePos(pos), out int wear);
            return wear;
        }

        // Public wrapper for GetCurrentStageIndex.
        public int GetStageIndex(AssetLocation blockCode, BlockTransition transition) {
            return GetCurrentStageIndex(blockCode, transition);
        }

        private static bool IsFarmland(Block block, BlockEntity blockEntity) {
            // Farmland is detected either by its block entity or by a code path starting with
            // "farmland-", whichever is present.
            return blockEntity is BlockEntityFarmland || (block?.Code?.Path?.StartsWith("farmland-", StringComparison.OrdinalIgnoreCase) ?? false);
        }

        /// <summary>
        /// Exclusions win over everything. An exact stage match comes next, so that already worn
        /// blocks find the chain they belong to. A Match prefix on the path only applies to blocks
        /// that are not yet part of any chain.
        /// </summary>
        private BlockTransition FindTransition(AssetLocation blockCode) {
            string blockPath = blockCode.Path ?? "";
            string fullCode = blockCode.ToString();

            foreach (string excluded in config.ExcludedMatches) {
                if (!string.IsNullOrEmpty(excluded) &&
                    blockPath.StartsWith(excluded, StringComparison.OrdinalIgnoreCase)) return null;
            }

            foreach (var t in config.BlockTransitions) {
                if (t == null || t.Stages == null) continue;
                foreach (var stage in t.Stages) {
                    // Stages are compared against the full domain-qualified code, while Match and
                    // exclusions use the path alone.
                    if (string.Equals(fullCode, stage, StringComparison.OrdinalIgnoreCase)) return t;
                }
            }

            foreach (var t in config.BlockTransitions) {
                if (string.IsNullOrEmpty(t?.Match) || t.Stages == null || t.Stages.Length == 0) continue;
                if (blockPath.StartsWith(t.Match, StringComparison.OrdinalIgnoreCase)) return t;
            }

            return null;
        }

        private static int GetCurrentStageIndex(AssetLocation blockCode, BlockTransition transition) {
            string fullCode = blockCode.ToString();
            for (int i = 0; i < transition.Stages.Length; i++) {
                if (string.Equals(fullCode, transition.Stages[i], StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        /// <summary>
        /// The first transition that lists the current code decides the result. The first stage
        /// falls back to RecoveryFallback when that names a real block, and gives null otherwise,
        /// which leaves the block as it is.
        /// </summary>
        private Block GetPreviousStageBlock(Block currentBlock) {
            string currentCode = currentBlock.Code.ToString();
            foreach (var transition in config.BlockTransitions) {
                for (int i = 0; i < transition.Stages.Length; i++) {
                    if (!string.Equals(transition.Stages[i], currentCode, StringComparison.OrdinalIgnoreCase)) continue;
                    if (i > 0) return sapi.World.GetBlock(new AssetLocation(transition.Stages[i - 1]));
                    if (!string.IsNullOrEmpty(config.RecoveryFallback)) {
                        Block fallback = sapi.World.GetBlock(new AssetLocation(config.RecoveryFallback));
                        if (fallback != null && fallback.BlockId != 0) return fallback;
                    }
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Positions outside these bounds are never tracked, so ApplyWearToBlock ignores them.
        /// </summary>
        private static bool IsEncodable(BlockPos pos) {
            return pos.X >= -COORD_OFFSET && pos.X <= COORD_MAX &&
                   pos.Y >= -COORD_OFFSET && pos.Y <= COORD_MAX &&
                   pos.Z >= -COORD_OFFSET && pos.Z <= COORD_MAX;
        }

        /// <summary>
        /// Each axis is shifted by COORD_OFFSET so that negative coordinates become non-negative,
        /// then packed with X in the top bits, Y in the middle and Z in the low 20 bits.
        /// </summary>
        private static long EncodePos(BlockPos pos) {
            // 20 bits per axis (offset-translated range: 0 to 1,048,575)
            long x = (pos.X + COORD_OFFSET) & 0xFFFFF;
            long y = (pos.Y + COORD_OFFSET) & 0xFFFFF;
            long z = (pos.Z + COORD_OFFSET) & 0xFFFFF;
            return (x << 40) | (y << 20) | z;
        }

        /// <summary>
        /// This reverses EncodePos by unpacking each 20-bit field and subtracting the offset.
        /// </summary>
        private static BlockPos DecodePos(long key) {
            int x = (int)((key >> 40) & 0xFFFFF) - COORD_OFFSET;
            int y = (int)((key >> 20) & 0xFFFFF) - COORD_OFFSET;
            int z = (int)( key         & 0xFFFFF) - COORD_OFFSET;
            return new BlockPos(x, y, z);
        }
    }
}
