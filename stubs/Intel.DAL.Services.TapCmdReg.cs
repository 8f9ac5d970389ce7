// Stand-in for the host framework's TAP command-register service. It is not the real host: it
// keeps the per-TAP scan setting.
using System;

using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.TapCmdReg
{
    /// <summary>
    /// Groups of pre-scans that stay in force between scans.
    /// </summary>
    public enum StickyScanGroupType
    {
        None,
        ProbeMode,
    }

    /// <summary>
    /// Settings of the command registers of a TAP (or TAP selector).
    /// </summary>
    public interface IServiceTapCmdReg
    {
        /// <summary>Whether every shift to this TAP is verified.</summary>
        bool ForceShiftVerify { get; set; }
    }

    /// <summary>
    /// The stand-in service of a TAP or TAP selector node.
    /// </summary>
    public class ServiceTapCmdReg : IServiceTapCmdReg
    {
        /// <summary>
        /// The service of a TAP or TAP selector.
        /// </summary>
        public ServiceTapCmdReg(PNode tap)
        {
        }

        /// <inheritdoc/>
        public bool ForceShiftVerify { get; set; }
    }
}
