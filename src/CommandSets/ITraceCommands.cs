using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    /// <summary>
    /// The command set for trace port calibration. A user holds only this interface (the DAL
    /// implementation is DalTraceCommands), so it lists every public command of that class.
    /// </summary>
    public interface ITraceCommands
    {
        /// <summary>Calibrates a debug port interface (OBS, JTAG or I2C) of a device; true when done.</summary>
        [SignalsEvent("ConfigChange")]
        bool Calibrate(Node deviceNode, string portType);
    }
}
