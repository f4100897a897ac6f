/*
 * Drives the Trampled Paths mod through the in-memory server and checks what it leaves behind:
 * block codes in the world, the server's log lines, the config file it writes and the text of the
 * /trampledpaths command. Most tests lay blocks with Set, add players with Join and then advance
 * game time with Walk or RunFor, which fires the mod's tick listeners. A test may call Start twice
 * to begin a second server on the same data folder, which is how saving and reloading are checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Server;
using Xunit;

namespace TrampledPaths.Tests;

// Each test starts the mod on the in-memory stand-in server, as the console server does.
public sealed class TrampledPathsTests : IDisposable
{
    private const string Soil = "game:soil-medium-normal";
    private const string Trampled = "game:packeddirt-trampledearth";

    /// <summary>
    /// xUnit makes a new instance for each test, and the Guid gives each one its own folder, so
    /// tests do not share a save file or config; Dispose deletes the folder with everything in it.
    /// </summary>
    private readonly string dataPath = Path.Combine(Path.GetTempPath(), "trampledpaths-" + Guid.NewGuid());
    private InMemoryServer server;

    private string ConfigPath => Path.Combine(dataPath, "ModConfig", "trampledpaths.json");

    public void Dispose()
    {
        if (Directory.Exists(dataPath)) Directory.Delete(dataPath, true);
    }

    // Writes the config file when one is given, then starts the server and the mod.
    private void Start(string configJson = null)
    {
        // The file has to exist before Start, because the mod reads its config while starting;
        // with no file it writes the defaults, as the first test checks.
        if (configJson != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, configJson);
        }
        server = new InMemoryServer(dataPath);
        server.Start(typeof(TrampledPathsModSystem).Assembly);
    }

    /// <summary>
    /// Both corners are the same point, so Fill sets just that one block, and "game:air" empties
    /// it.
    /// </summary>
    private void Set(int x, int y, int z, string code) => server.Fill(new BlockPos(x, y, z), new BlockPos(x, y, z), code);

    private string Code(int x, int y, int z) => server.GetBlock(new BlockPos(x, y, z)).Code.ToString();

    // One footstep tick after another, each player moving to and fro inside its block.
    private void Walk(int ticks, params ServerPlayer[] players)
    {
        for (int i = 0; i < ticks; i++)
        {
            foreach (var pos in players.Select(p => p.Entity.Pos))
                pos.X = Math.Floor(pos.X) + (pos.X - Math.Floor(pos.X) < 0.5 ? 0.8 : 0.2);
            // 250 ms is the default tick interval, so each loop is one footstep tick; the tests
            // that set another TickIntervalMs don't walk.
            server.RunFor(250);
        }
    }

    /// <summary>
    /// A null name runs the command from the console rather than as a player.
    /// </summary>
    private string Command(string playerName) =>
        server.RunCommand(playerName == null ? null : server.Player(playerName), "/trampledpaths").StatusMessage;

    [Fact]
    public void StartWritesDefaultConfigAndLoadsOnServerOnly()
    {
        Start();

        // With no config file present, the mod has written a default one at version 12.
        var config = JsonConvert.DeserializeObject<PathConfig>(File.ReadAllText(ConfigPath));
        Assert.Equal(12, config.Version);
        Assert.Contains("[Notification] [TrampledPaths] Loaded. Tick: 250ms | Recovery: 5 days | Radius: 0 | " +
                        "Player wear stacking: off", server.LogLines);
        // A fresh instance is asked directly, without being started; the server's Start only
        // starts mods that answer yes for the server side.
        Assert.False(new TrampledPathsModSystem().ShouldLoad(EnumAppSide.Client));
    }

    [Fact]
    public void WalkingWearsSoilThroughTheStages()
    {
        Start();
        Set(0, 0, 0, Soil);
        var alice = server.Join("alice", 0.5, 1, 0.5);

        // The count restarts at each stage: 10 steps turn soil to trampled earth, 30 more give
        // packed dirt and 60 more give dry packed dirt, and steps - 1 walks must still leave the
        // block as it was.
        foreach (var (steps, stage) in new[] { (10, Trampled), (30, "game:packeddirt"), (60, "game:drypackeddirt") })
        {
            string before = Code(0, 0, 0);
            Walk(steps - 1, alice);
            Assert.Equal(before, Code(0, 0, 0));
            Walk(1, alice);
            Assert.Equal(stage, Code(0, 0, 0));
        }
        // Dry packed dirt is the last stage, so 100 more steps change nothing.
        Walk(100, alice);
        Assert.Equal("game:drypackeddirt", Code(0, 0, 0));
    }

    [Fact]
    public void LeavingForgetsWherePlayerStood()
    {
        Start();
        Set(0, 0, 0, Soil);
        server.Join("alice", 0.5, 1, 0.5);
        // A tick with no earlier position on record counts as one step.
        server.RunFor(250);

        server.Leave("alice");
        server.Join("alice", 0.5, 1, 0.5);
        // If the spot from before leaving were still remembered, this tick would see no movement
        // and the count would stay at 1 instead of 2.
        server.RunFor(250);

        Assert.Contains("Wearing — 2 of 10 steps", Command("alice"));
    }

    [Theory]
    [InlineData("game:fern-free", "game:air")]
    [InlineData("game:flower-cornflower-free", "game:flower-cornflower-free")]
    public void TurningClearsFoliageAboveButNotProtectedPlants(string secondAbove, string secondAboveAfter)
    {
        Start();
        Set(0, 0, 0, Soil);
        Set(0, 1, 0, "game:tallgrass-medium-free");
        Set(0, 2, 0, secondAbove);
        var alice = server.Join("alice", 0.5, 1, 0.5);

        // Ten steps turn the soil. The tall grass on top and a fern above it are cleared as well,
        // while a cornflower above the grass is kept.
        Walk(10, alice);

        Assert.Equal(Trampled, Code(0, 0, 0));
        Assert.Equal("game:air", Code(0, 1, 0));
        Assert.Equal(secondAboveAfter, Code(0, 2, 0));
    }

    [Fact]
    public void JumpLandingAddsOneWear()
    {
        Start();
        Set(0, 0, 0, Soil);
        server.Join("alice", 0.5, 1, 0.5);
        server.RunFor(250);

        server.Jump("alice");
        // The jump doesn't move the player: the two ticks in the air add nothing, and the first
        // tick back on the ground adds the second step.
        server.RunFor(250);

        Assert.Contains("Wearing — 2 of 10 steps", Command("alice"));
    }

    [Fact]
    public void UnwalkedBlocksGoBackOneStageAfterRecoveryDays()
    {
        Start();
        Set(0, 0, 0, "game:soil-low-normal");
        Set(2, 0, 0, "game:packeddirt");
        var alice = server.Join("alice", 0.5, 1, 0.5);
        Walk(10, alice);
        alice.Teleport(2.5, 1, 0.5);
        Walk(1, alice);
        // Alice leaves so that no footstep tick adds wear while the days pass; each minute of
        // RunFor gives the recovery check its turn.
        server.Leave("alice");

        server.TotalDays += 4;
        server.RunFor(60000);
        // Four days after the last step is still short of the 5-day recovery.
        Assert.Equal(Trampled, Code(0, 0, 0));

        server.TotalDays += 1;
        server.RunFor(60000);
        // After 5 days the block drops one stage, and it comes back as soil-medium-normal, not the
        // soil-low-normal laid at the start.
        Assert.Equal(Soil, Code(0, 0, 0));
        Assert.Equal(Trampled, Code(2, 0, 0));
        server.Join("alice", 2.5, 1, 0.5);
        // The packed dirt at x = 2 also dropped to trampled earth, and its count restarted at 0 of
        // the 30 steps toward packed dirt.
        Assert.Contains("Wearing — 0 of 30 steps", Command("alice"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void WearIsKeptInTheSaveGame(bool shutdown)
    {
        Start();
        Set(0, 0, 0, Soil);
        Walk(3, server.Join("alice", 0.5, 1, 0.5));
        // WorldSave raises GameWorldSave before writing savegame.json, while Shutdown disposes the
        // mods first. Either way the 3 steps must reach the file that the second Start reads into
        // a new server.
        if (shutdown) server.Shutdown();
        else server.WorldSave();

        Start();
        server.Join("alice", 0.5, 1, 0.5);

        // Joining runs no tick, so the command shows the stored count unchanged.
        Assert.Contains("Wearing — 3 of 10 steps", Command("alice"));
    }

    [Fact]
    public void CommandDescribesTheBlockUnderFoot()
    {
        Start();
        Set(0, 0, 0, Soil);
        Set(0, 1, 0, "game:tallgrass-medium-free");
        Walk(4, server.Join("alice", 0.5, 1, 0.5));

        string answer = Command("alice");

        Assert.Contains("[Trampled Paths v1.0.2]", answer);
        Assert.Contains("Position: 0, 0, 0", answer);
        Assert.Contains("Block under foot: game:soil-medium-normal", answer);
        Assert.Contains("Status: Wearing — 4 of 10 steps toward game:packeddirt-trampledearth", answer);
        Assert.Contains("Block above: tallgrass-medium-free (will be cleared)", answer);
        // The console has no block under foot, so the command answers with this message alone.
        Assert.Equal("This command must be run by a player.", Command(null));
    }

    [Fact]
    public void OldConfigVersionGetsDefaultListsAndKeepsNumbers()
    {
        Start("""{ "Version": 1, "TickIntervalMs": 500, "FoliagePrefixes": [ "vine-" ] }""");

        // Replace makes each list hold only what the file lists; with Json.NET's default, items
        // read are added to any list the constructor already filled.
        var config = JsonConvert.DeserializeObject<PathConfig>(File.ReadAllText(ConfigPath),
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        Assert.Equal(12, config.Version);
        Assert.Equal(500, config.TickIntervalMs);
        // Version 1 is older than 12, so the lists are reset to the defaults while the numbers the
        // file gives, such as 500, are kept.
        Assert.Equal(new[] { "tallgrass-", "fern-", "mushroom-" }, config.FoliagePrefixes);
    }

    /// <summary>
    /// The first argument is the config text, and the rest fill logParts, each a piece that must
    /// appear inside some log line. Traced: tick 10 rises to 50 ms and 20000 falls to 10000; radius
    /// 9 falls to 5 and -1 rises to 0; recovery -1 turns recovery off; [0, 5] becomes [1, 5, 5]; ""
    /// and "ROCK-", a match for "rock-" when case is ignored, are the two entries removed;
    /// unreadable JSON logs an error and the default settings are used.
    /// </summary>
    [Theory]
    [InlineData("""{ "TickIntervalMs": 10, "WearRadius": 9, "RecoveryDays": -1, "StepsPerStage": [ 0, 5 ] }""",
        "Loaded. Tick: 50ms | Recovery: disabled | Radius: 5",
        "[Warning] [TrampledPaths] StepsPerStage[0]=0 invalid; clamping to 1.",
        "[Notification] [TrampledPaths] StepsPerStage padded from 2 to 3 entries (filled with 5).")]
    [InlineData("""{ "TickIntervalMs": 20000, "WearRadius": -1 }""",
        "Loaded. Tick: 10000ms | Recovery: 5 days | Radius: 0",
        "[Warning] [TrampledPaths] TickIntervalMs=20000 excessively high; clamping to 10000ms.",
        "[Warning] [TrampledPaths] WearRadius=-1 invalid; clamping to 0.")]
    [InlineData("""{ "ExcludedMatches": [ "rock-", "", "ROCK-" ] }""",
        "Loaded. Tick: 250ms",
        "[Notification] [TrampledPaths] Removed 2 duplicate/empty entries from ExcludedMatches.",
        "[Notification] [TrampledPaths] Config loaded from ModConfig folder.")]
    [InlineData("{ not json",
        "Loaded. Tick: 250ms | Recovery: 5 days | Radius: 0",
        "[Error] [TrampledPaths] Failed to load config",
        "[Notification] [TrampledPaths] Loaded 0 wear entries.")]
    public void ConfigValuesAreCheckedOnLoad(string configJson, params string[] logParts)
    {
        Start(configJson);

        foreach (var expected in logParts)
            Assert.Contains(server.LogLines, line => line.Contains(expected));
    }

    [Theory]
    [InlineData("standing still", Soil)]
    [InlineData("in the air", Soil)]
    [InlineData("creative", Soil)]
    [InlineData("spectator", Soil)]
    [InlineData("in bob's claim", Soil)]
    [InlineData("in own claim", Trampled)]
    [InlineData("on farmland", "game:farmland-dry-fertile")]
    [InlineData("under farmland", Soil)]
    [InlineData("under a protected plant", Soil)]
    [InlineData("excluded", Soil)]
    [InlineData("no transition", "game:rock-granite")]
    public void NoWearWhereTheRulesSayNot(string condition, string expected)
    {
        // Only two cases need a config. One excludes soil; the other gives farmland a transition,
        // so the block stays because it is farmland and not for want of a transition.
        Start(condition switch
        {
            "excluded" => """{ "ExcludedMatches": [ "soil-" ] }""",
            "on farmland" => """{ "BlockTransitions": [ { "Match": "farmland-", "Stages": [ "game:packeddirt" ] } ] }""",
            _ => null
        });
        Set(0, 0, 0, condition switch
        {
            "on farmland" => "game:farmland-dry-fertile",
            "no transition" => "game:rock-granite",
            _ => Soil
        });
        if (condition == "under farmland") Set(0, 1, 0, "game:farmland-dry-fertile");
        if (condition == "under a protected plant") Set(0, 1, 0, "game:berrybush-blueberry-empty");
        // Either claim covers x and z from -5 to 5, which includes the block; only bob's claim
        // stops alice's wear.
        if (condition.EndsWith("claim")) server.AddClaim(condition == "in own claim" ? "alice" : "bob", -5, -5, 5, 5);
        var alice = server.Join("alice", 0.5, 1, 0.5);
        // This must come after Join, because Join teleports and so puts the player back on the
        // ground.
        alice.Entity.OnGround = condition != "in the air";
        if (condition == "creative") alice.CurrentGameMode = EnumGameMode.Creative;
        if (condition == "spectator") alice.CurrentGameMode = EnumGameMode.Spectator;

        // 40 ticks in place must not bring the soil to 10 steps.
        if (condition == "standing still") server.RunFor(10000);
        else Walk(10, alice);

        Assert.Equal(expected, Code(0, 0, 0));
    }

    /// <summary>
    /// Two players share block (0, 0, 0). By default 5 ticks are not enough to reach 10 steps, but
    /// with stacking each player adds wear, so 5 ticks turn the block. With WearRadius 1 the blocks
    /// within one of the centre in x and z are worn too, the diagonal (1, 0, -1) included, while
    /// (2, 0, 0) is not.
    /// </summary>
    [Theory]
    [InlineData(null, 5, Soil, Soil)]
    [InlineData("""{ "WearStacksWithPlayers": true }""", 5, Trampled, Soil)]
    [InlineData("""{ "WearRadius": 1 }""", 10, Trampled, Trampled)]
    public void PlayersOnOneBlockAndWearRadius(string configJson, int ticks, string center, string corner)
    {
        Start(configJson);
        server.Fill(new BlockPos(-2, 0, -2), new BlockPos(2, 0, 2), Soil);

        Walk(ticks, server.Join("alice", 0.5, 1, 0.5), server.Join("bob", 0.5, 1, 0.5));

        Assert.Equal(center, Code(0, 0, 0));
        Assert.Equal(corner, Code(1, 0, -1));
        Assert.Equal(Soil, Code(2, 0, 0));
    }

    [Fact]
    public void UnknownStageCodeWarnsAndLeavesTheBlock()
    {
        Start("""{ "BlockTransitions": [ { "Match": "rock-", "Stages": [ "game:nosuchblock" ] } ] }""");
        Set(0, 0, 0, "game:rock-granite");

        // The rock matches the transition, but the stage code is missing from the block registry,
        // so a warning is logged and the rock stays.
        Walk(10, server.Join("alice", 0.5, 1, 0.5));

        Assert.Contains("[Warning] [TrampledPaths] Block 'game:nosuchblock' not found.", server.LogLines);
        Assert.Equal("game:rock-granite", Code(0, 0, 0));
    }

    [Fact]
    public void LoadedSaveAboveTheCapDropsTheOldestBlocks()
    {
        // Keys count up while the days walked count down: the oldest are the last keys.
        var lastWalked = Enumerable.Range(0, 100005).ToDictionary(i => (long)i, i => (double)(100005 - i));
        // The Start helper is not used here: the old table must be in the save game before the mod
        // starts and reads it.
        server = new InMemoryServer(dataPath);
        server.StoreData("trampledpaths_lastwalked", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(lastWalked)));
        server.Start(typeof(TrampledPathsModSystem).Assembly);
        // Saving makes the mod store its table again, so GetData shows what was kept.
        server.WorldSave();

        var kept = JsonConvert.DeserializeObject<Dictionary<long, double>>(
            Encoding.UTF8.GetString(server.GetData("trampledpaths_lastwalked")));
        Assert.Equal(100000, kept.Count);
        Assert.Contains(0L, kept.Keys);
        // 100005 - 100000 = 5 keys are dropped, 100000 to 100004, which have the fewest days; key
        // 0, at day 100005, stays.
        Assert.DoesNotContain(100000L, kept.Keys);
    }

    /// <summary>
    /// The config excludes forestfloor-, which gives the Excluded status. The last column shows how
    /// the block on top is reported: an empty spot, a protected plant, or rock, which is ignored.
    /// </summary>
    [Theory]
    [InlineData("game:farmland-dry-fertile", "game:air", "Status: Farmland", "Block above: empty")]
    [InlineData("game:forestfloor-0", "game:air", "Status: Excluded", "Block above: empty")]
    [InlineData(Soil, "game:flower-cornflower-free", "Status: Blocked by protected plant (flower-cornflower-free)",
        "Block above: flower-cornflower-free (protected)")]
    [InlineData("game:rock-granite", "game:air", "Status: This block type doesn't form paths.", "Block above: empty")]
    [InlineData("game:drypackeddirt", "game:rock-granite", "Status: Final stage", "Block above: rock-granite (ignored)")]
    public void CommandStatuses(string ground, string above, string status, string aboveLine)
    {
        Start("""{ "ExcludedMatches": [ "forestfloor-" ] }""");
        Set(0, 0, 0, ground);
        Set(0, 1, 0, above);
        server.Join("alice", 0.5, 1, 0.5);

        string answer = Command("alice");

        Assert.Contains(status, answer);
        Assert.Contains(aboveLine, answer);
    }
}
