using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    /// <summary>
    /// The command set for cache invalidation. A user holds only this interface (the DAL implementation
    /// is DalCacheCommands), so it lists every public command of that class.
    /// </summary>
    public interface ICacheCommands
    {
        /// <summary>Not supported: use Invd or Wbinvd.</summary>
        void Flush(LNodeThread thread);

        /// <summary>Invalidates the caches without writing them back.</summary>
        void Invd(LNodeThread thread);

        /// <summary>Writes back and invalidates the caches.</summary>
        void Wbinvd(LNodeThread thread);
    }
}
