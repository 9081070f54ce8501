using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.StandIn;
using Xunit;

// The mod keeps its config and drop suppression in static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LoggingMod.Tests
{
    /// <summary>Starts the stand-in game and gives its players what they hold.</summary>
    internal static class TestWorld
    {
        public static StandInGame Start(EnumAppSide side = EnumAppSide.Server, string configFolder = null) =>
            new StandInGame(side, configFolder ?? Directory.CreateTempSubdirectory().FullName, typeof(LoggingModSystem).Assembly);

        public static ItemStack Stack(StandInGame game, string code, int size = 1) =>
            new ItemStack((CollectibleObject)game.GetBlock(new AssetLocation(code)) ?? game.GetItem(new AssetLocation(code)), size);

        public static StandInPlayer Holding(StandInGame game, string code, int size = 1, string leftHand = null)
        {
            var player = new StandInPlayer();
            player.ActiveHotbarSlot.Itemstack = code == null ? null : Stack(game, code, size);
            player.Entity.LeftHandItemSlot.Itemstack = leftHand == null ? null : Stack(game, leftHand);
            return player;
        }

        /// <summary>Fells a tree as the game's axe does: the player breaks the bottom log, then the rest breaks.</summary>
        public static List<ItemStack> Fell(StandInGame game, List<BlockPos> tree, string held = "axe")
        {
            var player = Holding(game, held);
            game.PlayerBreakBlock(player, tree[0]);
            foreach (var pos in tree.Skip(1)) game.GetBlock(pos).OnBlockBroken(game, pos, player);
            return game.SpawnedItems;
        }

        /// <summary>The logs inside a trunk item, in the layout felling writes.</summary>
        public static ItemStack LogsIn(ItemStack trunk) =>
            (trunk.Attributes["slots"] as ITreeAttribute)?["0"]?.GetValue() as ItemStack;
    }
}
