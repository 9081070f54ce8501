using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace LoggingMod
{
    /// <summary>
    /// Positions whose next drops are held back, once each, because a felled tree's trunks already hold them.
    /// </summary>
    public static class FellingDropSuppression
    {
        private static readonly HashSet<BlockPos> _positions = new HashSet<BlockPos>();

        /// <summary>Holds back the next drops at each of the positions.</summary>
        public static void MarkRange(IEnumerable<BlockPos> positions)
        {
            foreach (BlockPos pos in positions) _positions.Add(pos.Copy());
        }

        /// <summary>True once for each marked position, then false.</summary>
        public static bool TryConsume(BlockPos pos) => _positions.Remove(pos);
    }
}
