// Stand-in for Vintage Story's API (Vintagestory.API.Server), not the game: only what Trampled Paths calls.
using System;
using Vintagestory.API.Common;

namespace Vintagestory.API.Server;

/// <summary>
/// These interfaces hold only the members the mod calls, while the game's IServerPlayer,
/// ICoreServerAPI and the rest declare many more.
/// </summary>
public interface IServerPlayer : IPlayer
{
}

public static class Privilege
{
    public const string chat = "chat";
}

public delegate void PlayerDelegate(IServerPlayer byPlayer);

public interface IServerEventAPI
{
    event Action GameWorldSave;
    event PlayerDelegate PlayerDisconnect;
    long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval);
    void UnregisterGameTickListener(long listenerId);
}

public interface ISaveGame
{
    void StoreData(string key, byte[] data);
    byte[] GetData(string key);
}

public interface IServerWorldManagerAPI
{
    ISaveGame SaveGame { get; }
}

public interface IServerWorldAccessor
{
    IPlayer[] AllOnlinePlayers { get; }
    IBlockAccessor BlockAccessor { get; }
    ILandClaimAPI Claims { get; }
    IGameCalendar Calendar { get; }
    Block GetBlock(AssetLocation code);
}

public interface ICoreServerAPI
{
    IServerWorldAccessor World { get; }
    IServerEventAPI Event { get; }
    IChatCommandApi ChatCommands { get; }
    ILogger Logger { get; }
    IServerWorldManagerAPI WorldManager { get; }
    T LoadModConfig<T>(string filename);
    void StoreModConfig<T>(T jsonSerializeableData, string filename);
}
