// Stand-in for Vintage Story's API (Vintagestory.API.MathTools), not the game: only what Trampled Paths calls.
namespace Vintagestory.API.MathTools;

// A record, so that equal positions are equal dictionary keys.
public sealed record BlockPos(int X, int Y, int Z)
{
    public BlockPos UpCopy(int dy = 1) => new(X, Y + dy, Z);

    public BlockPos DownCopy(int dy = 1) => new(X, Y - dy, Z);

    public BlockPos AddCopy(int dx, int dy, int dz) => new(X + dx, Y + dy, Z + dz);
}
