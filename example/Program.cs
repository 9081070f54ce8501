// Runs the mod in the stand-in game (stubs/, not the game): starts a server with the mod loaded, grows a tree of
// the given wood and number of logs, fells it with an axe, prints every item that came out and places the first
// trunk, printing its block info.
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
if (firstTrunk == null) return 0;
var trunkPos = new BlockPos(3, 1, 0);
game.Place(player, firstTrunk, trunkPos);
Console.WriteLine("Placed the first trunk; its block info:");
Console.Write(game.GetBlockInfo(player, trunkPos));
return 0;
