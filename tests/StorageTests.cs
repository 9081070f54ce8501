/*
 * Drives the stick pile and the trunk rack through right clicks and checks their counts, info
 * text, block variants and drawn meshes. Meshes are measured in vertices through
 * StandInTesselator, where each box has 24, so a vertex total divided by 24 is the number of boxes
 * drawn. The rack tests also cover taking trunks out newest first, the rack dropping with its
 * contents, and a trunk item whose code has no wood.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.StandIn;
using Xunit;
using static LoggingMod.Tests.TestWorld;

namespace LoggingMod.Tests
{
    public class StorageTests
    {
        private static readonly BlockPos At = new BlockPos(0, 1, 0);

        private static int MeshVertices(BlockEntity storage)
        {
            var tesselator = new StandInTesselator();
            storage.OnTesselation(tesselator, tesselator);
            return tesselator.Meshes.Sum(mesh => mesh.VerticesCount);
        }

        /// <summary>
        /// Places the storage block at At so the test can click on it; the caller disposes the
        /// game.
        /// </summary>
        private static StandInGame StartWith(string storageCode)
        {
            var game = Start();
            game.SetBlock(game.GetBlock(new AssetLocation(storageCode)).Id, At);
            return game;
        }

        [Fact]
        public void SticksGoInAndOutByRightClicksNeverAbove128()
        {
            using var game = StartWith("loggingmod:stickstorage");
            var player = Holding(game, "stick", 100);
            // All 100 sticks fit, leaving the hand empty.
            Assert.True(game.RightClick(player, At));
            Assert.True(player.ActiveHotbarSlot.Empty);

            // Only 28 more fit under the 128 cap, so 64 leaves 36 in hand. A second click with the
            // store full changes nothing.
            player.ActiveHotbarSlot.Itemstack = Stack(game, "stick", 64);
            game.RightClick(player, At);
            Assert.Equal(36, player.ActiveHotbarSlot.Itemstack.StackSize);
            game.RightClick(player, At);
            Assert.Equal(36, player.ActiveHotbarSlot.Itemstack.StackSize);
            Assert.Equal("Sticks: 128/128\n", game.GetBlockInfo(player, At).ReplaceLineEndings("\n"));

            // An empty hand takes out one stack of 64, leaving 64 stored.
            player.ActiveHotbarSlot.Itemstack = null;
            game.RightClick(player, At);
            Assert.Equal(64, player.ActiveHotbarSlot.Itemstack.StackSize);
            Assert.Equal("stick", player.ActiveHotbarSlot.Itemstack.Collectible.Code.Path);
            Assert.Equal("Sticks: 64/128\n", game.GetBlockInfo(player, At).ReplaceLineEndings("\n"));
        }

        [Fact]
        public void ThePileDrawsOneStickPerFourSticksAtMost32()
        {
            using var game = StartWith("loggingmod:stickstorage");
            var storage = (BEStickStorage)game.GetBlockEntity(At);
            // An empty pile draws nothing. Nine sticks draw three boxes, so a partial group of
            // four still draws one; after 200 more the pile stops at 32.
            Assert.Equal(0, MeshVertices(storage));
            storage.AddSticks(9);
            Assert.Equal(3 * 24, MeshVertices(storage));
            storage.AddSticks(200);
            Assert.Equal(32 * 24, MeshVertices(storage));
        }

        [Fact]
        public void TheRackTakesUpToFourTrunksSwappingItsFillVariantAndListsThemNewestFirst()
        {
            using var game = StartWith("loggingmod:trunkstorage-oak-empty-east");
            // Thirty oak logs give three trunks: large 12, large 12 and medium 6, as the info
            // below shows. SpawnedItems still holds those three, so Skip(3) keeps only the pine
            // trunks, the first of which is a large one of 12.
            var trunks = Fell(game, game.GrowTree(new BlockPos(5, 1, 0), "oak", 30, 0)).ToList();
            trunks.AddRange(Fell(game, game.GrowTree(new BlockPos(9, 1, 0), "pine", 20, 0)).Skip(3));
            var player = Holding(game, null);
            var fills = new List<string>();
            // Records fill and side after each click; the side must stay east throughout.
            string FillAndSide() => game.GetBlock(At).Variant["fill"] + "-" + game.GetBlock(At).Variant["side"];

            foreach (var trunk in trunks.Take(4))
            {
                player.ActiveHotbarSlot.Itemstack = trunk;
                Assert.True(game.RightClick(player, At));
                Assert.True(player.ActiveHotbarSlot.Empty);
                fills.Add(FillAndSide());
            }
            // A fifth trunk is refused, and the very same stack stays in hand.
            player.ActiveHotbarSlot.Itemstack = trunks[4];
            Assert.False(game.RightClick(player, At));
            Assert.Same(trunks[4], player.ActiveHotbarSlot.Itemstack);
            Assert.Equal("Trunks: 4/4\nSlot 4: Pine, large, 12 logs\nSlot 3: Oak, medium, 6 logs\n"
                + "Slot 2: Oak, large, 12 logs\nSlot 1: Oak, large, 12 logs\n", game.GetBlockInfo(player, At).ReplaceLineEndings("\n"));
            // Each stored trunk draws two boxes: 4 trunks × 2 × 24 vertices.
            Assert.Equal(4 * 2 * 24, MeshVertices(game.GetBlockEntity(At)));

            // Empty-handed clicks take trunks out in reverse order of insertion, stepping the fill
            // variant back down to empty.
            var popped = new List<ItemStack>();
            for (int i = 0; i < 4; i++)
            {
                player.ActiveHotbarSlot.Itemstack = null;
                game.RightClick(player, At);
                popped.Add(player.ActiveHotbarSlot.Itemstack);
                fills.Add(FillAndSide());
            }
            Assert.Equal(new[] { "1trunk-east", "2trunk-east", "3trunk-east", "full-east", "3trunk-east", "2trunk-east", "1trunk-east", "empty-east" }, fills);
            Assert.Equal(trunks.Take(4).Reverse().Select(t => LogsIn(t).StackSize), popped.Select(t => LogsIn(t).StackSize));
            Assert.Equal("Trunks: 0/4\nSlot 1: empty\nSlot 2: empty\nSlot 3: empty\nSlot 4: empty\n", game.GetBlockInfo(player, At).ReplaceLineEndings("\n"));

            // A trunk block with no wood variant: the wood is read from the logs inside.
            player.ActiveHotbarSlot.Itemstack = new ItemStack(new BlockTreeTrunk { Code = new AssetLocation("loggingmod:treetrunk") });
            // Copies the logs of the first oak trunk. The info line shows "?" for the size that
            // the bare code lacks, and the single trunk draws 2 × 24 vertices.
            player.ActiveHotbarSlot.Itemstack.Attributes["slots"] = trunks[0].Attributes["slots"];
            game.RightClick(player, At);
            Assert.Equal("Slot 1: Oak, ?, 12 logs", game.GetBlockInfo(player, At).ReplaceLineEndings("\n").Split('\n')[1]);
            Assert.Equal(2 * 24, MeshVertices(game.GetBlockEntity(At)));
        }

        [Fact]
        public void ABrokenRackDropsWithItsTrunksAndPlacingItRestoresThem()
        {
            using var game = StartWith("loggingmod:trunkstorage-pine-empty-south");
            var player = Holding(game, null);
            foreach (var trunk in Fell(game, game.GrowTree(new BlockPos(5, 1, 0), "birch", 20, 1)).ToList())
            {
                player.ActiveHotbarSlot.Itemstack = trunk;
                game.RightClick(player, At);
            }
            string info = game.GetBlockInfo(player, At);

            // Breaking the rack spawns it as an item, and placing that item elsewhere must restore
            // the same variant and info. Twenty birch logs make two trunks, hence "2trunk", while
            // the pine wood and the south side come from the original rack.
            game.GetBlock(At).OnBlockBroken(game, At, player);
            var elsewhere = new BlockPos(0, 1, 7);
            game.Place(player, game.SpawnedItems[^1], elsewhere);
            Assert.Equal("trunkstorage-pine-2trunk-south", game.GetBlock(elsewhere).Code.Path);
            Assert.Equal(info, game.GetBlockInfo(player, elsewhere));
        }
    }
}
