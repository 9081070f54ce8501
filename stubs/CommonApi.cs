// Stand-in for the game's API, not the game: the side's API, world and block access, players, mods and assets.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public class EntityPos
    {
        /// <summary>Radians.</summary>
        public float Yaw { get; set; }
    }
}

namespace Vintagestory.API.Common
{
    public class EntityPlayer
    {
        public EntityPos Pos { get; } = new();
        public ItemSlot LeftHandItemSlot { get; } = new();
    }

    public interface IPlayer
    {
        EntityPlayer Entity { get; }
        IPlayerInventoryManager InventoryManager { get; }
        IWorldPlayerData WorldData { get; }
    }

    public interface IPlayerInventoryManager
    {
        ItemSlot ActiveHotbarSlot { get; }
        bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false);
    }

    public interface IWorldPlayerData
    {
        EnumGameMode CurrentGameMode { get; }
    }

    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        IWorldAccessor World { get; }
        IModLoader ModLoader { get; }
        IAssetManager Assets { get; }
        void RegisterBlockClass(string blockClassName, Type blockType);
        void RegisterBlockEntityClass(string className, Type blockEntityType);
        T LoadModConfig<T>(string filename);
        void StoreModConfig<T>(T jsonSerializeableData, string filename);
    }

    public interface IWorldAccessor
    {
        ICoreAPI Api { get; }
        EnumAppSide Side { get; }
        IBlockAccessor BlockAccessor { get; }
        IList<Block> Blocks { get; }
        Block GetBlock(AssetLocation code);
        Item GetItem(AssetLocation code);
        void SpawnItemEntity(ItemStack itemstack, Vec3d position);
        void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer = null,
            bool randomizePitch = true, float range = 32, float volume = 1);
        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null,
            bool randomizePitch = true, float range = 32, float volume = 1);
    }

    public interface IBlockAccessor
    {
        Block GetBlock(BlockPos pos, BlockLayersAccess layer = BlockLayersAccess.Default);
        void SetBlock(int blockId, BlockPos pos);
        /// <summary>Swaps the block and keeps the block entity.</summary>
        void ExchangeBlock(int blockId, BlockPos pos);
        BlockEntity GetBlockEntity(BlockPos position);
    }

    public interface IModLoader
    {
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
    }

    public interface IAssetManager
    {
        IAsset TryGet(AssetLocation location, bool loadAsset = true);
    }

    public interface IAsset
    {
        T ToObject<T>();
    }

    /// <summary>A shape file; the stand-in tesselator draws a box for any shape, so none of it is read.</summary>
    public class Shape { }

    public class ModInfo
    {
        public string ModID { get; set; }
    }

    public class Logger
    {
        /// <summary>
        /// Writes straight to the console with a prefix, where the game's logger records
        /// notifications in its log files.
        /// </summary>
        public void Notification(string format, params object[] args) => Console.WriteLine("[Notification] " + string.Format(format, args));
    }

    public class Mod
    {
        public ModInfo Info { get; set; }
        public Logger Logger { get; } = new();
    }

    /// <summary>
    /// This ModSystem has no ShouldLoad or ExecuteOrder, so StandInGame starts every system on its
    /// side in load order. The game's ModSystem lets a system skip a side and sets the start order
    /// by ExecuteOrder.
    /// </summary>
    public abstract class ModSystem
    {
        public Mod Mod { get; set; }

        public virtual void Start(ICoreAPI api) { }
        public virtual void AssetsFinalize(ICoreAPI api) { }
        public virtual void StartServerSide(Server.ICoreServerAPI api) { }
        public virtual void StartClientSide(Client.ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }
}
