// Stand-in for the host framework's execution-control common part. It is not the real host: it
// derives the operating mode flags of a simulated thread from its registers and mode flags.
using System;

using Intel.DAL.Services.ExecutionControl;
using Simulation;

namespace Intel.DAL.Services.ExecutionControl.Common
{
    /// <summary>
    /// The operating mode of a simulated thread.
    /// </summary>
    public static class OperatingModes
    {
        /// <summary>
        /// Real mode when CR0.PE is clear, else legacy protected mode (long mode is not
        /// simulated), plus virtual-8086 (EFLAGS.VM), SMM and VMX root/non-root as the thread has them.
        /// </summary>
        public static EOperatingMode Of(SimThread thread)
        {
            EOperatingMode mode = thread.RealMode ? EOperatingMode.Real : EOperatingMode.ProtectedModeProtected | EOperatingMode.Legacy;
            mode |= thread.V8086 ? EOperatingMode.V8086 : 0;
            mode |= thread.InSmm ? EOperatingMode.Smm : 0;
            mode |= thread.VmxMode == SimVmxMode.Root ? EOperatingMode.VMXModeRoot : 0;
            mode |= thread.VmxMode == SimVmxMode.NonRoot ? EOperatingMode.VMXModeNonRoot : 0;
            return mode;
        }
    }
}
