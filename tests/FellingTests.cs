using System.IO;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;
using static LoggingMod.Tests.TestWorld;

namespace LoggingMod.Tests
{
    public class FellingTests
    {
        private static readonly BlockPos Base = new BlockPos(0, 1, 0);

        /// <summary>
        /// The cases fix the size thresholds only at these points: 4 logs is small, 8 is medium and
        /// 9 is large. Any branch gives the "yes" variant.
        /// </summary>
        [Theory]
        [InlineData(4, 0, "small-no")]
        [InlineData(8, 2, "medium-yes")]
        [InlineData(9, 1, "large-yes")]
        public void FellingGivesATrunkHoldingTheTreesLogsAndHoldsBackItsDropsOnce(int logs, int branches, string variant)
        {
            using var game = Start();
            var tree = game.GrowTree(Base, "oak", logs, branches);

            var trunk = Assert.Single(Fell(game, tree));
            Assert.Equal($"loggingmod:treetrunk-oak-{variant}-north", trunk.Collectible.Code.ToString());
            Assert.Equal("log-placed-oak-ud", LogsIn(trunk).Collectible.Code.Path);
            Assert.Equal(logs, LogsIn(trunk).StackSize);
            Assert.Equal(branches, trunk.Attributes.GetInt("branchCount"));
            // Every felled position must be air (Id 0) afterwards.
            Assert.All(tree, pos => Assert.Equal(0, game.GetBlock(pos).Id));

            // Breaking one more log after the fell checks that held-back drops end with the fell:
            // this log's own drop lands at index 1, right after the trunk.
            var log = game.GetBlock(new AssetLocation("log-grown-oak-ud"));
            game.SetBlock(log.Id, tree[0]);
            log.OnBlockBroken(game, tree[0], null);
            Assert.Same(log, game.SpawnedItems[1].Block);
        }

        [Fact]
        public void TooFewLogsOrNoAxeLeavesTheNormalDrops()
        {
            using var game = Start();
            // Three logs are below the default MinLogsForTrunk of 4, so they come back as plain
            // drops.
            Assert.Equal(3 + 5, Fell(game, game.GrowTree(Base, "oak", 3, 1)).Count);
            // With a hammer held, six logs still give plain drops. The count starts from the first
            // tree's 8 items because both Fell calls return the game's accumulating SpawnedItems.
            Assert.Equal(8 + 6 + 5, Fell(game, game.GrowTree(new BlockPos(10, 1, 0), "oak", 6, 1), held: "hammer").Count);
            Assert.DoesNotContain(game.SpawnedItems, stack => stack.Block is BlockTreeTrunk);
        }

        [Fact]
        public void MoreLogsThanATrunkHoldsGiveSeveralTrunksAddingUpToTheTree()
        {
            using var game = Start();
            // 40 logs split into trunks of 12, 12, 12 and 4, since a large trunk holds 12 as the
            // rack test's info shows. Only the first two carry the "yes" branch variant, yet the
            // log and branch counts still add up to the tree's totals.
            var trunks = Fell(game, game.GrowTree(Base, "pine", 40, 2));

            Assert.Equal(new[] { "large-yes", "large-yes", "large-no", "small-no" },
                trunks.Select(t => t.Block.Variant["size"] + "-" + t.Block.Variant["branch"]));
            Assert.Equal(40, trunks.Sum(t => LogsIn(t).StackSize));
            Assert.Equal(2, trunks.Sum(t => t.Attributes.GetInt("branchCount")));
        }

        [Fact]
        public void AWoodWithNoTrunkBlockDropsPlainLogs()
        {
            using var game = Start();
            // Acacia has no trunk block here, so its five logs come back as one stack of grown
            // logs.
            var logs = Assert.Single(Fell(game, game.GrowTree(Base, "acacia", 5, 1)));
            Assert.Equal("log-grown-acacia-ud", logs.Collectible.Code.Path);
            Assert.Equal(5, logs.StackSize);
        }

        [Fact]
        public void TheConfigFileIsWrittenWithTheDefaultsAndAValueInItTakesEffect()
        {
            // A fresh folder means the first start writes loggingmod.json with its defaults.
            // Disposing ends that game before the file is read.
            string folder = Directory.CreateTempSubdirectory().FullName;
            Start(configFolder: folder).Dispose();
            string file = Path.Combine(folder, "loggingmod.json");
            Assert.Contains("\"MinLogsForTrunk\": 4", File.ReadAllText(file));

            // The second start reads the edited file, so a two-log birch, below the default
            // minimum, now yields a small trunk.
            File.WriteAllText(file, "{ \"MinLogsForTrunk\": 2 }");
            using var game = Start(configFolder: folder);
            Assert.Equal("loggingmod:treetrunk-birch-small-no-north",
                Assert.Single(Fell(game, game.GrowTree(Base, "birch", 2, 0))).Collectible.Code.ToString());
        }

        [Fact]
        public void TreeManagerReadsGrownPlainAndSectionLogCodesPreferringTheUprightLog()
        {
            // AssetsFinalize scans game.Blocks, so the extra log codes must be added before it
            // runs.
            using var game = Start();
            foreach (string code in new[] { "log-oak-ns", "log-oak-ud", "log-oak-we", "logsection-large-oak-a-ud" })
                game.Blocks.Add(new Block { Code = new AssetLocation(code) });
            var manager = new TreeManager { Mod = new Mod() };
            manager.AssetsFinalize(game);

            // The wood type is the text between "log-" and the direction, so "grown-oak" keeps its
            // prefix while the section code yields plain "oak". Of the ns, ud and we variants, the
            // upright one is returned.
            Assert.Equal("grown-oak", manager.GetWoodType(new AssetLocation("log-grown-oak-ud")));
            Assert.Equal("oak", manager.GetWoodType(new AssetLocation("log-oak-ns")));
            Assert.Equal("oak", manager.GetWoodType(new AssetLocation("logsection-large-oak-a-ud")));
            Assert.Equal(new AssetLocation("log-oak-ud"), manager.GetUprightLogCode("oak"));
            Assert.False(manager.IsLog(new AssetLocation("leaves-grown-oak")));
        }
    }
}
