using Vintagestory.API.Common;

namespace LoggingMod
{
    public partial class NailBindInteraction
    {
        /// <summary>
        /// True when the active hotbar slot holds at least the required count of a valid material and, where an
        /// offhand tool is required, the left hand holds a tool of that kind.
        /// </summary>
        public bool IsEligible(IPlayer byPlayer)
        {
            var stack = byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack;
            if (stack == null || stack.StackSize < _requiredCount || !_isValidMaterial(stack.Collectible.Code.Path)) return false;
            return _requiredOffhandTool == null
                || byPlayer.Entity.LeftHandItemSlot.Itemstack?.Collectible.Tool == _requiredOffhandTool;
        }
    }
}
