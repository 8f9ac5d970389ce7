using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    /// <summary>
    /// The command set for assembling into and disassembling from memory. A user holds only this
    /// interface (the DAL implementation is DalAsmDasmCommands), so it lists every public command of
    /// that class.
    /// </summary>
    public interface IAsmDasmCommands
    {
        /// <summary>Assembles instructions into memory at an address.</summary>
        void Asm(LNodeThread thread, Address address, string[] instructions);

        /// <summary>Assembles instructions repeatedly from an address, up to an end address or for a number of instructions.</summary>
        void Asmto(LNodeThread thread, Address address, Address toAddress, string[] instructions);

        /// <summary>Assembles instructions repeatedly from an address, up to an end address or for a number of instructions.</summary>
        void Asmto(LNodeThread thread, Address address, uint numInstructions, string[] instructions);

        /// <summary>Disassembles one instruction, up to an end address, or a number of instructions.</summary>
        string Dasm(LNodeThread thread, Address address);

        /// <summary>Disassembles one instruction, up to an end address, or a number of instructions.</summary>
        string Dasm(LNodeThread thread, Address address, Address toAddress);

        /// <summary>Disassembles one instruction, up to an end address, or a number of instructions.</summary>
        string Dasm(LNodeThread thread, Address address, uint numInstructions);
    }
}
