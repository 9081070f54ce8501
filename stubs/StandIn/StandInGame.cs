// Stand-in for the game itself, not the game: one side's world of blocks by position, the block and item
// registry loaded from blocktypes and itemtypes, mod loading in the game's order, mod config files and assets.
// Sounds and particles do nothing; there are no chunks, network or rendering.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using JsonObject = Vintagestory.API.Datastructures.JsonObject;

namespace Vintagestory.StandIn
{
    public class StandInGame : ICoreServerAPI, ICoreClientAPI, IWorldAccessor, IBlockAccessor, IServerEventAPI,
        IModLoader, IAssetManager, IDisposable
    {
        private static readonly JsonSerializerOptions _json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

        private readonly string _configFolder;
        private readonly Dictionary<string, Type> _blockClasses = new() { ["Block"] = typeof(Block) };
        private readonly Dictionary<string, Type> _itemClasses = new() { ["Item"] = typeof(Item), ["ItemAxe"] = typeof(ItemAxe) };
        private readonly Dictionary<string, Type> _blockEntityClasses = new();
        private readonly Dictionary<AssetLocation, Block> _blocksByCode = new();
        private readonly Dictionary<AssetLocation, Item> _itemsByCode = new();
        private readonly Dictionary<BlockPos, int> _blockIds = new();
        private readonly Dictionary<BlockPos, BlockEntity> _blockEntities = new();
        private readonly List<ModSystem> _modSystems = new() { new ModSystemProgressBar() };
        private readonly Dictionary<string, string> _assetFolders = new();

        /// <summary>
        /// Starts one side with the given mods: the game's assets beside this assembly and each mod's beside its
        /// own, ModSystems found in each mod assembly, then Start, the blocks and items loaded, AssetsFinalize and
        /// StartServerSide or StartClientSide. Mod config files are kept in configFolder.
        /// </summary>
        public StandInGame(EnumAppSide side, string configFolder, params Assembly[] mods)
        {
            Side = side;
            _configFolder = configFolder;
            Register(new Block { Code = new AssetLocation("air"), BlockMaterial = EnumBlockMaterial.Air });
            AddAssetFolders(typeof(Block).Assembly);
            foreach (var assembly in mods)
            {
                string folder = AddAssetFolders(assembly);
                var mod = new Mod { Info = JsonSerializer.Deserialize<ModInfo>(File.ReadAllText(Path.Combine(folder, "modinfo.json")), _json) };
                foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract))
                {
                    var system = (ModSystem)Activator.CreateInstance(type);
                    system.Mod = mod;
                    _modSystems.Add(system);
                }
            }

            // Systems start in the order they were found, with the progress bar system first. The
            // game sorts them by ExecuteOrder and skips those whose ShouldLoad is false for the
            // side.
            _modSystems.ForEach(s => s.Start(this));
            foreach (var (domain, folder) in _assetFolders) LoadAssets(domain, folder);
            _modSystems.ForEach(s => s.AssetsFinalize(this));
            _modSystems.ForEach(s => { if (side == EnumAppSide.Server) s.StartServerSide(this); else s.StartClientSide(this); });
        }

        // ----------------------------------------------------------------
        // The API
        // ----------------------------------------------------------------

        public EnumAppSide Side { get; }
        public IWorldAccessor World => this;
        public ICoreAPI Api => this;
        public IBlockAccessor BlockAccessor => this;
        public IModLoader ModLoader => this;
        public IAssetManager Assets => this;
        public IServerEventAPI Event => this;
        public event BlockBreakDelegate BreakBlock;

        public void RegisterBlockClass(string blockClassName, Type blockType) => _blockClasses[blockClassName] = blockType;
        public void RegisterBlockEntityClass(string className, Type blockEntityType) => _blockEntityClasses[className] = blockEntityType;

        public T LoadModConfig<T>(string filename)
        {
            string path = Path.Combine(_configFolder, filename);
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), _json) : default;
        }

        public void StoreModConfig<T>(T jsonSerializeableData, string filename)
        {
            Directory.CreateDirectory(_configFolder);
            File.WriteAllText(Path.Combine(_configFolder, filename), JsonSerializer.Serialize(jsonSerializeableData, _json));
        }

        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem =>
            _modSystems.FirstOrDefault(s => withInheritance ? s is T : s.GetType() == typeof(T)) as T;

        public IAsset TryGet(AssetLocation location, bool loadAsset = true)
        {
            string path = _assetFolders.TryGetValue(location.Domain, out string folder) ? Path.Combine(folder, location.Path) : null;
            return File.Exists(path) ? new FileAsset(path) : null;
        }

        public void Dispose() => _modSystems.ForEach(s => s.Dispose());

        // ----------------------------------------------------------------
        // The world
        // ----------------------------------------------------------------

        public IList<Block> Blocks { get; } = new List<Block>();

        /// <summary>Every item entity spawned, in order.</summary>
        public List<ItemStack> SpawnedItems { get; } = new();

        public Block GetBlock(AssetLocation code) => _blocksByCode.GetValueOrDefault(code);
        public Item GetItem(AssetLocation code) => _itemsByCode.GetValueOrDefault(code);
        /// <summary>
        /// This only records the stack. No item entity exists and the position is dropped, whereas
        /// the game spawns an item entity there that a player can pick up.
        /// </summary>
        public void SpawnItemEntity(ItemStack itemstack, Vec3d position) => SpawnedItems.Add(itemstack);

        public void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer = null,
            bool randomizePitch = true, float range = 32, float volume = 1) { }

        public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null,
            bool randomizePitch = true, float range = 32, float volume = 1) { }

        /// <summary>
        /// The layer is ignored, because each position holds a single block here; the game keeps
        /// fluids in a layer of their own.
        /// </summary>
        public Block GetBlock(BlockPos pos, BlockLayersAccess layer = BlockLayersAccess.Default) => Blocks[_blockIds.GetValueOrDefault(pos)];

        /// <summary>Sets the block, dropping the old block entity and creating and initialising the new block's one.</summary>
        public void SetBlock(int blockId, BlockPos pos)
        {
            _blockEntities.Remove(pos);
            _blockIds[pos.Copy()] = blockId;
            if (Blocks[blockId].EntityClass is not string entityClass) return;
            var blockEntity = (BlockEntity)Activator.CreateInstance(_blockEntityClasses[entityClass]);
            blockEntity.Pos = pos.Copy();
            _blockEntities[blockEntity.Pos] = blockEntity;
            blockEntity.Initialize(this);
        }

        public void ExchangeBlock(int blockId, BlockPos pos) => _blockIds[pos.Copy()] = blockId;
        public BlockEntity GetBlockEntity(BlockPos position) => _blockEntities.GetValueOrDefault(position);

        // ----------------------------------------------------------------
        // What a player does
        // ----------------------------------------------------------------

        /// <summary>A player breaks a block: the BreakBlock event first, then the block's OnBlockBroken unless a handler prevents it.</summary>
        public void PlayerBreakBlock(IServerPlayer byPlayer, BlockPos pos)
        {
            float dropQuantityMultiplier = 1f;
            var handling = EnumHandling.PassThrough;
            BreakBlock?.Invoke(byPlayer, new BlockSelection { Position = pos }, ref dropQuantityMultiplier, ref handling);
            if (handling != EnumHandling.PreventDefault) GetBlock(pos).OnBlockBroken(this, pos, byPlayer, dropQuantityMultiplier);
        }

        /// <summary>
        /// Calls DoPlaceBlock directly, so no placement checks run and the stack is not reduced.
        /// The game goes through TryPlaceBlock and takes the block from the player's slot.
        /// </summary>
        public void Place(IPlayer byPlayer, ItemStack stack, BlockPos pos) =>
            stack.Block.DoPlaceBlock(this, byPlayer, new BlockSelection { Position = pos, Face = BlockFacing.UP }, stack);

        /// <summary>
        /// Fires only OnBlockInteractStart, on the top face. In the game, when Start returns true,
        /// OnBlockInteractStep keeps being called while the button is held, and then
        /// OnBlockInteractStop.
        /// </summary>
        public bool RightClick(IPlayer byPlayer, BlockPos pos) =>
            GetBlock(pos).OnBlockInteractStart(this, byPlayer, new BlockSelection { Position = pos, Face = BlockFacing.UP });

        /// <summary>What the block info panel shows for the block entity at pos.</summary>
        public string GetBlockInfo(IPlayer forPlayer, BlockPos pos)
        {
            var text = new StringBuilder();
            // Only the block entity's text is shown. The game builds the panel through the block's
            // GetPlacedBlockInfo, which adds lines from the block and its behaviours too.
            GetBlockEntity(pos)?.GetBlockInfo(forPlayer, text);
            return text.ToString();
        }

        /// <summary>
        /// Grows a tree of grown logs straight up from pos with five leaves round its top, the first branchyLeaves of
        /// them branchy. Returns every position, the bottom log first.
        /// </summary>
        public List<BlockPos> GrowTree(BlockPos pos, string wood, int logs, int branchyLeaves)
        {
            var tree = Enumerable.Range(0, logs).Select(i => pos.AddCopy(0, i, 0)).ToList();
            tree.ForEach(p => SetBlock(GetBlock(new AssetLocation($"log-grown-{wood}-ud")).Id, p));
            var leaves = BlockFacing.HORIZONTALS.Append(BlockFacing.UP).Select(f => tree[^1].AddCopy(f)).ToList();
            for (int i = 0; i < leaves.Count; i++)
                SetBlock(GetBlock(new AssetLocation((i < branchyLeaves ? "leavesbranchy" : "leaves") + $"-grown-{wood}")).Id, leaves[i]);
            return tree.Concat(leaves).ToList();
        }

        // ----------------------------------------------------------------
        // Loading
        // ----------------------------------------------------------------

        private string AddAssetFolders(Assembly assembly)
        {
            string folder = Path.GetDirectoryName(assembly.Location);
            foreach (string domainFolder in Directory.GetDirectories(Path.Combine(folder, "assets")).Order())
                _assetFolders.TryAdd(Path.GetFileName(domainFolder), domainFolder);
            return folder;
        }

        private void LoadAssets(string domain, string folder)
        {
            string lang = Path.Combine(folder, "lang", "en.json");
            if (File.Exists(lang)) Lang.Load(domain, lang);
            LoadTypes(domain, Path.Combine(folder, "blocktypes"), _blockClasses, "Block");
            LoadTypes(domain, Path.Combine(folder, "itemtypes"), _itemClasses, "Item");
        }

        /// <summary>One block or item for each combination of the type's variant groups' states, "{group}" in its attributes filled in.</summary>
        private void LoadTypes(string domain, string folder, Dictionary<string, Type> classes, string defaultClass)
        {
            if (!Directory.Exists(folder)) return;
            foreach (string file in Directory.GetFiles(folder, "*.json").Order())
            {
                var type = JsonNode.Parse(File.ReadAllText(file));
                var variants = new[] { ((string)type["code"], new Dictionary<string, string>()) }.AsEnumerable();
                // Every state of every group is combined. The game also knows other combine modes,
                // allowedVariants, skipVariants and the ByType properties, none of which are read
                // here.
                foreach (var group in type["variantgroups"]?.AsArray() ?? new JsonArray())
                    variants = variants.SelectMany(v => group["states"].AsArray().Select(state => (v.Item1 + "-" + state,
                        new Dictionary<string, string>(v.Item2) { [(string)group["code"]] = (string)state })));

                foreach (var (code, variant) in variants)
                {
                    var collectible = (CollectibleObject)Activator.CreateInstance(classes[(string)type["class"] ?? defaultClass]);
                    collectible.Code = new AssetLocation(domain, code);
                    collectible.Variant = variant;
                    string attributes = type["attributes"]?.ToJsonString();
                    foreach (var (group, state) in variant) attributes = attributes?.Replace("{" + group + "}", state);
                    collectible.Attributes = attributes == null ? null : new JsonObject(JsonNode.Parse(attributes));
                    collectible.Tool = type["tool"] is JsonNode tool ? Enum.Parse<EnumTool>((string)tool, true) : null;
                    collectible.MaxStackSize = (int?)type["maxstacksize"] ?? 1;
                    if (collectible is Block block)
                    {
                        block.EntityClass = (string)type["entityClass"];
                        block.BlockMaterial = Enum.Parse<EnumBlockMaterial>((string)type["blockmaterial"] ?? "wood", true);
                    }
                    Register(collectible);
                }
            }
        }

        private void Register(CollectibleObject collectible)
        {
            if (collectible is Block block)
            {
                block.Id = Blocks.Count;
                Blocks.Add(block);
                _blocksByCode.Add(block.Code, block);
            }
            else _itemsByCode.Add(collectible.Code, (Item)collectible);
        }

        private class FileAsset : IAsset
        {
            private readonly string _path;

            public FileAsset(string path) { _path = path; }

            /// <summary>
            /// System.Text.Json rejects comments and unquoted keys here, which the game's own
            /// loading accepts in asset files.
            /// </summary>
            public T ToObject<T>() => JsonSerializer.Deserialize<T>(File.ReadAllText(_path), _json);
        }
    }
}
