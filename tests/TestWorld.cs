using System.IO;
using Vintagestory.API.Common;
using Vintagestory.StandIn;
using Xunit;

// The mod keeps its config and drop suppression in static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LoggingMod.Tests
{
    /// <summary>Starts the stand-in game and gives its players what they hold.</summary>
    internal static class TestWorld
    {
        public static StandInGame Start(EnumAppSide side = EnumAppSide.Server) =>
            new StandInGame(side, Directory.CreateTempSubdirectory().FullName);

        public static ItemStack Stack(StandInGame game, string code, int size = 1) =>
            new ItemStack((CollectibleObject)game.GetBlock(new AssetLocation(code)) ?? game.GetItem(new AssetLocation(code)), size);

        public static StandInPlayer Holding(StandInGame game, string code, int size = 1, string leftHand = null)
        {
            var player = new StandInPlayer();
            player.ActiveHotbarSlot.Itemstack = code == null ? null : Stack(game, code, size);
            player.Entity.LeftHandItemSlot.Itemstack = leftHand == null ? null : Stack(game, leftHand);
            return player;
        }
    }
}
