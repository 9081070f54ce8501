using Vintagestory.API.Common;

namespace LoggingMod
{
    /// <summary>
    /// The stick storage block: a right click holding sticks puts them in, one with an empty hand takes a stack out.
    /// </summary>
    public class BlockStickStorage : Block
    {
        /// <inheritdoc/>
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BEStickStorage storage) return false;
            // Only the server changes the contents, so sticks are moved once.
            if (world.Side != EnumAppSide.Server) return true;

            var slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (slot.Empty)
            {
                var stick = world.GetItem(new AssetLocation("game:stick"));
                int taken = storage.RemoveSticks(stick.MaxStackSize);
                var stack = new ItemStack(stick, taken);
                if (taken > 0 && !byPlayer.InventoryManager.TryGiveItemstack(stack))
                    world.SpawnItemEntity(stack, blockSel.Position.ToVec3d().Add(0.5, 0.5, 0.5));
                return true;
            }

            if (slot.Itemstack.Collectible.Code.Path != "stick") return false;
            slot.TakeOut(storage.AddSticks(slot.Itemstack.StackSize));
            slot.MarkDirty();
            return true;
        }
    }
}
