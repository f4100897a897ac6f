// Stand-in for the Vintage Story server (not the game): an in-memory world behind ICoreServerAPI, used by the
// console server (stubs/Server) and the tests. Blocks, players, a game clock that runs the tick listeners,
// the calendar, land claims, the save game (one file in the data folder), mod config files, chat commands and
// a logger that prints "[Level] message".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Vintagestory.Server;

public class InMemoryServer : ICoreServerAPI, IServerWorldAccessor, IBlockAccessor, ILandClaimAPI, IGameCalendar,
    IServerEventAPI, IServerWorldManagerAPI, ISaveGame, IChatCommandApi, ILogger
{
    // The block registry after air (id 0): block ids follow this order.
    private static readonly string[] BlockCodes =
    {
        "game:soil-medium-normal", "game:soil-low-normal", "game:forestfloor-0",
        "game:packeddirt-trampledearth", "game:packeddirt", "game:drypackeddirt",
        "game:tallgrass-medium-free", "game:fern-free", "game:mushroom-fieldmushroom-normal",
        "game:flower-cornflower-free", "game:berrybush-blueberry-empty", "game:farmland-dry-fertile",
        "game:rock-granite"
    };

    private readonly string dataPath;
    private readonly List<Block> blocksById = new();
    private readonly Dictionary<string, Block> blocksByCode = new();
    private readonly Dictionary<BlockPos, Block> blocks = new();
    private readonly Dictionary<BlockPos, BlockEntity> blockEntities = new();
    private readonly Dictionary<string, byte[]> saveData = new();
    private readonly List<ServerPlayer> players = new();
    private readonly List<(string OwnerUID, int X1, int Z1, int X2, int Z2)> claims = new();
    private readonly SortedDictionary<long, TickListener> listeners = new();
    private readonly Dictionary<string, ChatCommand> commands = new();
    private readonly List<ModSystem> mods = new();
    private long nextListenerId;

    private long elapsedMs;
    public double TotalDays { get; set; }
    public List<string> LogLines { get; } = new();

    public event Action GameWorldSave;
    public event PlayerDelegate PlayerDisconnect;

    public InMemoryServer(string dataPath)
    {
        this.dataPath = dataPath;
        foreach (var code in BlockCodes.Prepend("game:air"))
        {
            var block = new Block { BlockId = blocksById.Count, Code = new AssetLocation(code) };
            blocksById.Add(block);
            blocksByCode[code] = block;
        }
        ReadSave();
    }

    private string SavePath => Path.Combine(dataPath, "savegame.json");

    public IServerWorldAccessor World => this;
    public IServerEventAPI Event => this;
    public IChatCommandApi ChatCommands => this;
    public ILogger Logger => this;
    public IServerWorldManagerAPI WorldManager => this;
    public ISaveGame SaveGame => this;
    public IBlockAccessor BlockAccessor => this;
    public ILandClaimAPI Claims => this;
    public IGameCalendar Calendar => this;
    public IPlayer[] AllOnlinePlayers => players.ToArray<IPlayer>();

    // Creates each ModSystem of the mod's assembly and starts those that load on the server.
    public void Start(Assembly modAssembly)
    {
        foreach (var type in modAssembly.GetTypes())
        {
            if (type.IsAbstract || !typeof(ModSystem).IsAssignableFrom(type)) continue;
            var mod = (ModSystem)Activator.CreateInstance(type);
            if (mod.ShouldLoad(EnumAppSide.Server)) mods.Add(mod);
        }
        foreach (var mod in mods) mod.StartServerSide(this);
    }

    public void WorldSave()
    {
        GameWorldSave?.Invoke();
        WriteSave();
    }

    public void Shutdown()
    {
        foreach (var mod in mods) mod.Dispose();
        WriteSave();
    }

    // ---- Blocks ----

    public Block GetBlock(AssetLocation code) => blocksByCode.GetValueOrDefault(code.ToString());

    public Block GetBlock(BlockPos pos) => blocks.GetValueOrDefault(pos, blocksById[0]);

    public BlockEntity GetBlockEntity(BlockPos pos) => blockEntities.GetValueOrDefault(pos);

    public void SetBlock(int blockId, BlockPos pos)
    {
        var block = blocksById[blockId];
        blockEntities.Remove(pos);
        if (blockId == 0) blocks.Remove(pos);
        else blocks[pos] = block;
        if (block.Code.Path.StartsWith("farmland-")) blockEntities[pos] = new BlockEntityFarmland();
    }

    // No block of the stand-in reacts to its neighbours.
    public void TriggerNeighbourBlockUpdate(BlockPos pos)
    {
    }

    // Sets every block of the box between the two corners to the code ("air" empties it).
    public void Fill(BlockPos from, BlockPos to, string code)
    {
        var block = GetBlock(new AssetLocation(code)) ?? throw new ArgumentException($"Unknown block code {code}");
        for (int x = Math.Min(from.X, to.X); x <= Math.Max(from.X, to.X); x++)
        for (int y = Math.Min(from.Y, to.Y); y <= Math.Max(from.Y, to.Y); y++)
        for (int z = Math.Min(from.Z, to.Z); z <= Math.Max(from.Z, to.Z); z++)
            SetBlock(block.BlockId, new BlockPos(x, y, z));
    }

    // ---- Players and land claims ----

    public ServerPlayer Join(string name, double x, double y, double z)
    {
        var player = new ServerPlayer(name);
        player.Teleport(x, y, z);
        players.Add(player);
        return player;
    }

    public ServerPlayer Player(string name) =>
        players.Find(p => p.PlayerUID == name) ?? throw new ArgumentException($"No player named {name}");

    public void Leave(string name)
    {
        var player = Player(name);
        players.Remove(player);
        PlayerDisconnect?.Invoke(player);
    }

    // Off the ground for half a second of game time, then standing again where the jump started.
    public void Jump(string name)
    {
        var entity = Player(name).Entity;
        entity.OnGround = false;
        RunFor(500);
        entity.OnGround = true;
    }

    public void AddClaim(string ownerName, int x1, int z1, int x2, int z2) =>
        claims.Add((ownerName, Math.Min(x1, x2), Math.Min(z1, z2), Math.Max(x1, x2), Math.Max(z1, z2)));

    public EnumWorldAccessResponse TestAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag)
    {
        foreach (var c in claims)
        {
            bool inside = pos.X >= c.X1 && pos.X <= c.X2 && pos.Z >= c.Z1 && pos.Z <= c.Z2;
            if (inside && c.OwnerUID != player.PlayerUID) return EnumWorldAccessResponse.LandClaimed;
        }
        return EnumWorldAccessResponse.Granted;
    }

    // ---- Game clock ----

    public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval)
    {
        long id = nextListenerId++;
        listeners[id] = new TickListener(onGameTick, millisecondInterval) { LastRunMs = elapsedMs };
        return id;
    }

    public void UnregisterGameTickListener(long listenerId) => listeners.Remove(listenerId);

    // Runs the game for that many milliseconds: each listener is called at its interval, in the order of
    // registration, with dt = the seconds since it last ran.
    public void RunFor(long milliseconds)
    {
        long end = elapsedMs + milliseconds;
        while (listeners.Count > 0)
        {
            long next = listeners.Values.Min(l => l.LastRunMs + l.IntervalMs);
            if (next > end) break;
            elapsedMs = next;
            foreach (var (id, listener) in listeners.ToList())
            {
                if (!listeners.ContainsKey(id) || listener.LastRunMs + listener.IntervalMs != next) continue;
                float dt = (next - listener.LastRunMs) / 1000f;
                listener.LastRunMs = next;
                listener.Handler(dt);
            }
        }
        elapsedMs = end;
    }

    // ---- Save game and mod config ----

    public void StoreData(string key, byte[] data) => saveData[key] = data;

    public byte[] GetData(string key) => saveData.GetValueOrDefault(key);

    private void ReadSave()
    {
        if (!File.Exists(SavePath)) return;
        var save = JsonConvert.DeserializeObject<SaveFile>(File.ReadAllText(SavePath));
        TotalDays = save.TotalDays;
        foreach (var (key, data) in save.Data) saveData[key] = data;
        foreach (var (pos, code) in save.Blocks)
        {
            var xyz = Array.ConvertAll(pos.Split(','), int.Parse);
            SetBlock(blocksByCode[code].BlockId, new BlockPos(xyz[0], xyz[1], xyz[2]));
        }
    }

    private void WriteSave()
    {
        var save = new SaveFile
        {
            TotalDays = TotalDays,
            Data = saveData,
            Blocks = blocks.ToDictionary(b => $"{b.Key.X},{b.Key.Y},{b.Key.Z}", b => b.Value.Code.ToString())
        };
        Directory.CreateDirectory(dataPath);
        File.WriteAllText(SavePath, JsonConvert.SerializeObject(save));
    }

    public T LoadModConfig<T>(string filename)
    {
        string path = Path.Combine(dataPath, "ModConfig", filename);
        return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
    }

    public void StoreModConfig<T>(T jsonSerializeableData, string filename)
    {
        string path = Path.Combine(dataPath, "ModConfig", filename);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, JsonConvert.SerializeObject(jsonSerializeableData, Formatting.Indented));
    }

    // ---- Chat commands ----

    public IChatCommand Create(string name) => commands[name] = new ChatCommand();

    // Runs "/name args" as that player, or from the console when player is null.
    public TextCommandResult RunCommand(IServerPlayer player, string line)
    {
        string name = line.TrimStart('/').Split(' ')[0];
        if (!commands.TryGetValue(name, out var command)) return TextCommandResult.Error($"Unknown command /{name}");
        return command.Handler(new TextCommandCallingArgs { Caller = new Caller { Player = player } });
    }

    // ---- Logger ----

    private void Log(string level, string message)
    {
        string line = $"[{level}] {message}";
        LogLines.Add(line);
        Console.WriteLine(line);
    }

    void ILogger.Notification(string message) => Log("Notification", message);
    void ILogger.Warning(string message) => Log("Warning", message);
    void ILogger.Error(string message) => Log("Error", message);
    void ILogger.Debug(string message) => Log("Debug", message);

    private class SaveFile
    {
        public double TotalDays { get; set; }
        public Dictionary<string, byte[]> Data { get; set; } = new();
        public Dictionary<string, string> Blocks { get; set; } = new();
    }

    private class TickListener(Action<float> handler, int intervalMs)
    {
        public Action<float> Handler { get; } = handler;
        public int IntervalMs { get; } = intervalMs;
        public long LastRunMs { get; set; }
    }

    // Every caller may run a command, and the handler itself checks for a player: privilege and player
    // requirements are accepted and not enforced.
    private class ChatCommand : IChatCommand
    {
        public OnCommandDelegate Handler { get; private set; }

        public IChatCommand WithDescription(string description) => this;
        public IChatCommand RequiresPrivilege(string privilege) => this;
        public IChatCommand RequiresPlayer() => this;

        public IChatCommand HandleWith(OnCommandDelegate handler)
        {
            Handler = handler;
            return this;
        }
    }
}

// A player on the in-memory server; its name is its uid.
public class ServerPlayer(string name) : IServerPlayer, IWorldPlayerData
{
    public string PlayerUID { get; } = name;
    public Entity Entity { get; } = new();
    public IWorldPlayerData WorldData => this;
    public EnumGameMode CurrentGameMode { get; set; } = EnumGameMode.Survival;

    // Moves the player there, standing on the ground.
    public void Teleport(double x, double y, double z)
    {
        Entity.Pos = new EntityPos { X = x, Y = y, Z = z };
        Entity.OnGround = true;
    }
}
