// Stand-in for the game's API, not the game: blocks, items, block entities, item stacks, slots and inventories.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    /// <summary>
    /// Imitates the game's common API for codes, blocks, items, block entities, item stacks, slots
    /// and inventories; sounds, particles and syncing do nothing.
    /// </summary>
    public enum EnumAppSide { Server, Client }
    public enum EnumTool { Axe, Hammer }
    public enum EnumBlockMaterial { Air, Wood, Leaves }
    public enum EnumGameMode { Survival, Creative }
    public enum EnumHandling { PassThrough, PreventDefault }
    public enum EnumHandInteract { HeldItemInteract }
    public enum BlockLayersAccess { Default, Solid }

    /// <summary>A code "domain:path"; the domain is "game" when none is given.</summary>
    public class AssetLocation : IEquatable<AssetLocation>
    {
        public AssetLocation(string domainAndPath)
        {
            int colon = domainAndPath.IndexOf(':');
            Domain = colon < 0 ? "game" : domainAndPath.Substring(0, colon);
            Path = domainAndPath.Substring(colon + 1);
        }

        public AssetLocation(string domain, string path) { Domain = domain; Path = path; }

        public string Domain { get; }
        public string Path { get; }

        public bool Equals(AssetLocation other) => other != null && Domain == other.Domain && Path == other.Path;
        public override bool Equals(object obj) => Equals(obj as AssetLocation);
        public override int GetHashCode() => HashCode.Combine(Domain, Path);
        public override string ToString() => Domain + ":" + Path;
    }

    public class RegistryObject
    {
        public AssetLocation Code { get; set; }
        public Dictionary<string, string> Variant { get; set; } = new();
    }

    public class CollectibleObject : RegistryObject
    {
        public int Id { get; set; }
        public JsonObject Attributes { get; set; }
        public EnumTool? Tool { get; set; }
        public int MaxStackSize { get; set; } = 1;
    }

    public class Item : CollectibleObject { }

    /// <summary>Sounds are not played here, so a block has none to give.</summary>
    public class BlockSounds
    {
        /// <summary>
        /// Always null in this stub, whereas the game's method gives the block's break sound.
        /// </summary>
        public AssetLocation GetBreakSound(IPlayer byPlayer) => null;
    }

    public class BlockSelection
    {
        public BlockPos Position { get; set; }
        public BlockFacing Face { get; set; }
    }

    public class Block : CollectibleObject
    {
        public string EntityClass { get; set; }
        public EnumBlockMaterial BlockMaterial { get; set; }
        public BlockSounds Sounds { get; set; }

        /// <summary>Sets the block (which creates and initialises its block entity), then calls OnBlockPlaced.</summary>
        public virtual bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
        {
            world.BlockAccessor.SetBlock(Id, blockSel.Position);
            OnBlockPlaced(world, blockSel.Position, byItemStack);
            return true;
        }

        /// <summary>
        /// An empty body in this stub, where SetBlock makes the block entity; the game's base
        /// method spawns the block entity itself when the block has an entity class.
        /// </summary>
        public virtual void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack byItemStack = null) { }

        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;

        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
            => SpawnDropsAndRemoveBlock(world, pos, byPlayer, dropQuantityMultiplier);

        /// <summary>The block entity's OnBlockBroken, the drops spawned as item entities, then air.</summary>
        public virtual void SpawnDropsAndRemoveBlock(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
        {
            world.BlockAccessor.GetBlockEntity(pos)?.OnBlockBroken(byPlayer);
            foreach (var drop in GetDrops(world, pos, byPlayer, dropQuantityMultiplier))
                world.SpawnItemEntity(drop, pos.ToVec3d().Add(0.5, 0.5, 0.5));
            world.BlockAccessor.SetBlock(0, pos);
        }

        /// <summary>
        /// Ignores dropQuantityMultiplier and any configured drops in this stub, always giving one
        /// stack of the block; the game's method reads the block's drops and scales them by the
        /// multiplier.
        /// </summary>
        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
            => new[] { new ItemStack(this) };

        /// <summary>Particles are not rendered here.</summary>
        public virtual void SpawnBlockBrokenParticles(BlockPos pos, IPlayer byPlayer = null) { }
    }

    public abstract class BlockEntity
    {
        public ICoreAPI Api { get; private set; }
        public BlockPos Pos { get; set; }

        /// <summary>The block at this entity's position, so an exchanged block is seen at once.</summary>
        public Block Block => Api.World.BlockAccessor.GetBlock(Pos);

        public virtual void Initialize(ICoreAPI api) { Api = api; }
        public virtual void ToTreeAttributes(ITreeAttribute tree) { }
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }
        public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc) { }
        public virtual void OnBlockBroken(IPlayer byPlayer = null) { }
        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => false;

        /// <summary>Nothing is synced or saved here, so there is nothing to mark.</summary>
        public void MarkDirty(bool redrawOnClient = false) { }
    }

    public class ItemStack
    {
        public ItemStack(CollectibleObject collectible, int stackSize = 1)
        {
            Collectible = collectible;
            StackSize = stackSize;
        }

        public CollectibleObject Collectible { get; private set; }
        public Block Block => Collectible as Block;
        public int StackSize { get; set; }
        public ITreeAttribute Attributes { get; private set; } = new TreeAttribute();

        public ItemStack Clone() => new ItemStack(Collectible, StackSize) { Attributes = (ITreeAttribute)Attributes.Clone() };

        /// <summary>Looks the block or item up again by its code in the given world.</summary>
        public bool ResolveBlockOrItem(IWorldAccessor world)
        {
            Collectible = (CollectibleObject)world.GetBlock(Collectible.Code) ?? world.GetItem(Collectible.Code);
            return Collectible != null;
        }
    }

    public class ItemSlot
    {
        public ItemStack Itemstack { get; set; }
        public virtual bool Empty => Itemstack == null;

        /// <summary>Takes up to quantity items out as a new stack; the slot empties when none are left.</summary>
        public ItemStack TakeOut(int quantity)
        {
            var taken = Itemstack.Clone();
            taken.StackSize = Math.Min(quantity, Itemstack.StackSize);
            Itemstack.StackSize -= taken.StackSize;
            if (Itemstack.StackSize <= 0) Itemstack = null;
            return taken;
        }

        /// <summary>Nothing is synced here, so there is nothing to mark.</summary>
        public void MarkDirty() { }
    }

    public class ItemSlotUniversal : ItemSlot
    {
        /// <summary>
        /// The inventory argument is ignored in this stub, unlike the game's slot, which keeps it
        /// as its inventory.
        /// </summary>
        public ItemSlotUniversal(InventoryGeneric inventory) { }

        public int MaxSlotStackSize { get; set; }
    }

    public class InventoryGeneric
    {
        private readonly ItemSlot[] _slots;

        public InventoryGeneric(int quantitySlots, string invId, ICoreAPI api, Func<int, InventoryGeneric, ItemSlot> onNewSlot)
        {
            Api = api;
            _slots = Enumerable.Range(0, quantitySlots).Select(i => onNewSlot(i, this)).ToArray();
        }

        public ICoreAPI Api { get; }
        public BlockPos Pos { get; set; }
        public ItemSlot this[int slotId] => _slots[slotId];
        public virtual bool Empty => _slots.All(s => s.Empty);

        /// <summary>Writes a "slots" tree keyed by slot index, holding a copy of each filled slot's stack.</summary>
        public virtual void ToTreeAttributes(ITreeAttribute tree)
        {
            var slots = new TreeAttribute();
            for (int i = 0; i < _slots.Length; i++)
                if (!_slots[i].Empty) slots[i.ToString()] = new ItemstackAttribute(_slots[i].Itemstack.Clone());
            tree["slots"] = slots;
        }

        public virtual void FromTreeAttributes(ITreeAttribute tree)
        {
            var slots = tree["slots"] as ITreeAttribute;
            for (int i = 0; i < _slots.Length; i++)
            {
                var stack = (slots?[i.ToString()]?.GetValue() as ItemStack)?.Clone();
                stack?.ResolveBlockOrItem(Api.World);
                _slots[i].Itemstack = stack;
            }
        }
    }
}
