/*
 * Sets up a tree-felling mod for Vintage Story. When a tree is chopped down with an axe, its logs
 * are packed into spawned tree trunk items instead of being dropped one by one. Start registers
 * the mod's block classes and applies the Harmony patches on both sides. AssetsFinalize builds a
 * TreeManager that maps log block codes to wood types. StartServerSide loads the config into the
 * static LoggingConfig.Current and hands that TreeManager to a FellingListener, so the server
 * relies on AssetsFinalize having run first. The listener reacts to each broken block, finds the
 * tree, counts logs and branchy leaves, and spawns trunk items. TreeTrunkInventory stores the log
 * stack, and the config is also read inside TreeTrunkInventory. The frame helpers and
 * NailBindInteraction serve multi-block frames that are built by holding an interaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace LoggingMod
{
    /// <summary>
    /// The mod's start: registers its block and block entity classes, applies its Harmony patches and sets the
    /// tree manager and the felling listener going.
    /// </summary>
    public class LoggingModSystem : ModSystem
    {
        /// <summary>
        /// The same file name is used both to load and to store the config, so the values a user
        /// edits are what the server reads back.
        /// </summary>
        private const string ConfigFile = "loggingmod.json";

        /// <summary>
        /// Created in AssetsFinalize on each side; only the server side passes it on to the felling
        /// listener.
        /// </summary>
        private TreeManager _treeManager;
        private FellingListener _fellingListener;
        /// <summary>
        /// Stays null when patches under this mod ID already existed, so only the instance that
        /// applied them removes them in Dispose.
        /// </summary>
        private Harmony _harmony;

        public override void Start(ICoreAPI api)
        {
            api.RegisterBlockClass("LM_TreeTrunk", typeof(BlockTreeTrunk));
            api.RegisterBlockClass("LM_TrunkStorage", typeof(BlockTrunkStorage));
            api.RegisterBlockClass("LM_StickStorage", typeof(BlockStickStorage));
            api.RegisterBlockEntityClass("LM_TreeTrunk", typeof(BETreeTrunk));
            api.RegisterBlockEntityClass("LM_TrunkStorage", typeof(BETrunkStorage));
            api.RegisterBlockEntityClass("LM_StickStorage", typeof(BEStickStorage));

            // Both sides start in one process in single player, so the patches are applied once.
            if (Harmony.HasAnyPatches(Mod.Info.ModID)) return;
            // The Harmony ID is the mod ID, the same key that HasAnyPatches checks above, so a
            // second Start call finds the patches and skips them.
            _harmony = new Harmony(Mod.Info.ModID);
            _harmony.PatchAll(typeof(LoggingModSystem).Assembly);
        }

        public override void AssetsFinalize(ICoreAPI api)
        {
            // Built only after all assets are final, so its scan of api.World.Blocks sees every
            // registered block, including log blocks from other mods.
            _treeManager = new TreeManager { Mod = Mod };
            _treeManager.AssetsFinalize(api);
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            // Storing it again writes the defaults when the file is missing.
            LoggingConfig.Current = api.LoadModConfig<LoggingConfig>(ConfigFile) ?? new LoggingConfig();
            api.StoreModConfig(LoggingConfig.Current, ConfigFile);

            // Only the server listens for broken blocks, so only the server gets a listener; on
            // the client this field stays null.
            _fellingListener = new FellingListener(_treeManager) { Mod = Mod };
            _fellingListener.StartServerSide(api);
        }

        public override void Dispose()
        {
            // Null-conditional because the client never creates a listener, and an instance that
            // skipped patching has no Harmony object.
            _fellingListener?.Dispose();
            _harmony?.UnpatchAll(_harmony.Id);
        }
    }

    public static class SawhorseFrameHelpers
    {
        /// <summary>
        /// Returns the clicked position if its block path starts with codePrefix. Otherwise it
        /// returns the first horizontal neighbour, in BlockFacing.HORIZONTALS order, whose path
        /// does. If neither matches, the clicked position comes back unchanged, so the result alone
        /// doesn't show whether a controller was found.
        /// </summary>
        public static BlockPos ResolveControllerPos(IWorldAccessor world, BlockPos clickedPos, string codePrefix)
        {
            var block = world.BlockAccessor.GetBlock(clickedPos);
            if (block.Code.Path.StartsWith(codePrefix)) return clickedPos;

            foreach (var face in BlockFacing.HORIZONTALS)
            {
                var adjacentPos = clickedPos.AddCopy(face);
                if (world.BlockAccessor.GetBlock(adjacentPos).Code.Path.StartsWith(codePrefix)) return adjacentPos;
            }

            return clickedPos;
        }

        /// Filler is one block forward (the player side).
        public static BlockPos GetFillerPosForward(BlockPos controllerPos, BlockFacing facing)
        {
            // Example: with facing north the filler is at +Z from the controller. An unknown
            // facing code falls back to the north offset.
            return facing.Code switch
            {
                "north" => controllerPos.AddCopy(0, 0, 1),
                "south" => controllerPos.AddCopy(0, 0, -1),
                "east"  => controllerPos.AddCopy(1, 0, 0),
                "west"  => controllerPos.AddCopy(-1, 0, 0),
                _       => controllerPos.AddCopy(0, 0, 1)
            };
        }

        /// Filler is one block backward (the wall side).
        public static BlockPos GetFillerPosBackward(BlockPos controllerPos, BlockFacing facing)
        {
            // Exactly the opposite offsets to GetFillerPosForward; for example, north gives -Z. An
            // unknown code falls back to -Z.
            return facing.Code switch
            {
                "north" => controllerPos.AddCopy(0, 0, -1),
                "south" => controllerPos.AddCopy(0, 0, 1),
                "east"  => controllerPos.AddCopy(-1, 0, 0),
                "west"  => controllerPos.AddCopy(1, 0, 0),
                _       => controllerPos.AddCopy(0, 0, -1)
            };
        }

        public static void PlaceFacingBlock(IWorldAccessor world, IPlayer byPlayer, BlockPos pos, Block block)
        {
            // The selection's face is always UP. The facing comes from whatever block variant the
            // caller passes in, not from the clicked face.
            var selection = new BlockSelection { Position = pos.Copy(), Face = BlockFacing.UP };
            block.DoPlaceBlock(world, byPlayer, selection, null);
            // The SetBlock after DoPlaceBlock ensures the final block at pos is exactly block.Id,
            // whatever DoPlaceBlock placed there.
            world.BlockAccessor.SetBlock(block.Id, pos);
        }

        public static void ReplaceMultiblock(
            IWorldAccessor world,
            IPlayer byPlayer,
            BlockPos controllerPos,
            BlockPos fillerPos,
            Block replacement,
            string soundPath)
        {
            // The filler is cleared before the controller, and both are set to air (id 0). Only
            // the controller position gets the replacement block, so the filler position stays
            // empty afterwards.
            world.BlockAccessor.SetBlock(0, fillerPos);
            world.BlockAccessor.SetBlock(0, controllerPos);
            PlaceFacingBlock(world, byPlayer, controllerPos, replacement);
            // The sound plays at the controller with a range of 16 blocks and a volume of 1.
            world.PlaySoundAt(new AssetLocation(soundPath), controllerPos, 0, byPlayer, true, 16f, 1f);
        }

        public static BlockFacing ResolveFacing(Block controller, IPlayer byPlayer)
        {
            // A "side" variant, if present, sets the facing, and an unparsable value falls back to
            // north. Without that variant, the block takes the opposite of the horizontal facing
            // the player looks toward, so it faces the player.
            return controller.Variant.ContainsKey("side")
                ? BlockFacing.FromCode(controller.Variant["side"]) ?? BlockFacing.NORTH
                : BlockFacing.HorizontalFromAngle(byPlayer.Entity.Pos.Yaw).Opposite;
        }
    }

    public static class StandardSawhorseFrameConstants
    {
        public const int RequiredPlanks = 36;
        public const int RequiredNails = 20;
    }

    public static class StickStorageFrameConstants
    {
        public const int RequiredSticks = 6;
        public const int RequiredCattailTops = 4;
        public const float HoldDuration = 3f;
    }

    // Shared wrapper so we don't duplicate the duration-bar plumbing in
    // every held-interaction code path. Start the visual when the player
    // begins charging, hide it when the charge is cancelled, and let the
    // interaction itself own the actual item consumption.
    public class HeldInteractionProgressBar
    {
        /// <summary>
        /// Looked up lazily on the first client Update and then kept for later calls.
        /// </summary>
        private ModSystemProgressBar _system;
        /// <summary>
        /// At most one bar per instance; null whenever none is shown.
        /// </summary>
        private IProgressBar _bar;

        /// <summary>
        /// Does nothing on the server. The progress is secondsUsed / duration, clamped to 0..1: for
        /// a 3 s hold, 1.5 s gives 0.5 and 4 s gives 1. The bar is created on the first call after
        /// a Clear.
        /// </summary>
        public void Update(IWorldAccessor world, float secondsUsed, float duration)
        {
            if (world.Side != EnumAppSide.Client) return;

            _system ??= world.Api.ModLoader.GetModSystem<ModSystemProgressBar>(true);
            _bar ??= _system?.AddProgressbar();
            if (_bar != null) _bar.Progress = GameMath.Clamp(secondsUsed / duration, 0f, 1f);
        }

        /// <summary>
        /// Removes the bar and nulls it, so the next Update creates a fresh one. Repeated Clear
        /// calls are no-ops.
        /// </summary>
        public void Clear(IWorldAccessor world)
        {
            if (world.Side != EnumAppSide.Client) return;
            if (_bar == null) return;

            _system?.RemoveProgressbar(_bar);
            _bar = null;
        }
    }

    public partial class NailBindInteraction
    {
        private readonly Func<string, bool> _isValidMaterial;
        private readonly int _requiredCount;
        private readonly float _holdDuration;
        private readonly HeldInteractionProgressBar _progress = new();
        /// <summary>
        /// A deadline in Environment.TickCount64 milliseconds. TryComplete sets it 300 ms ahead, so
        /// a start right after a completed bind is refused.
        /// </summary>
        private long _suppressStartUntilMs;
        /// <summary>
        /// Nullable, so callers can pass null; the default is a hammer.
        /// </summary>
        private readonly EnumTool? _requiredOffhandTool;

        public NailBindInteraction(
            Func<string, bool> isValidMaterial,
            int requiredCount,
            float holdDuration,
            EnumTool? requiredOffhandTool = EnumTool.Hammer)
        {
            _isValidMaterial = isValidMaterial;
            _requiredCount = requiredCount;
            _holdDuration = holdDuration;
            _requiredOffhandTool = requiredOffhandTool;
        }

        /// <summary>
        /// Refuses while the post-completion window is still open; otherwise the result is whatever
        /// IsEligible decides.
        /// </summary>
        public bool OnStart(IPlayer byPlayer)
        {
            if (Environment.TickCount64 < _suppressStartUntilMs) return false;
            return IsEligible(byPlayer);
        }

        /// <summary>
        /// Runs every tick of the hold. If the player stops being eligible, the bar is removed and
        /// the hold stops. While eligible, it returns true only while secondsUsed is below the hold
        /// duration: with 3 s, 2.9 continues and 3.0 ends the hold.
        /// </summary>
        public bool OnStep(IWorldAccessor world, IPlayer byPlayer, float secondsUsed)
        {
            if (!IsEligible(byPlayer))
            {
                _progress.Clear(world);
                return false;
            }

            if (world.Side == EnumAppSide.Client)
            {
                (byPlayer as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
            }

            // Runs on both sides, but HeldInteractionProgressBar ignores the server.
            _progress.Update(world, secondsUsed, _holdDuration);
            return secondsUsed < _holdDuration;
        }

        public bool TryComplete(IWorldAccessor world, IPlayer byPlayer, float secondsUsed)
        {
            // The bar is cleared first, so it disappears even when the hold was too short.
            _progress.Clear(world);
            // Allows 0.1 s of slack against tick timing: with a 3 s hold, 2.95 s completes and
            // 2.85 s fails.
            if (secondsUsed < _holdDuration - 0.1f) return false;
            // Set on both sides before the side check, so client and server both block an
            // immediate restart.
            _suppressStartUntilMs = Environment.TickCount64 + 300;

            // Only the server consumes items; the client always returns false here, even for a
            // hold that counts.
            if (world.Side != EnumAppSide.Server) return false;
            if (!IsEligible(byPlayer)) return false;

            var slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            // Takes the required count from the active hotbar slot, and MarkDirty syncs the
            // change.
            slot.TakeOut(_requiredCount);
            slot.MarkDirty();
            return true;
        }

        /// <summary>
        /// Cancelling only hides the bar; no items are taken.
        /// </summary>
        public void OnCancel(IWorldAccessor world) => _progress.Clear(world);
    }

    public class TreeManager
    {
        /// <summary>
        /// Holds every log and logsection block code found, each mapped to its wood type.
        /// </summary>
        private readonly Dictionary<AssetLocation, string> _logToWood =
            new Dictionary<AssetLocation, string>();

        /// <summary>
        /// Holds one log code per wood type, preferring an upright one; see the rule below.
        /// </summary>
        private readonly Dictionary<string, AssetLocation> _woodToLog =
            new Dictionary<string, AssetLocation>();

        public void AssetsFinalize(ICoreAPI api)
        {
            // Entries that are null or have no code are skipped.
            foreach (Block block in api.World.Blocks)
            {
                if (block?.Code == null) continue;

                string path = block.Code.Path;

                if (path.StartsWith("log-"))
                {
                    // log-{wood}-{orientation}  or  log-grown-{wood}-{orientation}
                    string[] parts = path.Split('-');
                    if (parts.Length < 3) continue;

                    // Everything between "log" and the orientation is the wood type.
                    // "log-grown-pine-ud" splits to [log, grown, pine, ud], giving wood
                    // "grown-pine" and orientation "ud". "log-placed-oak-ud" gives "placed-oak".
                    string woodType    = string.Join("-", parts, 1, parts.Length - 2);
                    string orientation = parts[parts.Length - 1];

                    _logToWood[block.Code] = woodType;
                    // The first code seen for a wood type is kept unless a later one has
                    // orientation "ud", which always replaces it. So the upright log wins whenever
                    // one exists.
                    if (!_woodToLog.ContainsKey(woodType) || orientation == "ud")
                        _woodToLog[woodType] = block.Code;
                }
                else if (path.StartsWith("logsection-"))
                {
                    // logsection-{size}-{wood}-{seg}-{orientation}
                    string[] parts = path.Split('-');
                    if (parts.Length < 5) continue;

                    // The wood type is only the third segment. Sections go into _logToWood only,
                    // so GetUprightLogCode never returns a section.
                    string woodType = parts[2];
                    _logToWood[block.Code] = woodType;
                }
            }

            // The count is of distinct wood types in _woodToLog; logsection blocks don't add to
            // it.
            Mod.Logger.Notification("[LoggingMod] TreeManager registered {0} wood types.", _woodToLog.Count);
        }

        public bool IsLog(AssetLocation code) => _logToWood.ContainsKey(code);

        /// <summary>
        /// Returns null for unknown codes; FellingListener uses that null to ignore non-log blocks.
        /// </summary>
        public string GetWoodType(AssetLocation code)
        {
            _logToWood.TryGetValue(code, out string wood);
            return wood;
        }

        /// <summary>
        /// Returns null when no log block for that wood type was registered.
        /// </summary>
        public AssetLocation GetUprightLogCode(string wood)
        {
            _woodToLog.TryGetValue(wood, out AssetLocation code);
            return code;
        }

        /// <summary>
        /// Must be set before AssetsFinalize, because the logging call there dereferences it.
        /// </summary>
        public Mod Mod { get; set; } = null;
    }

    /// <summary>
    /// A one-slot inventory that holds all of a trunk's logs as a single stack. The slot has no
    /// size limit, and a saved flag records whether the logs were loaded from logs.
    /// </summary>
    public class TreeTrunkInventory : InventoryGeneric
    {
        private const string InvId = "LM_TreeTrunk-trunk";

        /// <summary>
        /// FellingListener passes a null position when it uses this only to write log data into an
        /// item stack.
        /// </summary>
        public TreeTrunkInventory(ICoreAPI api, BlockPos pos) : base(1, InvId, api, OnNewSlot)
        {
            Pos = pos;
        }

        public override bool Empty => this[0].Empty;

        /// <summary>
        /// Derived from the stored block's path. "log-placed-grown-pine-ud" drops its prefix and
        /// orientation to give "grown-pine", and "log-oak-ud" gives "oak". Any other path, or too
        /// few segments, gives null.
        /// </summary>
        public string WoodType
        {
            get
            {
                if (Empty) return null;

                string code = this[0].Itemstack?.Block?.Code?.Path ?? "";

                if (code.StartsWith("log-placed-"))
                {
                    string rest = code.Substring("log-placed-".Length);
                    string[] parts = rest.Split('-');
                    if (parts.Length < 2) return null;
                    return string.Join("-", parts, 0, parts.Length - 1);
                }

                if (code.StartsWith("log-"))
                {
                    string[] parts = code.Split('-');
                    if (parts.Length < 3) return null;
                    return string.Join("-", parts, 1, parts.Length - 2);
                }

                return null;
            }
        }

        /// <summary>
        /// The stack size, or 0 when the slot is empty.
        /// </summary>
        public int LogCount => Empty ? 0 : this[0].Itemstack?.StackSize ?? 0;

        public bool LoadedFromLogs { get; set; } = false;

        /// <summary>
        /// Tries four upright codes in order, placed before plain and non-grown before grown, and
        /// uses the first that resolves to a block with a nonzero id. On success it replaces the
        /// slot contents. If none resolves, it returns false and leaves the slot untouched.
        /// </summary>
        public bool TrySetLogs(string woodType, int count)
        {
            Block logBlock = null;
            foreach (string variant in new[]
            {
                "game:log-placed-" + woodType + "-ud",
                "game:log-placed-grown-" + woodType + "-ud",
                "game:log-" + woodType + "-ud",
                "game:log-grown-" + woodType + "-ud"
            })
            {
                logBlock = Api.World.GetBlock(new AssetLocation(variant));
                if (logBlock != null && logBlock.Id != 0) break;
                logBlock = null;
            }

            if (logBlock == null) return false;
            this[0].Itemstack = new ItemStack(logBlock, count);
            this[0].MarkDirty();
            return true;
        }

        /// <summary>
        /// Only grows an existing stack, because an empty slot gives no log block to create a stack
        /// from.
        /// </summary>
        public void AddLogs(int count)
        {
            if (Empty) return;
            if (this[0].Itemstack == null) return;
            this[0].Itemstack.StackSize += count;
            this[0].MarkDirty();
        }

        /// <summary>
        /// Returns a rounded share of the stored logs, at least one; Math.Round rounds halves to
        /// even. With 10 logs at rate 0.75, 7.5 rounds to 8; at rate 0.05, 0.5 rounds to 0 and
        /// becomes 1. The slot is emptied whatever the returned count.
        /// </summary>
        public ItemStack TakeAll()
        {
            if (Empty) return null;
            float logRate = LoggingConfig.Current.LogRecoveryRate;
            int count = (int)Math.Max(1, Math.Round(LogCount * logRate));
            if (this[0].Itemstack == null) return null;
            var stack = this[0].Itemstack.Clone();
            stack.StackSize = count;
            this[0].Itemstack = null;
            this[0].MarkDirty();
            return stack;
        }

        /// <summary>
        /// Removes one log; removing the last one empties the slot.
        /// </summary>
        public void DecrementOne()
        {
            if (Empty) return;
            if (this[0].Itemstack == null) return;
            if (this[0].Itemstack.StackSize > 1)
                this[0].Itemstack.StackSize--;
            else
                this[0].Itemstack = null;
            this[0].MarkDirty();
        }

        public void Clear()
        {
            this[0].Itemstack = null;
            this[0].MarkDirty();
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            // Written alongside the base slot data. FellingListener uses this method to write logs
            // into an item stack's attributes, so the spawned trunk item carries its logs.
            tree.SetBool("loadedFromLogs", LoadedFromLogs);
        }

        public override void FromTreeAttributes(ITreeAttribute tree)
        {
            base.FromTreeAttributes(tree);
            LoadedFromLogs = tree.GetBool("loadedFromLogs");
        }

        private static ItemSlot OnNewSlot(int slotId, InventoryGeneric self)
            => new ItemSlotUniversal(self) { MaxSlotStackSize = int.MaxValue };
    }

    /// <summary>
    /// Runs on the server. For each block broken with an axe, it decides whether the tree becomes
    /// trunk items or falls the normal way.
    /// </summary>
    public class FellingListener
    {
        private readonly TreeManager _treeManager;
        public Mod Mod { get; set; } = null;
        /// <summary>
        /// Set in StartServerSide; OnBreakBlock depends on it being set.
        /// </summary>
        private ICoreServerAPI _sapi = null;

        public FellingListener(TreeManager treeManager)
        {
            _treeManager = treeManager;
        }

        /// <summary>
        /// Leaves handling and dropQuantityMultiplier unchanged; it only adds trunk items and marks
        /// the tree's positions. It returns early unless the held item is an axe and the block is a
        /// known log.
        /// </summary>
        private void OnBreakBlock(IServerPlayer byPlayer, BlockSelection blockSel,
                                   ref float dropQuantityMultiplier, ref EnumHandling handling)
        {
            var heldSlot = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (heldSlot?.Itemstack?.Collectible is not ItemAxe axe) return;

            var block = _sapi.World.BlockAccessor.GetBlock(blockSel.Position);
            if (block?.Code == null) return;

            string woodType = _treeManager.GetWoodType(block.Code);
            if (woodType == null) return;

            // Detect tree BEFORE vanilla destroys it
            Stack<BlockPos> treePositions = axe.FindTree(_sapi.World, blockSel.Position,
                out int tolerance, out int forward);
            
            // Fallback when the axe's own search finds nothing: follow the
            // treeFellingGroupCode / treeFellingGroupSpreadIndex attributes
            // on the blocks directly.
            if (treePositions.Count == 0)
            {
                // Some blocks aren't found by the axe's own search; FindTreeCompat reads the
                // felling attributes directly instead.
                treePositions = FindTreeCompat(_sapi.World, blockSel.Position);
            }

            if (treePositions.Count == 0) return;

            int logCount  = 0;
            int branchCount = 0;
            // The stump is the lowest position found, starting from the broken block; on equal
            // heights the earlier one is kept.
            BlockPos stumpPos = blockSel.Position;
            foreach (BlockPos tp in treePositions)
            {
                if (tp.Y < stumpPos.Y) stumpPos = tp;

                var b = _sapi.World.BlockAccessor.GetBlock(tp);
                if (b?.Code == null) continue;

                // Counts blocks of the same wood type, including log sections. Branchy leaves of
                // that wood count as branches, and plain leaves are not counted.
                if (_treeManager.GetWoodType(b.Code) == woodType)
                    logCount++;
                else if (IsLeafBlock(b.Code, woodType) && IsBranchyLeaf(b.Code))
                    branchCount++;
            }

            int minThreshold = LoggingConfig.Current.MinLogsForTrunk;
            // Below the threshold nothing is marked, so the tree falls as usual.
            if (logCount < minThreshold)
            {
                return;
            }

            // Every position found, logs and leaves alike, is passed on before the trunks spawn.
            FellingDropSuppression.MarkRange(treePositions);

            // Spawn TreeTrunk block at stump, filled with stored logs
            SpawnTrunk(byPlayer, stumpPos, woodType, logCount, branchCount);
        }

        /// <summary>
        /// Two-phase breadth-first search. Phase one follows blocks with the start block's group
        /// code and sets aside linked leaves, tallied by their digit prefix. Phase two spreads only
        /// through leaves of the most common digit. The start must allow chopping, have a group
        /// code and have a spread index of at least 2, otherwise the result is empty.
        /// </summary>
        private Stack<BlockPos> FindTreeCompat(IWorldAccessor world, BlockPos startPos)
        {
            var checkQueue = new Queue<Vec4i>();
            var leafQueue  = new Queue<Vec4i>();
            var checkedPositions = new HashSet<BlockPos>();
            var foundPositions   = new Stack<BlockPos>();

            var startBlock = world.BlockAccessor.GetBlock(startPos);
            if (startBlock.Code == null) return foundPositions;

            // Missing attributes fall back to a null code, spread index 0 and chopping allowed.
            string treeFellingGroupCode = startBlock.Attributes?["treeFellingGroupCode"].AsString();
            int spreadIndex          = startBlock.Attributes?["treeFellingGroupSpreadIndex"].AsInt(0) ?? 0;
            bool canBeChopped          = startBlock.Attributes?["treeFellingCanChop"].AsBool(true) ?? true;

            if (!canBeChopped) return foundPositions;
            if (spreadIndex < 2) return foundPositions; // need at least one neighbour step
            if (treeFellingGroupCode == null) return foundPositions;

            checkQueue.Enqueue(new Vec4i(startPos, spreadIndex));
            checkedPositions.Add(startPos);

            // Slots 0..6 count leaves whose group-code digit is 1..7.
            int[] adjacentLeaves = new int[7];

            while (checkQueue.Count > 0)
            {
                var pos = checkQueue.Dequeue();
                foundPositions.Push(new BlockPos(pos.X, pos.Y, pos.Z));

                // The cap counts all positions found, so it also limits phase two.
                if (foundPositions.Count > 2500) break; // hard cap

                SpreadTreeCompat(pos, world.BlockAccessor, checkedPositions, startPos,
                              treeFellingGroupCode, checkQueue, leafQueue, adjacentLeaves);
            }

            // Figure out which leaf distances the current group is actually
            // attached to, so we can spread from its leaves too.
            int mostAdjacentLeaves = 0;
            int adjacentLeavesIndex = -1;
            // Picks the digit with the most leaves; ties keep the lower digit because the
            // comparison is strict. Example: counts [0,5,2,…] give index 1, so the code becomes
            // "2" + code.
            for (int i = 0; i < adjacentLeaves.Length; i++)
                if (adjacentLeaves[i] > mostAdjacentLeaves)
                {
                    mostAdjacentLeaves   = adjacentLeaves[i];
                    adjacentLeavesIndex = i;
                }
            if (adjacentLeavesIndex >= 0)
                treeFellingGroupCode = (adjacentLeavesIndex + 1) + treeFellingGroupCode;

            while (leafQueue.Count > 0)
            {
                var pos = leafQueue.Dequeue();
                foundPositions.Push(new BlockPos(pos.X, pos.Y, pos.Z));

                if (foundPositions.Count > 2500) break;

                // Passing null for leafQueue and adjacentLeaves means only exact-code matches are
                // taken, and they go into leafQueue itself; leaves with other digits are skipped.
                SpreadTreeCompat(pos, world.BlockAccessor, checkedPositions, startPos,
                              treeFellingGroupCode, leafQueue, null, null);
            }

            return foundPositions;
        }

        /// <summary>
        /// Adds unvisited neighbours of pos to the right queue when they belong to the group and
        /// their spread index doesn't exceed pos.W.
        /// </summary>
        private void SpreadTreeCompat(
            Vec4i pos, IBlockAccessor blockAccessor, HashSet<BlockPos> checkedPositions,
            BlockPos startPos, string treeFellingGroupCode,
            Queue<Vec4i> queue, Queue<Vec4i> leafQueue, int[] adjacentLeaves)
        {
            foreach (var dir in Vec3i.DirectAndIndirectNeighbours)
            {
                var nPos = new BlockPos(pos.X + dir.X, pos.Y + dir.Y, pos.Z + dir.Z);

                float horDist  = GameMath.Sqrt(nPos.HorDistanceSqTo(startPos.X, startPos.Z));
                float vertDist = nPos.Y - startPos.Y;
                // Keeps the search inside a cone widening upward from the start. At the start's
                // height only its own column passes; one block up, positions less than 3 blocks
                // out pass. Nothing below the start passes, because horDist - 1 is never less than
                // a negative 2*vertDist.
                if (horDist - 1f >= 2f * vertDist) continue;

                // Checked before reading the block, so a visited position is never read twice.
                if (checkedPositions.Contains(nPos)) continue;

                var nBlock = blockAccessor.GetBlock(nPos, BlockLayersAccess.Solid);
                if (nBlock.Code == null || nBlock.Id == 0) continue;

                string attrGroupCode = nBlock.Attributes?["treeFellingGroupCode"].AsString();
                Queue<Vec4i> q;

                // A same-group block goes into whichever queue the caller passed as queue:
                // checkQueue in phase one, leafQueue in phase two.
                if (attrGroupCode == treeFellingGroupCode)
                {
                    q = queue;
                }
                else if (attrGroupCode != null && leafQueue != null && adjacentLeaves != null)
                {
                    // Leaf block. Logs only link to leaves whose group code is
                    // "<digit><treeFellingGroupCode>", so we route leaves by
                    // their group code's first character.
                    if (nBlock.BlockMaterial == EnumBlockMaterial.Leaves &&
                        attrGroupCode.Length == treeFellingGroupCode.Length + 1 &&
                        StringUtil.EndsWithOrdinal(attrGroupCode, treeFellingGroupCode))
                    {
                        q = leafQueue;
                        // The first character minus '0', clamped to 1..7: "3…" counts in
                        // adjacentLeaves[2]. A non-digit first character is clamped into the same
                        // range.
                        int idx = GameMath.Clamp(attrGroupCode[0] - '0', 1, 7);
                        adjacentLeaves[idx - 1]++;
                    }
                    else continue;
                }
                else continue;

                int newSpreadIndex = nBlock.Attributes?["treeFellingGroupSpreadIndex"].AsInt(0) ?? 0;
                // A neighbour is taken only if its spread index is at most the current one's. From
                // index 5 the search reaches 5 or 4 but never 6.
                if (pos.W < newSpreadIndex) continue;

                // Marked only when enqueued, so a neighbour rejected here can still be reached
                // later from another position.
                checkedPositions.Add(nPos);
                q.Enqueue(new Vec4i(nPos, newSpreadIndex));
            }
        }

        /// <summary>
        /// Requires the game domain and a leaves- or leavesbranchy- path containing "-" plus the
        /// wood name with any "grown-" removed; for example, "grown-pine" looks for "-pine"
        /// anywhere in the path.
        /// </summary>
        private static bool IsLeafBlock(AssetLocation code, string woodType)
        {
            if (code.Domain != "game") return false;
            string path = code.Path;
            if (!path.StartsWith("leaves-") && !path.StartsWith("leavesbranchy-")) return false;
            string leavesPrefix = woodType.StartsWith("grown-") ? woodType.Substring("grown-".Length) : woodType;
            return path.Contains("-" + leavesPrefix);
        }

        private static bool IsBranchyLeaf(AssetLocation code)
        {
            return code.Path.StartsWith("leavesbranchy-");
        }

        /// <summary>
        /// Splits the logs into trunks of at most MaxLogsPerTrunk and shares out branches in
        /// proportion. Example: 25 logs, max 10, 6 branches gives chunks of 10, 10 and 5. Branches
        /// are round(6·0.4)=2, then 2, and the last chunk takes the remaining 2, for a total of 6.
        /// </summary>
        private void SpawnTrunk(IServerPlayer byPlayer, BlockPos stumpPos, string woodType, int logCount, int branchCount)
        {
            string baseWood    = woodType.StartsWith("grown-") ? woodType.Substring("grown-".Length) : woodType;
            int    maxPerTrunk = LoggingConfig.Current.MaxLogsPerTrunk;
            int    remaining   = logCount;
            int    remainingBr = branchCount;
            Vec3d  spawnPos    = stumpPos.ToVec3d().Add(0.5, 0.5, 0.5);

            while (remaining > 0)
            {
                int chunkLogs = Math.Min(remaining, maxPerTrunk);
                remaining -= chunkLogs;

                // Proportional branch split, never more than are left. When the
                // last chunk spawns, give it every leftover branch so the total
                // doesn't drift from accumulated rounding error.
                int chunkBranches = remaining > 0
                    ? Math.Min(remainingBr, (int)Math.Round(branchCount * ((double)chunkLogs / logCount)))
                    : remainingBr;
                remainingBr -= chunkBranches;

                string branchVariant = chunkBranches > 0 ? "yes" : "no";
                // The size class depends only on this chunk's log count; the code always uses
                // facing north and a yes/no branch variant.
                string sizeClass     = BlockTreeTrunk.GetSizeClass(chunkLogs);
                var chunkCode        = new AssetLocation(
                    $"loggingmod:treetrunk-{baseWood}-{sizeClass}-{branchVariant}-north");

                var trunkBlock = _sapi.World.GetBlock(chunkCode);
                // A missing trunk block turns that chunk into plain logs, and the loop moves on to
                // the next chunk.
                if (trunkBlock == null || trunkBlock.Id == 0)
                {
                    DropLogsAsFallback(stumpPos, woodType, chunkLogs);
                    continue;
                }

                var itemStack   = new ItemStack(trunkBlock, 1);
                // Used only to write log data into the item's attributes; it tries the base wood
                // first, then the full name. If both fail, the item still spawns but carries no
                // log data.
                var invTemplate = new TreeTrunkInventory(_sapi, null);
                bool logsOk = invTemplate.TrySetLogs(baseWood, chunkLogs);
                if (!logsOk) logsOk = invTemplate.TrySetLogs(woodType, chunkLogs);
                if (logsOk)
                    invTemplate.ToTreeAttributes(itemStack.Attributes);

                if (chunkBranches > 0)
                    itemStack.Attributes.SetInt("branchCount", chunkBranches);

                // Every chunk spawns at the same point in the middle of the stump block.
                _sapi.World.SpawnItemEntity(itemStack, spawnPos);
            }

            // One sound plays after all chunks, with a range of 32 blocks.
            _sapi.World.PlaySoundAt(
                new AssetLocation("sounds/block/wood"),
                spawnPos.X, spawnPos.Y, spawnPos.Z,
                byPlayer, true, 32f, 1f);
        }

        /// <summary>
        /// Drops a single stack of upright logs at the stump, looking up the base wood first and
        /// then the full name. If neither lookup resolves to a block, nothing is dropped.
        /// </summary>
        private void DropLogsAsFallback(BlockPos pos, string woodType, int logCount)
        {
            string baseWood = woodType.StartsWith("grown-") ? woodType.Substring("grown-".Length) : woodType;
            var logCode     = _treeManager.GetUprightLogCode(baseWood)
                              ?? _treeManager.GetUprightLogCode(woodType);
            if (logCode == null) return;

            var logBlock = _sapi.World.GetBlock(logCode);
            if (logBlock == null || logBlock.Id == 0) return;

            var logStack = new ItemStack(logBlock, logCount);
            var dropPos  = pos.ToVec3d().Add(0.5, 0.5, 0.5);
            _sapi.World.SpawnItemEntity(logStack, dropPos);
        }

        public void StartServerSide(ICoreServerAPI api)
        {
            _sapi = api;
            // Must run before any felling can be handled; Dispose removes the same handler.
            api.Event.BreakBlock += OnBreakBlock;
        }

        public void Dispose()
        {
            // Dispose before StartServerSide leaves _sapi null and does nothing.
            if (_sapi != null)
            {
                _sapi.Event.BreakBlock -= OnBreakBlock;
            }
        }
    }
}
