using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;


namespace LoggingMod
{
    /// <summary>
    /// Block entity for the Trunk Storage block.
    ///
    /// Holds up to 4 whole tree-trunk ItemStacks in a List<ItemStack>.
    /// Serialised to/from ITreeAttribute as ItemstackAttribute entries.
    ///
    /// Named slots: trunk0, trunk1, ..., trunk3 (attribute keys match insertion index).
    /// trunkCount stores the live count so we can round-trip without sparse gaps.
    /// </summary>
    public class BETrunkStorage : BlockEntity
    {
        /// <summary>Maximum number of trunk slots per storage unit.</summary>
        private const int MaxTrunks = 4;

        /// <summary>
        /// Live list of stored trunk ItemStacks.
        /// Index 0 = first stored, etc. Fixed capacity of MaxTrunks.
        /// </summary>
        private readonly List<ItemStack> _trunks
            = new List<ItemStack>(MaxTrunks);

        /// <summary>
        /// Cached GPU mesh for the current trunk stack.
        /// Regenerated when the trunk count changes.
        /// Invalidated to null on any stack change so OnTesselation rebuilds it.
        /// </summary>
        private volatile MeshData? _mesh;

        // ----------------------------------------------------------------
        // Property accessors used by the block class
        // ----------------------------------------------------------------

        /// <summary>Number of trunks currently stored.</summary>
        public int TrunkCount => _trunks.Count;

        /// <summary>True when the storage unit has no trunks in it.</summary>
        public bool IsEmpty => _trunks.Count == 0;

        /// <summary>True when the storage unit has reached its 4-trunk capacity.</summary>
        public bool IsFull => _trunks.Count >= MaxTrunks;

        // ----------------------------------------------------------------
        // Public helpers
        // ----------------------------------------------------------------

        /// <summary>Push a trunk onto the top of this unit. No-op if already full.</summary>
        public void PushTrunk(ItemStack trunk)
        {
            // Trunks beyond the fourth are silently ignored; callers should check IsFull to know
            // the stack was not stored.
            if (_trunks.Count < MaxTrunks)
            {
                _trunks.Add(trunk);
                // Clearing the mesh forces a rebuild even when the count returns to a previously
                // meshed value.
                _mesh = null;
                UpdateFillVariant();
            }
        }

        /// <summary>Pop the top trunk. Returns null if empty.</summary>
        public ItemStack? PopTrunk()
        {
            if (_trunks.Count == 0) return null;
            var top = _trunks[_trunks.Count - 1];
            _trunks.RemoveAt(_trunks.Count - 1);
            _mesh = null;
            UpdateFillVariant();
            return top;
        }

        /// <summary>
        /// Swaps the block's fill variant to match _trunks.Count.
        /// Variant codes: empty, 1trunk, 2trunk, 3trunk, full.
        /// Only runs on the server.
        /// </summary>
        private void UpdateFillVariant()
        {
            // Variant swap only makes sense on the server side
            if (Api?.Side != EnumAppSide.Server) return;

            // Any count of four or more maps to the full variant.
            string suffix = _trunks.Count switch
            {
                0 => "empty",
                1 => "1trunk",
                2 => "2trunk",
                3 => "3trunk",
                _ => "full"
            };

            // Preserve the side variant (north/south/east/west) from the current block
            string sideVariant = Block.Variant.ContainsKey("side") ? Block.Variant["side"] : "north";
            // A missing wood variant falls back to oak, and the lookup below also retries with oak
            // if the wood-specific block is not registered.
            string woodVariant = Block.Variant.ContainsKey("wood") ? Block.Variant["wood"] : "oak";

            // Build the target block code: loggingmod:trunkstorage-{wood}-{suffix}-{side}
            var targetBlock = Api.World.GetBlock(new AssetLocation($"loggingmod:trunkstorage-{woodVariant}-{suffix}-{sideVariant}"))
                ?? Api.World.GetBlock(new AssetLocation($"loggingmod:trunkstorage-oak-{suffix}-{sideVariant}"));
            // Skips the exchange when the variant is unchanged, unresolved or air; ExchangeBlock
            // keeps the block entity in place.
            if (targetBlock != null && targetBlock.Id != 0 && targetBlock.Id != Block.Id)
            {
                Api.World.BlockAccessor.ExchangeBlock(
                    targetBlock.Id,
                    Pos
                );
                MarkDirty(redrawOnClient: true);
            }
        }

        // ----------------------------------------------------------------
        // Serialisation
        // ----------------------------------------------------------------

        /// <inheritdoc/>
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetInt("trunkCount", _trunks.Count);
            for (int i = 0; i < _trunks.Count; i++)
            {
                // Keys are dense from trunk0 up to trunkCount-1; FromTreeAttributes reads exactly
                // that range.
                tree["trunk" + i] = new ItemstackAttribute(_trunks[i]);
            }
        }

        /// <inheritdoc/>
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor world)
        {
            base.FromTreeAttributes(tree, world);
            _trunks.Clear();
            int count = tree.GetInt("trunkCount", 0);
            for (int i = 0; i < count; i++)
            {
                var attr = tree["trunk" + i] as ItemstackAttribute;
                // Entries that are missing or not item stacks are skipped, so the loaded list can
                // be shorter than trunkCount and closes up the gap.
                if (attr?.GetValue() is ItemStack stack)
                {
                    // Stored stacks hold only codes until resolved against the world; unresolved
                    // stacks have no Block and lose their wood type.
                    stack.ResolveBlockOrItem(world);
                    _trunks.Add(stack);
                }
            }
            _mesh = null; // force regen
        }

        /// <summary>
        /// Write all trunk stacks into an ItemStack's attribute tree.
        /// </summary>
        public void ToItemStack(ItemStack stack)
        {
            var tree = new TreeAttribute();
            ToTreeAttributes(tree);
            // Only count and trunk entries are copied; the base block entity keys in the tree are
            // left out of the item.
            stack.Attributes.SetInt("trunkCount", tree.GetInt("trunkCount", 0));
            for (int i = 0; i < _trunks.Count; i++)
                stack.Attributes["trunk" + i] = tree["trunk" + i];
        }

        /// <summary>
        /// Restore trunk stacks from an ItemStack's attribute tree.
        /// </summary>
        public void FromItemStack(ItemStack stack)
        {
            _trunks.Clear();
            int count = stack.Attributes.GetInt("trunkCount", 0);
            for (int i = 0; i < count; i++)
            {
                if (stack.Attributes["trunk" + i] is ItemstackAttribute attr
                    && attr.GetValue() is ItemStack s)
                {
                    // Uses Api.World, so this must run after the block entity has been
                    // initialised.
                    s.ResolveBlockOrItem(Api.World);
                    _trunks.Add(s);
                }
            }
            _mesh = null; // force regen on next OnTesselation

            // Sync the block's fill variant to the restored trunk count.
            UpdateFillVariant();
        }

        /// <summary>
        /// Returns a defensive copy of the trunk stack list.
        /// </summary>
        public ItemStack[] GetStoredTrunks()
        {
            // Each stack is cloned so callers cannot change stored trunks through the returned
            // array.
            return _trunks.Select(t => t.Clone()).ToArray();
        }

        // ----------------------------------------------------------------
        // Mesh generation
        // ----------------------------------------------------------------

        private int _lastMeshedCount;

        /// <inheritdoc/>
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tess)
        {
            // Rebuild only when trunk count changes
            if (_mesh == null || _lastMeshedCount != _trunks.Count)
            {
                _mesh = BuildMesh(tess);
                _lastMeshedCount = _trunks.Count;
            }

            if (_mesh != null)
                mesher.AddMeshData(_mesh, 1);

            return false; // false = don't also tesselate the block's own JSON element
        }

        private MeshData? BuildMesh(ITesselatorAPI tess)
        {
            if (_trunks.Count == 0) return null;

            // Orientation comes from the block's "side" variant; only the rotation
            // around Y and the final offsets change between sides.
            string side = Block.Variant.ContainsKey("side") ? Block.Variant["side"] : "north";

            // Initial capacity for up to four trunks of two meshes each; buffers grow if needed.
            var mesh = new MeshData(192, 288, false, true, true, true);

            // One face rectangle (minX, minY, maxX, maxY) per trunk slot, in block units.
            // Each stored trunk is drawn as two scaled copies of its log block mesh.
            (float minX, float minY, float maxX, float maxY)[] faceRects =
            [
                (0.125f, 0.125f, 0.5f, 0.5625f),
                (0.5f, 0.125f, 0.875f, 0.5625f),
                (0.125f, 0.5625f, 0.5f, 1f),
                (0.5f, 0.5625f, 0.875f, 1f)
            ];
            // Small per-slot depth shifts so the four trunk faces do not sit in one flat plane.
            float[] depthOffsets = [ 0.05f, -0.04f, -0.06f, 0.03f ];

            // The MaxTrunks bound keeps faceRects and depthOffsets in range even if more than four
            // entries were loaded.
            for (int t = 0; t < _trunks.Count && t < MaxTrunks; t++)
            {
                var trunkStack = _trunks[t];

                // Read wood type from the trunk ItemStack
                string? woodType = GetWoodType(trunkStack);
                if (woodType == null) continue;

                // Resolve the matching vanilla log block: try the -ns layout first,
                // falling back to -ud if -ns doesn't resolve.
                string normalizedWood = woodType.StartsWith("grown-") ? woodType.Substring("grown-".Length) : woodType;
                var logBlock = Api.World.GetBlock(new AssetLocation("game:log-placed-" + normalizedWood + "-ns"));
                // Id 0 is treated as unresolved, so a lookup returning air also falls through to
                // the next option or skips the trunk.
                if (logBlock == null || logBlock.Id == 0)
                    logBlock = Api.World.GetBlock(new AssetLocation("game:log-placed-" + normalizedWood + "-ud"));
                if (logBlock == null || logBlock.Id == 0)
                    continue;

                tess.TesselateBlock(logBlock, out MeshData? logMeshA);
                if (logMeshA == null) continue;
                // Two separate tesselations give two independent meshes, because Scale and
                // Translate change a mesh in place.
                tess.TesselateBlock(logBlock, out MeshData? logMeshB);
                if (logMeshB == null) continue;

                var (minX, minY, maxX, maxY) = faceRects[t];
                float width   = maxX - minX;
                float height  = maxY - minY;
                // For slot 0 the face is 0.375 wide and 0.4375 tall, giving A a scale of 0.375 by
                // 0.39375 and B of 0.3375 by 0.4375, both stretched 1.925 in depth.
                float centerX = (minX + maxX) / 2f;
                float centerY = (minY + maxY) / 2f;
                float depthScale = 1.925f;

                logMeshA.Scale(new Vec3f(0.5f, 0.5f, 0.5f), width, height * 0.9f, depthScale);
                logMeshA.Translate(centerX - 0.5f, centerY - 0.5f, -0.4f);

                logMeshB.Scale(new Vec3f(0.5f, 0.5f, 0.5f), width * 0.9f, height, depthScale);
                // B sits 0.001 further out than A so their coincident faces do not flicker against
                // each other.
                logMeshB.Translate(centerX - 0.5f, centerY - 0.5f, -0.4f + 0.001f);

                // Any side other than north, east or west, including south, gets no rotation.
                float yaw = side switch
                {
                    "north" => MathF.PI,
                    "east"  => -MathF.PI / 2f,
                    "west"  => MathF.PI / 2f,
                    _       => 0f,
                };
                if (yaw != 0f)
                {
                    logMeshA.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0f, yaw, 0f);
                    logMeshB.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0f, yaw, 0f);
                }

                switch (side)
                {
                    case "north":
                        logMeshA.Translate(0f, 0f, -0.925f);
                        logMeshB.Translate(0f, 0f, -0.925f);
                        break;
                    case "south":
                        logMeshA.Translate(0f, 0f, 0.925f);
                        logMeshB.Translate(0f, 0f, 0.925f);
                        break;
                    case "east":
                        logMeshA.Translate(0.1f, 0f, 0f);
                        logMeshB.Translate(0.1f, 0f, 0f);
                        break;
                    case "west":
                        logMeshA.Translate(-0.1f, 0f, 0f);
                        logMeshB.Translate(-0.1f, 0f, 0f);
                        break;
                }

                // The offset is applied after rotation, so its sign is flipped per side to move
                // along the facing direction.
                float offset = depthOffsets[t];
                switch (side)
                {
                    case "north":
                        logMeshA.Translate(0f, 0f, offset);
                        logMeshB.Translate(0f, 0f, offset);
                        break;
                    case "south":
                        logMeshA.Translate(0f, 0f, -offset);
                        logMeshB.Translate(0f, 0f, -offset);
                        break;
                    case "east":
                        logMeshA.Translate(-offset, 0f, 0f);
                        logMeshB.Translate(-offset, 0f, 0f);
                        break;
                    case "west":
                        logMeshA.Translate(offset, 0f, 0f);
                        logMeshB.Translate(offset, 0f, 0f);
                        break;
                }

                mesh.AddMeshData(logMeshA);
                mesh.AddMeshData(logMeshB);
            }

            // Null when every trunk was skipped, so nothing is added to the chunk mesh.
            return mesh.VerticesCount > 0 ? mesh : null;
        }

        // ----------------------------------------------------------------
        // Trunk attribute helpers
        // ----------------------------------------------------------------

        private static string? GetWoodType(ItemStack trunk)
        {
            // The block code encodes the wood type directly via its "wood" variant.
            if (trunk.Block?.Variant?.ContainsKey("wood") == true)
                return trunk.Block.Variant["wood"];

            // Fallback: read the inner log code out of the ItemStack attributes.
            string? logCode = GetFirstLog(trunk)?.Collectible?.Code?.Path;
            // The wood type is the part between "log-placed-" and the last dash, so a code ending
            // "-ud" yields the wood name before it.
            if (logCode?.StartsWith("log-placed-") != true)
                return null;

            string rest = logCode.Substring("log-placed-".Length);
            var lastDash = rest.LastIndexOf('-');
            return lastDash > 0 ? rest.Substring(0, lastDash) : null;
        }

        private static int GetLogCount(ItemStack trunk)
        {
            // Zero whenever the first slot is absent or not an item stack.
            return GetFirstLog(trunk)?.StackSize ?? 0;
        }

        /// <summary>The log stack in the trunk's first inventory slot, or null when that slot is absent or not an item stack.</summary>
        private static ItemStack? GetFirstLog(ItemStack trunk)
        {
            var slots = trunk.Attributes?["slots"] as ITreeAttribute;
            return (slots?["0"] as ItemstackAttribute)?.GetValue() as ItemStack;
        }

        // ----------------------------------------------------------------
        // GetBlockInfo (F5 tooltip)
        // ----------------------------------------------------------------

        /// <inheritdoc/>
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);

            int filled = _trunks.Count;

            dsc.AppendLine(Lang.Get(
                "loggingmod:trunkstorage-slots",
                filled, MaxTrunks
            ));

            // Listed top-down, newest trunk first, but numbered by stored position so slot 1 is
            // the bottom trunk.
            for (int i = filled - 1; i >= 0; i--)
            {
                string? woodType = GetWoodType(_trunks[i]);
                string? size = _trunks[i].Block?.Variant?.ContainsKey("size") == true ? _trunks[i].Block.Variant["size"] : null;
                int logCount = GetLogCount(_trunks[i]);

                string displayWood = woodType != null
                    ? Lang.Get("loggingmod:wood-" + woodType, woodType)
                    : "unknown";
                string displaySize = size ?? "?";

                dsc.AppendLine(Lang.Get(
                    "loggingmod:trunkstorage-entry",
                    i + 1,
                    displayWood,
                    displaySize,
                    logCount
                ));
            }

            // Show empty slots
            if (filled < MaxTrunks)
            {
                for (int i = filled; i < MaxTrunks; i++)
                {
                    dsc.AppendLine(Lang.Get(
                        "loggingmod:trunkstorage-slot-empty",
                        i + 1
                    ));
                }
            }
        }
    }
}
