// Stand-in for the host framework's memory-and-address service of a thread. It is not the real
// host: it only keeps the thread's memory-access setting.
using System;

using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.MemAddr
{
    /// <summary>
    /// Memory access settings of a thread.
    /// </summary>
    public interface IServiceMemAddr
    {
        /// <summary>Whether memory reads use the probe's fast path.</summary>
        bool FastReadMemoryEn { get; set; }
    }

    /// <summary>
    /// The stand-in service of a thread; reads of the simulated memory take the same path either way.
    /// </summary>
    public class ServiceMemAddr : IServiceMemAddr
    {
        /// <summary>
        /// The service of a thread.
        /// </summary>
        public ServiceMemAddr(LNodeThread thread)
        {
        }

        /// <inheritdoc/>
        public bool FastReadMemoryEn { get; set; }
    }
}
