using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    /// <summary>
    /// The command set for debug ports: numbering, OBS pins, transport. A user holds only this
    /// interface (the DAL implementation is DalDebugPortCommands), so it lists every public command of
    /// that class.
    /// </summary>
    public interface IDebugPortCommands
    {
        /// <summary>Returns the number of the debug port that serves a device.</summary>
        uint Debugport(LNode device);

        /// <summary>Drives the given OBS pins of a debug port high, low or high-Z.</summary>
        void Drive_obs(PinOperation pinOperation, PNodeDebugPort debugPort, OBSPins pins);

        /// <summary>Disables the transport of a debug port.</summary>
        void TransportDisable(PNodeDebugPort debugPort);

        /// <summary>Returns the last PMode pin value seen on a debug port.</summary>
        BitData GetLastPModeValue(PNodeDebugPort debugPort);

        /// <summary>Enables the transport of a debug port.</summary>
        void TransportEnable(PNodeDebugPort debugPort);

        /// <summary>Disconnects the transport of a debug port.</summary>
        void TransportDisconnect(PNodeDebugPort debugPort);
    }
}
