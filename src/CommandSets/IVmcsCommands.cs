using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    /// <summary>
    /// The command set for VMX and VMCS. A user holds only this interface (the DAL implementation is
    /// DalVmcsCommands), so it lists every public command of that class.
    /// </summary>
    public interface IVmcsCommands
    {
        /// <summary>Returns VMX information (vmxmode, vmcsrevision or vmcssize) of every thread.</summary>
        string VmcsinfoAll(string infoKind);

        /// <summary>Returns VMX information (vmxmode, vmcsrevision or vmcssize) of a thread.</summary>
        BitData Vmcsinfo(LNodeThread thread, string infoKind);

        /// <summary>Reads a VMCS pointer of a thread.</summary>
        BitData Vmcsptr(LNodeThread thread, string ptrKind);

        /// <summary>Writes a VMCS pointer of a thread.</summary>
        void Vmcsptr(LNodeThread thread, string ptrKind, ulong newValue);

        /// <summary>Reads VMCS fields by encoding, with an error value per field.</summary>
        void Vmcsread(LNodeThread thread, uint encoding, out BitData data, out BitData error);

        /// <summary>Reads VMCS fields by encoding, with an error value per field.</summary>
        void Vmcsread(LNodeThread thread, uint[] encoding, out BitData[] data, out BitData[] error);

        /// <summary>Writes VMCS fields by encoding, with an error value per field.</summary>
        void Vmcswrite(LNodeThread thread, uint encoding, BitData data, out BitData error);

        /// <summary>Writes VMCS fields by encoding, with an error value per field.</summary>
        void Vmcswrite(LNodeThread thread, uint[] encoding, BitData[] data, out BitData[] error);
    }
}
