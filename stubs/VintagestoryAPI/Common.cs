// Stand-in for Vintage Story's API (Vintagestory.API.Common), not the game: only what Trampled Paths calls.
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common;

public enum EnumAppSide
{
    Server = 1,
    Client = 2
}

public enum EnumGameMode
{
    Survival,
    Creative,
    Spectator
}

public enum EnumBlockAccessFlags
{
    BuildOrBreak = 1
}

public enum EnumWorldAccessResponse
{
    Granted,
    LandClaimed
}

public abstract class ModSystem
{
    public virtual bool ShouldLoad(EnumAppSide side) => true;

    public virtual void StartServerSide(ICoreServerAPI api)
    {
    }

    public virtual void Dispose()
    {
    }
}

public interface IWorldPlayerData
{
    EnumGameMode CurrentGameMode { get; }
}

public interface IPlayer
{
    string PlayerUID { get; }
    Entity Entity { get; }
    IWorldPlayerData WorldData { get; }
}

// A block code "domain:path"; the domain is game when none is given.
public class AssetLocation
{
    public string Domain { get; }
    public string Path { get; }

    public AssetLocation(string code)
    {
        int colon = code.IndexOf(':');
        Domain = colon < 0 ? "game" : code[..colon];
        Path = code[(colon + 1)..];
    }

    public override string ToString() => Domain + ":" + Path;
}

public class Block
{
    public int BlockId { get; init; }
    public AssetLocation Code { get; init; }
}

public class BlockEntity
{
}

public interface IBlockAccessor
{
    Block GetBlock(BlockPos pos);
    BlockEntity GetBlockEntity(BlockPos pos);
    void SetBlock(int blockId, BlockPos pos);
    void TriggerNeighbourBlockUpdate(BlockPos pos);
}

public interface ILandClaimAPI
{
    EnumWorldAccessResponse TestAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
}

public interface IGameCalendar
{
    double TotalDays { get; }
}

public interface ILogger
{
    void Notification(string message);
    void Warning(string message);
    void Error(string message);
    void Debug(string message);
}

public delegate TextCommandResult OnCommandDelegate(TextCommandCallingArgs args);

public interface IChatCommandApi
{
    IChatCommand Create(string name);
}

public interface IChatCommand
{
    IChatCommand WithDescription(string description);
    IChatCommand RequiresPrivilege(string privilege);
    IChatCommand RequiresPlayer();
    IChatCommand HandleWith(OnCommandDelegate handler);
}

public class Caller
{
    public IPlayer Player { get; init; }
}

public class TextCommandCallingArgs
{
    public Caller Caller { get; init; }
}

// The handler's answer; the stand-in server prints its message either way.
public class TextCommandResult
{
    public string StatusMessage { get; init; }

    public static TextCommandResult Success(string message) => new() { StatusMessage = message };

    /// <summary>
    /// Error builds the same result as Success in this stub, with only a message and no status,
    /// unlike the game's TextCommandResult, which marks the result as an error.
    /// </summary>
    public static TextCommandResult Error(string message) => new() { StatusMessage = message };
}
