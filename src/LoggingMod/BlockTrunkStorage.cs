using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace LoggingMod
{
    /// <summary>
    /// The trunk storage rack: a right click holding a trunk racks it, one with an empty hand takes the top trunk
    /// back. Broken, it drops with its trunks inside, and placing that item restores them.
    /// </summary>
    public class BlockTrunkStorage : Block
    {
        /// <inheritdoc/>
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BETrunkStorage storage) return false;
            // Only the server changes the contents, so trunks are moved once.
            if (world.Side != EnumAppSide.Server) return true;

            var slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (slot.Empty)
            {
                var trunk = storage.PopTrunk();
                if (trunk != null && !byPlayer.InventoryManager.TryGiveItemstack(trunk))
                    world.SpawnItemEntity(trunk, blockSel.Position.ToVec3d().Add(0.5, 0.5, 0.5));
                return true;
            }

            if (slot.Itemstack.Block is not BlockTreeTrunk || storage.IsFull) return false;
            storage.PushTrunk(slot.TakeOut(1));
            slot.MarkDirty();
            return true;
        }

        /// <inheritdoc/>
        public override void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack byItemStack = null)
        {
            base.OnBlockPlaced(world, blockPos, byItemStack);
            if (byItemStack != null && world.BlockAccessor.GetBlockEntity(blockPos) is BETrunkStorage storage)
                storage.FromItemStack(byItemStack);
        }

        /// <summary>The rack item with its trunks inside.</summary>
        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
        {
            var stack = new ItemStack(this);
            (world.BlockAccessor.GetBlockEntity(pos) as BETrunkStorage)?.ToItemStack(stack);
            return new[] { stack };
        }
    }
}
