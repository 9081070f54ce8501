using System;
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
    /// Block entity for the Storage Sticks block.
    ///
    /// Stores a simple integer count of sticks (max 128). No inventory needed —
    /// sticks are all identical.
    ///
    /// Visual: up to 32 stick shape copies laid out in layers, each copy with a
    /// slightly varied rotation so the pile looks natural rather than identically stacked.
    /// </summary>
    public class BEStickStorage : BlockEntity
    {
        /// <summary>Maximum number of sticks this block can hold.</summary>
        public const int MaxSticks = 128;

        /// <summary>Maximum number of shape copies used for the pile visual.</summary>
        private const int MaxVisualMeshes = 32;

        /// <summary>How many sticks each shape copy represents for visual density.</summary>
        private const int SticksPerVisual = 4;

        /// <summary>
        /// Kept between 0 and MaxSticks by AddSticks and RemoveSticks; a value loaded from
        /// attributes is not clamped.
        /// </summary>
        private int _stickCount;

        /// <summary>
        /// Cached mesh for the current stick count. Reset whenever count changes.
        /// Volatile because terrain chunk tesselation runs off the main thread.
        /// </summary>
        private volatile MeshData? _mesh;

        /// <summary>Shape object for the stick — loaded once and cached statically.</summary>
        private static Shape? _stickShape;

        // ----------------------------------------------------------------
        // Property accessors
        // ----------------------------------------------------------------

        /// <summary>Number of sticks currently stored.</summary>
        public int StickCount => _stickCount;

        /// <summary>True when the block has no sticks in it.</summary>
        public bool IsEmpty => _stickCount == 0;

        /// <summary>True when the block has reached the maximum of 128 sticks.</summary>
        public bool IsFull => _stickCount >= MaxSticks;

        // ----------------------------------------------------------------
        // Public helpers
        // ----------------------------------------------------------------

        /// <summary>
        /// Attempt to add up to <paramref name="amount"/> sticks.
        /// Returns the number actually added (may be less than requested if full).
        /// </summary>
        public int AddSticks(int amount)
        {
            // Clamps to remaining room; a zero or negative amount yields toAdd <= 0 and returns 0
            // without marking dirty.
            int toAdd = Math.Min(amount, MaxSticks - _stickCount);
            if (toAdd <= 0) return 0;
            _stickCount += toAdd;
            MarkDirty(redrawOnClient: true);
            return toAdd;
        }

        /// <summary>
        /// Attempt to remove up to <paramref name="amount"/> sticks.
        /// Returns the number actually removed (may be less than requested if empty).
        /// </summary>
        public int RemoveSticks(int amount)
        {
            // Clamps to what is stored, e.g. removing 10 from 3 removes 3; a zero or negative
            // amount changes nothing.
            int toRemove = Math.Min(amount, _stickCount);
            if (toRemove <= 0) return 0;
            _stickCount -= toRemove;
            MarkDirty(redrawOnClient: true);
            return toRemove;
        }

        // ----------------------------------------------------------------
        // Serialisation
        // ----------------------------------------------------------------

        /// <inheritdoc/>
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetInt("stickCount", _stickCount);
        }

        /// <inheritdoc/>
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // Missing key means an empty pile, so older saves without the attribute load as zero
            // sticks.
            _stickCount = tree.GetInt("stickCount", 0);
        }

        // ----------------------------------------------------------------
        // Tesselation
        // ----------------------------------------------------------------

        /// <summary>
        /// Returns the number of shape copies needed to visually represent the current
        /// stick count. At least 1 shape is shown when any sticks are stored.
        /// </summary>
        private int VisualMeshCount =>
            _stickCount == 0 ? 0 : Math.Min(MaxVisualMeshes, (int)Math.Ceiling(_stickCount / (double)SticksPerVisual));

        /// <inheritdoc/>
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tess)
        {
            // One copy per four sticks, rounded up and capped at 32: 1 stick gives 1 copy, 9 give
            // 3, 128 or more give 32.
            int count = VisualMeshCount;

            // The mesh is keyed on copy count, not stick count, so adding a stick within the same
            // group of four reuses the cached mesh.
            if (_mesh == null || _lastMeshedVisualCount != count)
            {
                _mesh = BuildMesh(tess, count);
                _lastMeshedVisualCount = count;
            }

            if (_mesh != null)
                mesher.AddMeshData(_mesh, 1);

            // Returning false suppresses the block's default JSON shape, so an empty pile draws
            // nothing.
            return false; // false = don't also tesselate the base block JSON element
        }

        /// <summary>
        /// Builds a combined mesh containing <paramref name="visualCount"/> stick shape
        /// copies, each at a deterministic but varied rotation and position.
        ///
        /// Copies are arranged in layers of six, spread along Z within a layer; each
        /// layer sits slightly higher than the previous one. Every copy is tilted around
        /// the X axis and turned slightly around the Y axis by an amount derived from its index.
        /// </summary>
        private MeshData? BuildMesh(ITesselatorAPI tess, int visualCount)
        {
            if (visualCount <= 0) return null;

            // Load the stick shape once and cache it statically; only the tesselated
            // mesh is rebuilt when the count changes.
            if (_stickShape == null)
            {
                // The shape is cached in a static field and shared by every instance; if loading
                // fails this call returns null and the load is retried next time.
                var shapeAsset = Api.Assets.TryGet(new AssetLocation("loggingmod:shapes/storestick.json"), loadAsset: true);
                _stickShape = shapeAsset?.ToObject<Shape>();
                if (_stickShape == null)
                    return null;
            }

            tess.TesselateShape(Block, _stickShape, out MeshData baseMesh);
            if (baseMesh == null)
                return null;

            // Initial capacity assumes 24 vertices and 36 indices per copy; AddMeshData grows the
            // buffers if a copy is larger.
            var combined = new MeshData(24 * visualCount, 36 * visualCount, false, true, true, true);

            // 6 sticks per layer arranged side by side, additional layers stack upward.
            // The last layer may be partially filled.
            const int SticksPerLayer = 6;
            const float StickSpacing = 0.14f; // centre spacing between neighbouring sticks
            // Only Z is scaled by 0.8 around the block centre, shortening each stick so neighbours
            // leave visible gaps.
            const float StickFootprintScale = 0.80f; // slightly shorter footprint so sticks have visible gaps

            for (int i = 0; i < visualCount; i++)
            {
                var clone = baseMesh.Clone();

                int layer    = i / SticksPerLayer;
                int posInLayer = i % SticksPerLayer;
                // Number of copies in this layer, so a partial top layer is centred too: with 8
                // copies the second layer holds 2.
                int inLayer  = Math.Min(SticksPerLayer, visualCount - layer * SticksPerLayer);

                // Sticks of a layer are centred and spread along z; x stays constant.
                float midIndex = (inLayer - 1) / 2f;
                // With a full layer of six, midIndex is 2.5 and offsets run from -0.35 to +0.35 in
                // steps of 0.14.
                float posOffsetZ = (posInLayer - midIndex) * StickSpacing; // spreads the sticks along z

                // Per-copy rotation in degrees, derived from the copy index.
                int turnY = (i * 41) % 9 - 4;
                // Index-derived angles repeat the same pose for the same index, so rebuilding the
                // mesh gives an identical pile; turnY spans -4 to 4 and tiltX -90 to 90
                // degrees.
                int tiltX = (i * 67) % 181 - 90;

                clone.Scale(new Vec3f(0.5f, 0.5f, 0.5f), 1f, 1f, StickFootprintScale);
                clone.Rotate(new Vec3f(0.5f, 0.05f, 0.5f), tiltX * GameMath.DEG2RAD, 0f, 0f);
                clone.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0f, turnY * GameMath.DEG2RAD, 0f);
                // Each layer is raised 0.12 blocks; with 32 copies the sixth layer starts at 0.6.
                clone.Translate(
                    0f,
                    layer * 0.12f,
                    posOffsetZ
                );
                
                combined.AddMeshData(clone);
            }

            return combined;
        }

        // ----------------------------------------------------------------
        // Mesh cache
        // ----------------------------------------------------------------

        private int _lastMeshedVisualCount = -1;

        // ----------------------------------------------------------------
        // GetBlockInfo (F5 tooltip)
        // ----------------------------------------------------------------

        /// <inheritdoc/>
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);
            dsc.AppendLine(Lang.Get(
                "loggingmod:stickstorage-info-count",
                _stickCount, MaxSticks
            ));
        }
    }
}
