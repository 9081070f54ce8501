// Stand-in for the game's API, not the game: the server's API, players and events.
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public interface IServerPlayer : IPlayer { }

    public delegate void BlockBreakDelegate(IServerPlayer byPlayer, BlockSelection blockSel,
        ref float dropQuantityMultiplier, ref EnumHandling handling);

    public interface IServerEventAPI
    {
        /// <summary>Fired when a player breaks a block, before the block is broken.</summary>
        event BlockBreakDelegate BreakBlock;
    }

    public interface ICoreServerAPI : ICoreAPI
    {
        IServerEventAPI Event { get; }
    }
}
