// Stand-in for Vintage Story's survival mod (Vintagestory.GameContent), not the game: only what Trampled Paths calls.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent;

// The block entity that every farmland block has.
public class BlockEntityFarmland : BlockEntity
{
}
