/*
 * Tests the placed tree trunk block entity and its TreeTrunkInventory. It checks the info the
 * trunk shows and that logs and branches survive saving, loading, breaking and placing again. It
 * also checks the inventory's TakeAll, DecrementOne, TrySetLogs and WoodType.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Xunit;
using static LoggingMod.Tests.TestWorld;

namespace LoggingMod.Tests
{
    public class TreeTrunkTests
    {
        private static readonly BlockPos At = new BlockPos(4, 1, 4);

        [Fact]
        public void APlacedTrunkShowsItsWoodLogsAndBranches()
        {
            using var game = Start();
            var player = Holding(game, null);
            // Index 0 is this oak's only trunk.
            game.Place(player, Fell(game, game.GrowTree(new BlockPos(0, 1, 0), "oak", 7, 2))[0], At);
            Assert.Equal("Wood: Oak\nLogs: 7\nBranches: 2\n", game.GetBlockInfo(player, At).ReplaceLineEndings("\n"));

            // Index 1 is used because the spawned list still holds the oak trunk at 0. With no
            // branches, the Branches line is left out.
            game.Place(player, Fell(game, game.GrowTree(new BlockPos(8, 1, 0), "pine", 5, 0))[1], At);
            Assert.Equal("Wood: Pine\nLogs: 5\n", game.GetBlockInfo(player, At).ReplaceLineEndings("\n"));
        }

        [Fact]
        public void APlacedTrunkKeepsItsContentsThroughSavingAndThroughBreakingAndPlacingAgain()
        {
            using var game = Start();
            var player = Holding(game, null);
            game.Place(player, Fell(game, game.GrowTree(new BlockPos(0, 1, 0), "birch", 6, 1))[0], At);
            string info = game.GetBlockInfo(player, At);

            // Round-trips the entity through a TreeAttribute into a fresh BETreeTrunk to check
            // that the log and branch counts survive.
            var saved = new TreeAttribute();
            game.GetBlockEntity(At).ToTreeAttributes(saved);
            var loaded = new BETreeTrunk();
            loaded.FromTreeAttributes(saved, game);
            Assert.Equal(6, loaded.Inventory.LogCount);
            Assert.Equal(1, loaded.BranchCount);

            // Breaking drops the trunk as the latest spawned item, and placing it elsewhere must
            // give identical info.
            game.GetBlock(At).OnBlockBroken(game, At, player);
            var dropped = game.SpawnedItems[^1];
            Assert.Equal(6, LogsIn(dropped).StackSize);
            game.Place(player, dropped, new BlockPos(9, 1, 9));
            Assert.Equal(info, game.GetBlockInfo(player, new BlockPos(9, 1, 9)));
        }

        [Fact]
        public void TakeAllScalesByTheRecoveryRateNeverBelowOneAndEmptiesTheTrunk()
        {
            using var game = Start();
            var trunk = new TreeTrunkInventory(game, null);
            Assert.True(trunk.TrySetLogs("oak", 7));
            // At rate 0.5, seven logs give 3.5, which comes out as 4. TakeAll then leaves the
            // trunk empty, and a second call returns null.
            LoggingConfig.Current.LogRecoveryRate = 0.5f;
            Assert.Equal(4, trunk.TakeAll().StackSize);
            Assert.True(trunk.Empty);
            Assert.Null(trunk.TakeAll());

            trunk.TrySetLogs("oak", 1);
            // 1 × 0.1 is 0.1, yet one log comes back, because the result never drops below one.
            LoggingConfig.Current.LogRecoveryRate = 0.1f;
            Assert.Equal(1, trunk.TakeAll().StackSize);
            // Restores the default config, since Current is static and shared with later tests.
            LoggingConfig.Current = new LoggingConfig();
        }

        [Fact]
        public void DecrementOneEmptiesTheTrunkAtTheLastLog()
        {
            using var game = Start();
            var trunk = new TreeTrunkInventory(game, null);
            trunk.TrySetLogs("pine", 2);
            trunk.DecrementOne();
            Assert.Equal(1, trunk.LogCount);
            trunk.DecrementOne();
            Assert.True(trunk.Empty);
            Assert.Equal(0, trunk.LogCount);
        }

        [Fact]
        public void TrySetLogsFallsBackThroughItsNamesAndWoodTypeReadsPlacedAndPlainLogs()
        {
            using var game = Start();
            // Id is the list's count before the add, which is the index where the block lands.
            game.Blocks.Add(new Block { Code = new AssetLocation("log-plain-ud"), Id = game.Blocks.Count });
            var trunk = new TreeTrunkInventory(game, null);

            // "grown-oak" resolves to the grown oak log, and the wood type reads back as given.
            Assert.True(trunk.TrySetLogs("grown-oak", 3));
            Assert.Equal("log-grown-oak-ud", trunk[0].Itemstack.Block.Code.Path);
            Assert.Equal("grown-oak", trunk.WoodType);
            Assert.True(trunk.TrySetLogs("oak", 3));
            Assert.Equal("oak", trunk.WoodType);
            Assert.False(trunk.TrySetLogs("teak", 3));

            // WoodType is read from the stack's code, so a "log-plain-ud" block gives "plain".
            trunk[0].Itemstack = new ItemStack(game.Blocks[^1]);
            Assert.Equal("plain", trunk.WoodType);
        }
    }
}
