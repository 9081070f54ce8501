// Stand-in for the game's own content, not the game: the axe and the progress bar system.
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class ItemAxe : Item
    {
        /// <summary>The game's own tree search is not rebuilt: it finds nothing, so the mod's own search runs.</summary>
        public Stack<BlockPos> FindTree(IWorldAccessor world, BlockPos startPos, out int resistance, out int woodTier)
        {
            resistance = 0;
            woodTier = 0;
            return new Stack<BlockPos>();
        }
    }

    public interface IProgressBar
    {
        float Progress { get; set; }
    }

    /// <summary>Keeps the bars shown on the client and their progress; nothing is drawn.</summary>
    public class ModSystemProgressBar : ModSystem
    {
        public List<IProgressBar> Bars { get; } = new();

        public IProgressBar AddProgressbar()
        {
            var bar = new ProgressBar();
            Bars.Add(bar);
            return bar;
        }

        public void RemoveProgressbar(IProgressBar bar) => Bars.Remove(bar);

        private class ProgressBar : IProgressBar
        {
            public float Progress { get; set; }
        }
    }
}
