using System;
using System.Collections.Generic;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    /// <summary>
    /// The command set for register-bus (CRB) access. A user holds only this interface (the DAL
    /// implementation is DalCrbCommands), so it lists every public command of that class.
    /// </summary>
    public interface ICrbCommands
    {
        /// <summary>Reads a register-bus register of a device.</summary>
        BitData ReadRegBus(LNode device, string regbusType, List<string> regParmName, List<long> regParmData);

        /// <summary>Writes a register-bus register of a device.</summary>
        void WriteRegBus(LNode device, string regbusType, List<string> regParmName, List<long> regParmData, UInt64 newValue);

        /// <summary>Writes a register-bus register of a device.</summary>
        void WriteRegBus(LNode device, string regbusType, List<string> regParmName, List<long> regParmData, BitData newValue);
    }
}
