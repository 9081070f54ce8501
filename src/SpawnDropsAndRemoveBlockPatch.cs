using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

/// <summary>
/// Patches Block.SpawnDropsAndRemoveBlock to respect the block-drop suppression system
/// used by Tree Felling and other block-breaking mechanics.
///
/// This Prefix checks FellingDropSuppression.TryConsume before running, so any
/// position registered for suppressed drops will have its block removed silently.
///
/// The prefix is skipped (returns true) when the position is not suppressed, meaning
/// normal block breaking is completely unaffected.
/// </summary>
[HarmonyPatch(typeof(Block), nameof(Block.SpawnDropsAndRemoveBlock))]
public static class SpawnDropsAndRemoveBlockPatch
{
    /// <summary>
    /// Prefix: if the position is in the suppression set, skip drop spawning and
    /// directly set the block to air. Otherwise let vanilla handle it.
    /// </summary>
    public static bool Prefix(
        Block __instance,
        IWorldAccessor world,
        BlockPos pos,
        IPlayer byPlayer,
        float dropQuantityMultiplier)
    {
        // Not suppressed — run vanilla path normally.
        if (!LoggingMod.FellingDropSuppression.TryConsume(pos))
            return true;

        // Position is suppressed — remove the block without spawning any drops.
        // Still call OnBlockBroken on any block entity, but suppress the item drops themselves.
        if (__instance.EntityClass != null)
        {
            // The block entity is fetched before the block is set to air, because after the
            // exchange it no longer exists at this position.
            var be = world.BlockAccessor.GetBlockEntity(pos);
            be?.OnBlockBroken(byPlayer);
        }

        // Play block-broken particles and sound for the visual/audio feedback,
        // then set the block to air directly — bypassing GetDrops and item spawning.
        if (world.Side == EnumAppSide.Server && (byPlayer == null || byPlayer.WorldData.CurrentGameMode != EnumGameMode.Creative))
        {
            // The break sound plays only on the server and never for creative players; particles
            // below run on either side.
            if (__instance.Sounds != null)
                world.PlaySoundAt(__instance.Sounds.GetBreakSound(byPlayer), pos, 0.0, byPlayer);
        }

        __instance.SpawnBlockBrokenParticles(pos, byPlayer);
        // Block id 0 is air; setting it directly bypasses GetDrops, so nothing is spawned.
        world.BlockAccessor.SetBlock(0, pos); // 0 = AIR

        // Returning false makes Harmony skip the original method, and TryConsume has already
        // removed the position so it applies once.
        return false; // Skip vanilla SpawnDropsAndRemoveBlock entirely
    }
}
