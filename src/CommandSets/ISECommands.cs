using Intel.DAL.Builders;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    /// <summary>
    /// The command set for enclave debugging. A user holds only this interface (the DAL implementation
    /// is DalSECommands), so it lists every public command of that class.
    /// </summary>
    public interface ISECommands
    {
        /// <summary>Translates an address to a physical address.</summary>
        TargAddr GetPhysicalAdress(LNodeThread thread, TargAddr addr);

        /// <summary>Reads enclave memory with the debug read instruction.</summary>
        BitData edbgread(LNodeThread thread, Address address);

        /// <summary>Writes enclave memory with the debug write instruction.</summary>
        void edbgwrite(LNodeThread thread, Address address, BitData writeValue);

        /// <summary>Returns the SECS (enclave control structure) at an address.</summary>
        IStateNav get_SECS(LNodeThread thread, Address address);

        /// <summary>Returns the EPCM entry of the enclave page at an address.</summary>
        IStateNav get_EPCM(LNodeThread thread, Address address);

        /// <summary>Returns the TCS (thread control structure) at an address.</summary>
        IStateNav get_TCS(LNodeThread thread, Address address);

        /// <summary>Returns the SSA (state save area) at an address.</summary>
        IStateNav get_SSA(LNodeThread thread, Address address);

        /// <summary>Opts the enclave at an address into debug.</summary>
        void set_debugoptin(LNodeThread thread, Address address);
    }
}
