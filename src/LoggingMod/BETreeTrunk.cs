using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace LoggingMod
{
    /// <summary>
    /// Block entity for the Tree Trunk block.
    ///
    /// <para>
    /// Holds a <see cref="TreeTrunkInventory"/> (via the Inventory property) and serialises it to
    /// / from block entity tree attributes in the standard VS way. Also exposes <see cref="BranchCount"/>.
    /// </para>
    /// </summary>
    public class BETreeTrunk : BlockEntity
    {
        // ----------------------------------------------------------------
        // Fields
        // ----------------------------------------------------------------

        /// <summary>Number of branches attached to this trunk.</summary>
        public int BranchCount { get; set; }

        // ----------------------------------------------------------------
        // Lifecycle
        // ----------------------------------------------------------------

        /// <inheritdoc/>
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);

            if (Inventory == null)
            {
                // Created only if FromTreeAttributes has not already built it, so loaded contents
                // are not replaced by an empty inventory.
                Inventory = new TreeTrunkInventory(api, Pos);
            }
        }

        // ----------------------------------------------------------------
        // Serialisation
        // ----------------------------------------------------------------

        /// <inheritdoc/>
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);

            // The inventory writes into the same tree as the block entity, so its keys share a
            // namespace with branchCount.
            Inventory?.ToTreeAttributes(tree);
            tree.SetInt("branchCount", BranchCount);
        }

        /// <inheritdoc/>
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);

            // A fresh inventory is built on each load, replacing any earlier instance before its
            // state is read.
            Inventory = new TreeTrunkInventory(worldAccessForResolve.Api, Pos);
            Inventory.FromTreeAttributes(tree);

            // Missing key means zero branches, which also hides the branch line in the tooltip.
            BranchCount = tree.GetInt("branchCount", 0);
        }

        // ----------------------------------------------------------------
        // Public helpers
        // ----------------------------------------------------------------

        /// <summary>
        /// The trunk's inventory. <c>FromTreeAttributes</c> re-creates it on load.
        /// </summary>
        public TreeTrunkInventory Inventory { get; private set; } = null!;

        // ----------------------------------------------------------------
        // Block info tooltip
        // ----------------------------------------------------------------

        /// <inheritdoc/>
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);

            if (Inventory == null || Inventory.Empty)
            {
                dsc.AppendLine(Lang.Get("loggingmod:treetrunk-info-empty"));
                return;
            }

            // The fallback "unknown" is also used as the translation key suffix and as the default
            // text if no translation exists.
            string woodType = Inventory.WoodType ?? "unknown";
            dsc.AppendLine(Lang.Get("loggingmod:treetrunk-info-wood",
                Lang.Get("loggingmod:wood-" + woodType, woodType)));
            dsc.AppendLine(Lang.Get("loggingmod:treetrunk-info-logs", Inventory.LogCount));

            if (BranchCount > 0)
                dsc.AppendLine(Lang.Get("loggingmod:treetrunk-info-branches", BranchCount));
        }
    }
}
