/*
 * Server-only mod system that loads and validates the config, builds the WearTracker and drives it
 * from three tick listeners. These are a footstep tick at the configured interval, a 50 ms
 * airborne poll, and a one-minute recovery tick that is registered only when RecoveryDays is above
 * zero. World saves and player disconnects are forwarded to the tracker, and Dispose unregisters
 * everything and saves once more. The config is loaded first because the tracker, the tick
 * interval and the debug command all take it. Each tick handler catches and logs its own
 * exceptions, so a failing tick does not escape the handler.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace TrampledPaths;

public class TrampledPathsModSystem : ModSystem
{
    private ICoreServerAPI sapi = null!;
    private WearTracker tracker = null!;
    private PathConfig config = null!;
    /// <summary>
    /// -1 marks a listener that was never registered; Dispose unregisters only ids that are zero or
    /// higher.
    /// </summary>
    private long footstepListenerId = -1L;
    private long recoveryListenerId = -1L;
    private long airborneListenerId = -1L;

    // Reused each tick to detect players on the same block (wear stacking dedupe).
    private readonly HashSet<long> tickDedupeSet = new();

    public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        config = LoadConfig();

        tracker = new WearTracker(api, config);
        tracker.Load();

        // The interval has already been clamped to 50–10000 ms by ValidateConfig inside
        // LoadConfig.
        footstepListenerId = api.Event.RegisterGameTickListener(OnFootstepTick, config.TickIntervalMs);
        // Fast poll for the airborne flag — 20Hz catches jumps without missing
        // the start, regardless of the footstep tick interval.
        airborneListenerId = api.Event.RegisterGameTickListener(OnAirbornePoll, 50);
        // With RecoveryDays at 0, no recovery listener exists and recoveryListenerId stays -1.
        if (config.RecoveryDays > 0f)
            recoveryListenerId = api.Event.RegisterGameTickListener(OnRecoveryTick, 60000);
        api.Event.GameWorldSave += OnWorldSave;
        api.Event.PlayerDisconnect += OnPlayerDisconnect;

        // The command shares this tracker and config instance, so it reports live wear state and
        // validated settings.
        new DebugCommand(api, tracker, config).Register();

        api.Logger.Notification($"[TrampledPaths] Loaded. Tick: {config.TickIntervalMs}ms | " +
            $"Recovery: {(config.RecoveryDays > 0f ? $"{config.RecoveryDays} days" : "disabled")} | " +
            $"Radius: {config.WearRadius} | " +
            $"Player wear stacking: {(config.WearStacksWithPlayers ? "on" : "off")}");
    }

    // Iterates the server's player list and dispatches each living,
    // non-spectator, non-creative player to the tracker.
    private void OnFootstepTick(float dt)
    {
        try
        {
            var players = sapi.World.AllOnlinePlayers;
            if (players.Length == 0) return;

            // When wear stacking is on, the tracker gets null. Otherwise every player in this tick
            // shares one set, cleared first so ids from the previous tick are gone.
            HashSet<long> dedupeSet = null;
            if (!config.WearStacksWithPlayers)
            {
                tickDedupeSet.Clear();
                dedupeSet = tickDedupeSet;
            }

            foreach (var p in players) TryProcessPlayer(p, dedupeSet);
        }
        catch (Exception ex)
        {
            sapi.Logger.Error($"[TrampledPaths] OnFootstepTick exception: {ex}");
        }
    }

    private void TryProcessPlayer(IPlayer player, HashSet<long> dedupeSet)
    {
        // A player without WorldData has a null game mode and is still processed.
        if (player.Entity == null || !player.Entity.Alive) return;
        var gameMode = player.WorldData?.CurrentGameMode;
        if (gameMode == EnumGameMode.Spectator || gameMode == EnumGameMode.Creative) return;
        tracker.ProcessPlayer(player, dedupeSet);
    }

    // Fast airborne poll, runs independently of OnFootstepTick.
    private void OnAirbornePoll(float dt)
    {
        try
        {
            var players = sapi.World.AllOnlinePlayers;
            if (players.Length == 0) return;

            foreach (var p in players)
            {
                // Same filter as TryProcessPlayer, repeated because this poll runs on its own 50
                // ms schedule.
                if (p.Entity == null || !p.Entity.Alive) continue;
                var mode = p.WorldData?.CurrentGameMode;
                if (mode == EnumGameMode.Spectator || mode == EnumGameMode.Creative) continue;
                tracker.UpdateAirborne(p);
            }
        }
        catch (Exception ex)
        {
            sapi.Logger.Error($"[TrampledPaths] OnAirbornePoll exception: {ex}");
        }
    }

    // Slow tick — independent of footstep cadence, runs only when
    // RecoveryDays > 0.
    private void OnRecoveryTick(float dt)
    {
        try
        {
            tracker.ProcessRecovery(dt);
        }
        catch (Exception ex)
        {
            sapi.Logger.Error($"[TrampledPaths] OnRecoveryTick exception: {ex}");
        }
    }

    private void OnWorldSave() => tracker.Save();

    private void OnPlayerDisconnect(IServerPlayer player) =>
        tracker.OnPlayerDisconnect(player.PlayerUID);

    public override void Dispose()
    {
        // sapi is still null when StartServerSide never ran. Then tracker is null too, which the
        // null-conditional Save below handles.
        if (sapi != null)
        {
            if (footstepListenerId >= 0L) sapi.Event.UnregisterGameTickListener(footstepListenerId);
            if (airborneListenerId >= 0L) sapi.Event.UnregisterGameTickListener(airborneListenerId);
            if (recoveryListenerId >= 0L) sapi.Event.UnregisterGameTickListener(recoveryListenerId);
            sapi.Event.GameWorldSave -= OnWorldSave;
            sapi.Event.PlayerDisconnect -= OnPlayerDisconnect;
        }
        tracker?.Save();
        base.Dispose();
    }

    private void ValidateConfig(PathConfig cfg)
    {
        // Each numeric setting is clamped into range with a warning. For example, WearRadius 8
        // becomes 5, where (2*5+1)^2 = 121 blocks per tick per player.
        if (cfg.TickIntervalMs < 50)
        {
            sapi.Logger.Warning($"[TrampledPaths] TickIntervalMs={cfg.TickIntervalMs} too low; clamping to 50ms.");
            cfg.TickIntervalMs = 50;
        }
        if (cfg.TickIntervalMs > 10000)
        {
            sapi.Logger.Warning($"[TrampledPaths] TickIntervalMs={cfg.TickIntervalMs} excessively high; clamping to 10000ms.");
            cfg.TickIntervalMs = 10000;
        }
        if (cfg.WearRadius < 0)
        {
            sapi.Logger.Warning($"[TrampledPaths] WearRadius={cfg.WearRadius} invalid; clamping to 0.");
            cfg.WearRadius = 0;
        }
        if (cfg.WearRadius > 5)
        {
            sapi.Logger.Warning($"[TrampledPaths] WearRadius={cfg.WearRadius} excessively high; clamping to 5. " +
                                $"(would touch {(2 * 5 + 1) * (2 * 5 + 1)} blocks per tick per player)");
            cfg.WearRadius = 5;
        }
        if (cfg.RecoveryDays < 0f)
        {
            sapi.Logger.Warning($"[TrampledPaths] RecoveryDays={cfg.RecoveryDays} invalid; clamping to 0 (disabled).");
            cfg.RecoveryDays = 0f;
        }
        // A missing or empty array is replaced from a fresh default instance, so the loop below
        // has at least one entry.
        if (cfg.StepsPerStage == null || cfg.StepsPerStage.Length == 0)
        {
            sapi.Logger.Warning("[TrampledPaths] StepsPerStage is empty; using defaults.");
            cfg.StepsPerStage = PathConfig.Default.StepsPerStage;
        }
        for (int i = 0; i < cfg.StepsPerStage.Length; i++)
        {
            if (cfg.StepsPerStage[i] < 1)
            {
                sapi.Logger.Warning($"[TrampledPaths] StepsPerStage[{i}]={cfg.StepsPerStage[i]} invalid; clamping to 1.");
                cfg.StepsPerStage[i] = 1;
            }
        }

        // StepsPerStage needs one threshold per stage of the longest transition.
        int maxStages = 0;
        foreach (var t in cfg.BlockTransitions ?? new List<BlockTransition>())
        {
            if (t?.Stages == null) continue;
            if (t.Stages.Length > maxStages) maxStages = t.Stages.Length;
        }
        // Padding repeats the last threshold. For example, StepsPerStage {10, 30} with a
        // three-stage transition becomes {10, 30, 30}, so every stage index has a threshold.
        if (cfg.StepsPerStage.Length < maxStages)
        {
            int realCount = cfg.StepsPerStage.Length;
            int fillValue = realCount > 0 ? cfg.StepsPerStage[realCount - 1] : 30;
            var padded = new int[maxStages];
            Array.Copy(cfg.StepsPerStage, padded, realCount);
            for (int i = realCount; i < maxStages; i++) padded[i] = fillValue;
            cfg.StepsPerStage = padded;
            sapi.Logger.Notification($"[TrampledPaths] StepsPerStage padded from {realCount} to {maxStages} entries " +
                                     $"(filled with {fillValue}).");
        }

        // The lists are made non-null only here, after the padding loop, which guards
        // BlockTransitions with its own empty fallback.
        cfg.FoliagePrefixes ??= new List<string>();
        cfg.ProtectedFoliage ??= new List<string>();
        cfg.ExcludedMatches ??= new List<string>();
        cfg.BlockTransitions ??= new List<BlockTransition>();

        DedupePrefixList(cfg.FoliagePrefixes, "FoliagePrefixes");
        DedupePrefixList(cfg.ProtectedFoliage, "ProtectedFoliage");
        DedupePrefixList(cfg.ExcludedMatches, "ExcludedMatches");
    }

    /// <summary>
    /// Walks backwards so RemoveAt never shifts entries still to be visited, and drops null or
    /// empty entries. Because the last occurrence is seen first, it is the one kept among
    /// case-insensitive duplicates: ["Fern-", "fern-"] keeps "fern-".
    /// </summary>
    private void DedupePrefixList(List<string> list, string name)
    {
        int before = list.Count;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = list.Count - 1; i >= 0; i--)
        {
            if (string.IsNullOrEmpty(list[i]) || !seen.Add(list[i])) list.RemoveAt(i);
        }
        if (list.Count < before)
        {
            sapi.Logger.Notification($"[TrampledPaths] Removed {before - list.Count} duplicate/empty entries from {name}.");
        }
    }

    /// <summary>
    /// A missing file gets the defaults written, then validated. An older Version gets its four
    /// lists replaced by defaults while numeric and boolean settings stay. Any exception returns
    /// fresh defaults without touching the file.
    /// </summary>
    private PathConfig LoadConfig()
    {
        try
        {
            var defaults = PathConfig.Default;

            var cfg = sapi.LoadModConfig<PathConfig>("trampledpaths.json");
            if (cfg == null)
            {
                sapi.StoreModConfig(defaults, "trampledpaths.json");
                sapi.Logger.Notification("[TrampledPaths] No config found; wrote defaults to ModConfig/trampledpaths.json.");
                ValidateConfig(defaults);
                return defaults;
            }

            // For example, a file at Version 11 against the default 12 loses any custom
            // transition, foliage, protected and excluded lists.
            if (cfg.Version < defaults.Version)
            {
                sapi.Logger.Notification(
                    $"[TrampledPaths] Config version {cfg.Version} outdated (current: {defaults.Version}). " +
                    "Updating lists to new defaults. Numeric settings preserved.");

                cfg.BlockTransitions = defaults.BlockTransitions;
                cfg.FoliagePrefixes = defaults.FoliagePrefixes;
                cfg.ProtectedFoliage = defaults.ProtectedFoliage;
                cfg.ExcludedMatches = defaults.ExcludedMatches;
                cfg.Version = defaults.Version;

                // The file is written before ValidateConfig runs, so clamping and dedupe change
                // only the in-memory copy.
                sapi.StoreModConfig(cfg, "trampledpaths.json");
            }
            else
            {
                sapi.Logger.Notification("[TrampledPaths] Config loaded from ModConfig folder.");
            }

            ValidateConfig(cfg);
            return cfg;
        }
        catch (Exception ex)
        {
            sapi.Logger.Error("[TrampledPaths] Failed to load config: " + ex.Message +
                              ". The ModConfig file may be malformed JSON. Using defaults — " +
                              "your custom settings are NOT being applied. Check the file syntax.");
            return PathConfig.Default;
        }
    }
}
