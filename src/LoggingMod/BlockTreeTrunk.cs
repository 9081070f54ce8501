using Vintagestory.API.Common;

namespace LoggingMod
{
    /// <summary>
    /// The tree trunk block. Its size variant follows the number of logs it holds.
    /// </summary>
    public class BlockTreeTrunk : Block
    {
        /// <summary>"small" up to 4 logs, "medium" up to 8, "large" above.</summary>
        public static string GetSizeClass(int logCount) =>
            logCount <= 4 ? "small" : logCount <= 8 ? "medium" : "large";
    }
}
