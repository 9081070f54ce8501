/*
 * Tests NailBindInteraction, a hold-to-bind action. It needs a stack of matching material in the
 * active slot and, optionally, a tool in the left hand. OnStart checks eligibility, OnStep drives
 * a client progress bar, OnCancel removes the bar, and TryComplete takes items on the server once
 * the hold is long enough. A completed bind refuses a new start for a short cooldown. The
 * remaining tests cover SawhorseFrameHelpers: finding the controller block, the filler on either
 * side of it, swapping a two-block structure and choosing a facing.
 */
using System;
using System.Threading;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;
using static LoggingMod.Tests.TestWorld;

namespace LoggingMod.Tests
{
    public class HeldInteractionTests
    {
        /// <summary>
        /// Matches any path starting "plank-" and requires
        /// StandardSawhorseFrameConstants.RequiredPlanks of it. A hammer is needed in the left hand
        /// unless another offhand tool is given, or null for none.
        /// </summary>
        private static NailBindInteraction PlankBind(EnumTool? offhand = EnumTool.Hammer) =>
            new NailBindInteraction(path => path.StartsWith("plank-"), StandardSawhorseFrameConstants.RequiredPlanks, 1f, offhand);

        [Fact]
        public void BindIsEligibleOnlyWithEnoughMaterialAndTheOffhandTool()
        {
            using var game = Start();
            // 36 planks pass and 35 fail, so the required count is 36. The wrong material, an
            // empty left hand or the wrong tool each fail.
            Assert.True(PlankBind().OnStart(Holding(game, "plank-oak", 36, "hammer")));
            Assert.False(PlankBind().OnStart(Holding(game, "plank-oak", 35, "hammer")));
            Assert.False(PlankBind().OnStart(Holding(game, "stick", 36, "hammer")));
            Assert.False(PlankBind().OnStart(Holding(game, "plank-oak", 36)));
            Assert.False(PlankBind().OnStart(Holding(game, "plank-oak", 36, "axe")));
            Assert.True(PlankBind(offhand: null).OnStart(Holding(game, "plank-oak", 36)));
        }

        [Fact]
        public void OnTheClientTheProgressBarFollowsTheHoldAndGoesOnCancelOrWhenNoLongerEligible()
        {
            using var game = Start(EnumAppSide.Client);
            var bars = game.GetModSystem<ModSystemProgressBar>().Bars;
            var player = Holding(game, "plank-oak", 36, "hammer");
            var bind = PlankBind();

            // On the client each step asks to continue and keeps one bar whose progress follows
            // the elapsed seconds.
            Assert.True(bind.OnStep(game, player, 0.25f));
            Assert.True(bind.OnStep(game, player, 0.5f));
            Assert.Equal(0.5f, Assert.Single(bars).Progress);
            // At 1.5 seconds the step returns false and the bar stops at 1.
            Assert.False(bind.OnStep(game, player, 1.5f));
            Assert.Equal(1f, Assert.Single(bars).Progress);
            bind.OnCancel(game);
            Assert.Empty(bars);

            // A new step brings the bar back. Emptying the left hand makes the player ineligible,
            // so the step stops and removes the bar.
            Assert.True(bind.OnStep(game, player, 0.5f));
            player.Entity.LeftHandItemSlot.Itemstack = null;
            Assert.False(bind.OnStep(game, player, 0.6f));
            Assert.Empty(bars);
        }

        [Fact]
        public void BindCompletesOnlyAfterTheHoldTakesItemsOnTheServerOnlyAndRefusesANewStartWithin300Ms()
        {
            using var server = Start();
            using var client = Start(EnumAppSide.Client);
            var player = Holding(server, "plank-oak", 80, "hammer");
            var bind = PlankBind();

            // Half a second is too short, and a client call never completes even at a full second;
            // neither call takes planks.
            Assert.False(bind.TryComplete(server, player, 0.5f));
            Assert.False(bind.TryComplete(client, player, 1f));
            Assert.Equal(80, player.ActiveHotbarSlot.Itemstack.StackSize);

            // At 0.95 seconds the server completes and takes 36 planks, 80 down to 44. Right after
            // that OnStart is refused; after 350 ms, past the 300 ms cooldown, it is allowed
            // again.
            Assert.True(bind.TryComplete(server, player, 0.95f));
            Assert.Equal(44, player.ActiveHotbarSlot.Itemstack.StackSize);
            Assert.False(bind.OnStart(player));
            Thread.Sleep(350);
            Assert.True(bind.OnStart(player));
        }

        [Fact]
        public void SawhorseControllerIsTheClickedBlockOrAMatchingNeighbour()
        {
            using var game = Start();
            var controller = new BlockPos(0, 1, 0);
            game.SetBlock(game.GetBlock(new AssetLocation("log-placed-oak-ud")).Id, controller);

            // The clicked log matches "log-placed" and is its own controller. A click on the empty
            // neighbour at (1,1,0) resolves to the log at (0,1,0). Nothing matches near (5,1,0),
            // so that position comes back unchanged.
            Assert.Equal(controller, SawhorseFrameHelpers.ResolveControllerPos(game, controller, "log-placed"));
            Assert.Equal(controller, SawhorseFrameHelpers.ResolveControllerPos(game, new BlockPos(1, 1, 0), "log-placed"));
            Assert.Equal(new BlockPos(5, 1, 0), SawhorseFrameHelpers.ResolveControllerPos(game, new BlockPos(5, 1, 0), "log-placed"));
        }

        [Theory]
        [InlineData("north", 0, 1)]
        [InlineData("south", 0, -1)]
        [InlineData("east", 1, 0)]
        [InlineData("west", -1, 0)]
        public void SawhorseFillerIsOneBlockForwardOrBackward(string facing, int dx, int dz)
        {
            // For north the forward filler is +1 on z, and for east +1 on x. Backward is always
            // the negated offset.
            var controller = new BlockPos(3, 1, 3);
            Assert.Equal(controller.AddCopy(dx, 0, dz), SawhorseFrameHelpers.GetFillerPosForward(controller, BlockFacing.FromCode(facing)));
            Assert.Equal(controller.AddCopy(-dx, 0, -dz), SawhorseFrameHelpers.GetFillerPosBackward(controller, BlockFacing.FromCode(facing)));
        }

        [Fact]
        public void ReplaceMultiblockLeavesTheReplacementAtTheControllerAndAirAtTheFiller()
        {
            using var game = Start();
            var log = game.GetBlock(new AssetLocation("log-placed-oak-ud"));
            var replacement = game.GetBlock(new AssetLocation("log-placed-pine-ns"));
            BlockPos controller = new BlockPos(0, 1, 0), filler = new BlockPos(0, 1, 1);
            game.SetBlock(log.Id, controller);
            game.SetBlock(log.Id, filler);

            SawhorseFrameHelpers.ReplaceMultiblock(game, new Vintagestory.StandIn.StandInPlayer(), controller, filler, replacement, "sounds/block/planks");

            // After the swap the controller holds the replacement block itself and the filler is
            // air (Id 0).
            Assert.Same(replacement, game.GetBlock(controller));
            Assert.Equal(0, game.GetBlock(filler).Id);
        }

        [Fact]
        public void ResolveFacingTakesTheSideVariantElseFacesThePlayer()
        {
            var player = new Vintagestory.StandIn.StandInPlayer();
            // A yaw of half pi gives WEST when the block has no side variant.
            player.Entity.Pos.Yaw = MathF.PI / 2;
            var sided = new Block { Variant = { ["side"] = "south" } };

            // A "side" variant overrides the player's yaw.
            Assert.Same(BlockFacing.SOUTH, SawhorseFrameHelpers.ResolveFacing(sided, player));
            Assert.Same(BlockFacing.WEST, SawhorseFrameHelpers.ResolveFacing(new Block(), player));
        }
    }
}
