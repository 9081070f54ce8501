using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace LoggingMod
{
    /// <summary>
    /// The tree trunk block. Its size variant follows the number of logs it holds, and its logs and branches go
    /// with it between item and placed block.
    /// </summary>
    public class BlockTreeTrunk : Block
    {
        /// <summary>"small" up to 4 logs, "medium" up to 8, "large" above.</summary>
        public static string GetSizeClass(int logCount) =>
            logCount <= 4 ? "small" : logCount <= 8 ? "medium" : "large";

        /// <inheritdoc/>
        public override void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack byItemStack = null)
        {
            base.OnBlockPlaced(world, blockPos, byItemStack);
            if (byItemStack != null && world.BlockAccessor.GetBlockEntity(blockPos) is BETreeTrunk trunk)
                trunk.FromTreeAttributes(byItemStack.Attributes, world);
        }

        /// <summary>The trunk item, carrying the logs and branches in the layout that felling writes.</summary>
        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
        {
            var stack = new ItemStack(this);
            if (world.BlockAccessor.GetBlockEntity(pos) is BETreeTrunk trunk)
            {
                trunk.Inventory.ToTreeAttributes(stack.Attributes);
                if (trunk.BranchCount > 0) stack.Attributes.SetInt("branchCount", trunk.BranchCount);
            }
            return new[] { stack };
        }
    }
}
