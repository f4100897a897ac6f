// Stand-in for Vintage Story's API (Vintagestory.API.Common.Entities), not the game: only what Trampled Paths calls.
using System;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities;

public class EntityPos
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    // The block that holds this position.
    public BlockPos AsBlockPos => new((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));
}

public class Entity
{
    public bool Alive { get; set; } = true;
    public bool OnGround { get; set; } = true;
    public EntityPos Pos { get; set; } = new();
}
