// Stand-in for the game, not the game: a player with a hotbar whose first slot is the active one, a left hand
// and a game mode.
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Vintagestory.StandIn
{
    public class StandInPlayer : IServerPlayer, IPlayerInventoryManager, IWorldPlayerData
    {
        public ItemSlot[] Hotbar { get; } = Enumerable.Range(0, 10).Select(_ => new ItemSlot()).ToArray();
        public EntityPlayer Entity { get; } = new();
        public IPlayerInventoryManager InventoryManager => this;
        public IWorldPlayerData WorldData => this;
        public EnumGameMode CurrentGameMode { get; set; }
        public ItemSlot ActiveHotbarSlot => Hotbar[0];

        /// <summary>Puts the whole stack into the first empty hotbar slot, if there is one.</summary>
        public bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false)
        {
            var slot = Hotbar.FirstOrDefault(s => s.Empty);
            if (slot == null) return false;
            slot.Itemstack = itemstack.Clone();
            itemstack.StackSize = 0;
            return true;
        }
    }
}
