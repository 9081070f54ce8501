// Runs the mod in the stand-in game (stubs/, not the game): starts a server with the mod loaded, grows a tree of
// the given wood and number of logs, fells it with an axe and prints every item that came out; places the first
// trunk, racks the trunks and puts sticks into a stick storage, printing each block info.
using System;
using System.IO;
using System.Linq;
using LoggingMod;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.StandIn;

string wood = args.Length > 0 ? args[0] : "oak";
int logs = args.Length > 1 ? int.Parse(args[1]) : 9;

using var game = new StandInGame(EnumAppSide.Server, Path.Combine(Environment.CurrentDirectory, "ModConfig"),
    typeof(LoggingModSystem).Assembly);
if (game.GetBlock(new AssetLocation($"log-grown-{wood}-ud")) == null)
{
    Console.WriteLine($"The stand-in game has no wood called '{wood}'.");
    return 1;
}

var player = new StandInPlayer();
player.ActiveHotbarSlot.Itemstack = new ItemStack(game.GetItem(new AssetLocation("axe")));
var tree = game.GrowTree(new BlockPos(0, 1, 0), wood, logs, branchyLeaves: 2);
game.PlayerBreakBlock(player, tree[0]);
foreach (var pos in tree.Skip(1)) game.GetBlock(pos).OnBlockBroken(game, pos, player);

Console.WriteLine($"Felled a {logs}-log {wood} tree with 2 branchy leaves with an axe. Out came:");
foreach (var stack in game.SpawnedItems)
{
    var inside = (stack.Attributes["slots"] as ITreeAttribute)?["0"]?.GetValue() as ItemStack;
    Console.WriteLine(stack.Block is BlockTreeTrunk
        ? $"  trunk {stack.Collectible.Code}: {inside?.StackSize ?? 0} x {inside?.Collectible.Code}, {stack.Attributes.GetInt("branchCount")} branches"
        : $"  {stack.StackSize} x {stack.Collectible.Code}");
}

var firstTrunk = game.SpawnedItems.FirstOrDefault(stack => stack.Block is BlockTreeTrunk);
if (firstTrunk != null)
{
    var trunkPos = new BlockPos(3, 1, 0);
    game.Place(player, firstTrunk, trunkPos);
    Console.WriteLine("Placed the first trunk; its block info:");
    Console.Write(game.GetBlockInfo(player, trunkPos));
    game.GetBlock(trunkPos).OnBlockBroken(game, trunkPos, player);
}

var rackPos = new BlockPos(4, 1, 0);
game.SetBlock(game.GetBlock(new AssetLocation("loggingmod:trunkstorage-oak-empty-north")).Id, rackPos);
foreach (var trunk in game.SpawnedItems.Where(stack => stack.Block is BlockTreeTrunk && stack != firstTrunk).ToList())
{
    player.ActiveHotbarSlot.Itemstack = trunk;
    game.RightClick(player, rackPos);
}
Console.WriteLine($"Broke the placed trunk and racked the trunks in {game.GetBlock(rackPos).Code}; its block info:");
Console.Write(game.GetBlockInfo(player, rackPos));

var sticksPos = new BlockPos(5, 1, 0);
game.SetBlock(game.GetBlock(new AssetLocation("loggingmod:stickstorage")).Id, sticksPos);
player.ActiveHotbarSlot.Itemstack = new ItemStack(game.GetItem(new AssetLocation("stick")), 40);
game.RightClick(player, sticksPos);
Console.WriteLine("Put 40 sticks into a stick storage; its block info:");
Console.Write(game.GetBlockInfo(player, sticksPos));
return 0;
