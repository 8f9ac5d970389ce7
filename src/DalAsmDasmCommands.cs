using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.AsmDasm;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.ExecutionControl;
using Intel.DAL.Builders;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    /// <summary>
    /// Assembles instructions into target memory and disassembles memory into a listing of address,
    /// opcode hex and text, choosing the instruction type from the thread's operating mode.
    /// </summary>
    public class DalAsmDasmCommands : MarshalByRefObject, IAsmDasmCommands
    {
        private readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(DalAsmDasmCommands));
        /// <summary>
        /// Upper bound on bytes per instruction; sets the minimum read for disassembly, the
        /// per-instruction span Dasm assumes, and the opcode column width of 32 hex characters.
        /// </summary>
        private const int MAX_OPCODES_PER_INSTRUCTION = 16;

        /// <summary>
        /// See comments on cmdlib method.
        /// </summary>
        public static bool IsInstruction(string value)
        {
            bool result = false;

            // Null or empty input is never an instruction.
            if (!string.IsNullOrEmpty(value))
            {
                // all asm instructions start with a letter
                result = char.IsLetter(value[0]);
            }

            return result;
        }

        /// <summary>
        /// Doesn't really format, just quotes them.
        /// </summary>
        private static string _FormatInstructions(object[] args)
        {
            // Joins each argument as a quoted item, for example "nop", "ret"; an empty argument
            // array yields an empty string.
            string result = "";

            foreach (object s in args)
            {
                if (!string.IsNullOrEmpty(result))
                {
                    result += ", ";
                }

                result += string.Format("\"{0}\"", s);
            }

            return result;
        }

        public DalAsmDasmCommands(ICmdLibControl control)
        {
            _control = control;
        }

        private ICmdLibControl _control;

        /// <summary>
        /// Starts from the control's assembly mode, or 64-bit when the control is not a DalControl;
        /// physical and linear addresses keep that type, any other address type is refined by the
        /// operating mode.
        /// </summary>
        private EInstrType _GetInstrType(LNodeThread thread, EAddressType addressType)
        {
            _log.DebugFormat("_GetInstrType(thread = '{0}', addressType = {1}) in", thread.Name, addressType);
            DalControl dalControl = _control as DalControl;
            EInstrType instrType = dalControl != null ? dalControl.GetAsmModeAsType(thread) : EInstrType.eBIT64;

            if (addressType != EAddressType.ePhysical && addressType != EAddressType.eLin)
            {
                // When the control is not a DalControl a temporary one built with null is used
                // here only to read the mode.
                EOperatingMode operatingMode = (_control as DalControl ?? new DalControl(null)).GetOperatingMode(thread);
                _log.DebugFormat("_GetInstrType(): operating mode: {0}", operatingMode);

                // SMM is tested first, so it wins over legacy, real and V8086 bits set at the same
                // time.
                if ((operatingMode & EOperatingMode.Smm) == EOperatingMode.Smm)
                {
                    instrType = EInstrType.eSMM;
                }
                else if ((operatingMode & EOperatingMode.Legacy) == EOperatingMode.Legacy)
                {
                    // Legacy mode: if bit 0 of csar is set, then we're in
                    // 16 bit mode (eLEGACY16) otherwise 32 bit mode (eLEGACY32)
                    string csarReg = "csar.d";
                    // Without a DalControl no register can be read, so legacy mode falls back to
                    // 32-bit.
                    BitData reg = dalControl != null ? dalControl.GetRegister(thread, csarReg) : null;

                    if (reg != null && reg.IsBitOn(0))
                    {
                        instrType = EInstrType.eLEGACY16;
                    }
                    else
                    {
                        instrType = EInstrType.eLEGACY32;
                    }
                }
                else if ((operatingMode & EOperatingMode.Real) == EOperatingMode.Real ||
                         (operatingMode & EOperatingMode.V8086) == EOperatingMode.V8086)
                {
                    instrType = EInstrType.eLEGACY16;
                }
            }

            _log.DebugFormat("_GetInstrType() out: value = {0}", instrType);
            return instrType;
        }

        /// <summary>
        /// Offset is in bytes and read as bits, so byteOffset 3 starts at bit 24; each byte becomes
        /// two lowercase hex digits, for example 0x0f then 0x05 gives "0f05".
        /// </summary>
        public static string FormatOpcodes(BitData data, uint byteOffset, uint numOpcodes)
        {
            byte[] bytes = data.ReadByteArray((int)byteOffset * 8, (int)numOpcodes);

            StringBuilder builder = new StringBuilder();

            foreach (byte bite in bytes)
            {
                builder.AppendFormat("{0:x2}", bite);
            }

            return builder.ToString();
        }

        // base class API methods (cmdlib)

        /// <summary>
        /// Assembles the specified string into opcode; writes it to memory.
        /// </summary>
        public virtual void Asm(LNodeThread thread, Address address, string[] instructions)
        {
            if (thread == null)
            {
                throw new ArgumentNullException("thread");
            }

            if ((instructions == null) || (instructions.Length < 1))
            {
                throw new ArgumentException("Must specify at least one instruction to assemble.");
            }

            // get mode of the thread (csr or regfile - trusted) for character mode
            var asmDasm = thread.GetService<Intel.DAL.Services.AsmDasm.IServiceAsmDasm>();

            // With no target address the instruction type is chosen as if the address were
            // virtual.
            EAddressType addressType = EAddressType.eVirtual;
            if (address.TargetAddress != null)
            {
                addressType = address.TargetAddress.AddressType;
            }

            EInstrType instrType = _GetInstrType(thread, addressType);

            var instructionsList = new List<string>();
            instructionsList.AddRange(instructions);

            var bits = asmDasm.Assemble(instrType, instructionsList);

            // Nothing is written when assembly yields no bits.
            if (bits.BitSize > 0)
            {
                var mem = new MemoryAccess(_control);
                // A partial byte counts as a whole one, so 17 bits write 3 bytes.
                uint sizeInBytes = (uint)(bits.BitSize + 7) / 8u;  // rounds up
                mem.WriteMemory(thread, address, 1, sizeInBytes, bits);
            }
        }

        /// <summary>
        /// Asmto will assemble an arbitrary number of instructions from the
        /// start address until we reach the end of the provided address range.
        /// </summary>
        public virtual void Asmto(LNodeThread thread, Address address,
                                        Address toAddress, string[] instructions)
        {
            if (thread == null)
            {
                throw new ArgumentNullException("thread");
            }

            if ((instructions == null) || (instructions.Length < 1))
            {
                throw new ArgumentException("Must specify at least one instruction to assemble.");
            }

            if (_log.IsDebugEnabled)
            {
                StringBuilder instrListBuilder = new StringBuilder();
                int index = 0;

                foreach (string instr in instructions)
                {
                    if (index > 0)
                    {
                        instrListBuilder.Append(", ");
                    }

                    instrListBuilder.Append(instr);
                    index++;
                }

                _log.DebugFormat("Asmto(thread = '{0}', address = {1}, toAddress = {2}, instructions = [{3}]) in", thread.Name, address, toAddress, instrListBuilder);
            }

            var asmDasm = thread.GetService<Intel.DAL.Services.AsmDasm.IServiceAsmDasm>();
            var instructionsList = new List<string>();
            // Only the first instruction is used; later entries are ignored.
            instructionsList.Add(instructions[0]);

            // get mode of the thread (csr or regfile - trusted) for character mode
            EAddressType addressType = EAddressType.eVirtual;
            if (address.TargetAddress != null)
            {
                addressType = address.TargetAddress.AddressType;
            }

            EInstrType instrType = _GetInstrType(thread, addressType);

            var asmBits = new BitData();
            MemoryAccess mem = new MemoryAccess(_control);

            // Both ends are resolved before comparing so the check uses the translated offsets.
            TargAddr startTa = mem.ResolveToAddress(thread, address, true);
            ulong start = startTa.Offset;
            ulong end = mem.ResolveToAddress(thread, toAddress, true).Offset;

            if (start > end)
            {
                throw new CommandsErrorException(
                    string.Format("The 'start' address {0} is greater than 'end' address {1}",
                                  address, toAddress));
            }

            // assemble the instruction using the provided instruction type
            var bits = asmDasm.Assemble(instrType, instructionsList);

            _log.DebugFormat("Asmto(): assembled data for '{0}': {1}", instructionsList[0], bits);

            // then loop, storing bits.BitSize in mem as we process incrementally until we reach toAddress 
            uint size = (uint)(bits.BitSize + 7) / 8;

            // Only whole copies that end at or before the end offset are placed; with start
            // 0x1000, end 0x1008 and a 3-byte instruction two copies fit, filling 0x1000 to
            // 0x1005. An empty assembly places none.
            for (ulong addr = start; size > 0 && addr + size <= end; addr += size)
            {
                asmBits.Append(bits);
            }

            // A range too short for one copy, or an empty assembly, writes nothing and only warns.
            if (asmBits.BitSize > 0)
            {
                _log.DebugFormat("Asmto(): total data to write to memory: {0}", asmBits);
                // All copies go out in a single write starting at the resolved start address.
                mem.WriteMemory(thread, startTa, size, asmBits);
            }
            else
            {
                // The asm is not meant to write anything into memory, just warn the user about this
                string warning = "No Data to write to  memory after calculation!";
                _log.DebugFormat("Asmto(): " + warning);
                Console.WriteLine("Warning: " + warning);
            }

            _log.Debug("Asmto() out");
        }

        /// <summary>
        /// Asmto will assemble the given number of total instructions from the memory address 
        /// provided. Asmto starts at the very first instruction. The total bits are calculated
        /// by multiplying the number of instructions and the size of the instruction bits.
        /// </summary>
        public virtual void Asmto(LNodeThread thread, Address address,
                                        uint numInstructions, string[] instructions)
        {
            if (thread == null)
            {
                throw new ArgumentNullException("thread");
            }

            if ((instructions == null) || (instructions.Length < 1))
            {
                throw new ArgumentException("Must specify at least one instruction to assemble.");
            }

            var asmDasm = thread.GetService<Intel.DAL.Services.AsmDasm.IServiceAsmDasm>();
            var instructionsList = new List<string>();
            // Only the first instruction is repeated; later entries are ignored.
            instructionsList.Add(instructions[0]);

            // get mode of the thread (csr or regfile - trusted) for character mode
            EAddressType addressType = EAddressType.eVirtual;
            if (address.TargetAddress != null)
            {
                addressType = address.TargetAddress.AddressType;
            }

            EInstrType instrType = _GetInstrType(thread, addressType);

            // assemble the instruction using the provided instruction type
            var bits = asmDasm.Assemble(instrType, instructionsList);

            // we need to combine the bitdata together and then
            // call it with a single memory write.  
            var toBitData = new BitData();

            // Zero instructions builds no data, so nothing is written.
            for (uint ii = 0; ii < numInstructions; ++ii)
            {
                toBitData.Append(bits);
            }

            if (toBitData.BitSize > 0)
            {
                var mem = new MemoryAccess(_control);
                uint size = (uint)(toBitData.BitSize + 7) / 8;  // rounds up
                mem.WriteMemory(thread, address, 1, size, toBitData);
            }
        }

        /// <summary>
        /// Disassembles the given range for the given l-thread and returns the listing
        /// </summary>
        private string _Disassemble(LNodeThread thread, TargAddr fromAddress, TargAddr toAddress, uint numInstructions)
        {
            //NOTE: both addresses are expected to have the same address type

            _log.DebugFormat("_Disassemble(thread = '{0}', fromAddress = {1}, toAddress = {2}, numInstructions = {3}) in", thread.Name, fromAddress, toAddress, numInstructions);
            EInstrType instrType = _GetInstrType(thread, fromAddress.AddressType);
            _log.DebugFormat("_Disassemble(): instrType is '{0}'", instrType);

            // The check runs after the instruction type is resolved, so that lookup happens even
            // for a rejected range.
            if (fromAddress.Offset > toAddress.Offset)
            {
                throw new CommandsErrorException(
                    string.Format("The 'from' address 0x{0:x16} is greater than 'to' address 0x{1:x16}",
                                  fromAddress, toAddress));
            }

            // toAddress can be concidered as an end of the disassembled data
            uint bytesToRead = (uint)(toAddress.Offset - fromAddress.Offset);
            // At least one maximum-length instruction is always read, so a short or empty range
            // can still decode its first instruction.
            if (bytesToRead < MAX_OPCODES_PER_INSTRUCTION)
            {
                bytesToRead = MAX_OPCODES_PER_INSTRUCTION;
            }
            _log.DebugFormat("_Disassemble(): bytes to read for disassembly: {0}", bytesToRead);
            var mem = new MemoryAccess(_control);

            // Code fetch beyond TOM will throw exception from memory services. Adjust end address if we're crossing TOM.
            var tom = mem.MemoryCeiling(thread, fromAddress);

            if (tom != null)
            {
                // Distance from the start to the memory ceiling; reads are capped near it because
                // fetching past it makes the memory services throw.
                uint bytesToTom = (uint)(tom.Offset - fromAddress.Offset);

                if (bytesToRead >= bytesToTom)
                {
                    _log.DebugFormat("_Disassemble(): remaining bytes from TOM: {0}", bytesToTom);
                    // Near the ceiling the read is still one maximum instruction, and otherwise an
                    // extra maximum instruction is added past the distance so the last instruction
                    // before the ceiling can decode.
                    if (bytesToTom <= MAX_OPCODES_PER_INSTRUCTION)
                    {
                        bytesToRead = MAX_OPCODES_PER_INSTRUCTION;
                    }
                    else
                    {
                        bytesToRead = bytesToTom + MAX_OPCODES_PER_INSTRUCTION;
                    }
                    // Decoding then stops at the ceiling instead of the requested end.
                    toAddress = tom;
                }
            }
            uint bitsToSkip = 0;
            var data = mem.ReadMemory(thread, fromAddress, bytesToRead, bitsToSkip);
            _log.DebugFormat("_Disassemble() data to disassemble: {0}", data);
            var service = thread.GetService<Intel.DAL.Services.AsmDasm.IServiceAsmDasm>();

            var resultBuilder = new StringBuilder();
            uint bytePos = 0;  // byte pos of instruction in data (off end of prev)
            uint instrNo = 0;
            TargAddr instrAddr = fromAddress;  // address of instruction

            // An instruction is decoded only if it starts before the end offset, even if its bytes
            // run past it.
            while (instrAddr.Offset < toAddress.Offset)
            {
                uint prevBytePos = bytePos;

                // The decoder advances bytePos past the decoded instruction; the difference gives
                // its length.
                string pretty = service.Disassemble(instrType, data, ref bytePos, (long)instrAddr.Offset);

                // Check if a full instruction length is not present in memory.
                // Instead of throwing an exception we provide a valid (possibly trimmed) disassembly to the user.
                if (pretty == null)
                {
                    resultBuilder.Append("\nWarning: an instruction could not be decoded since part of its data is located in another page not present in memory.");
                    break;
                }

                resultBuilder.AppendFormat("{0:20}  ", instrAddr);

                uint numOpcodes = bytePos - prevBytePos;
                string opcodes = FormatOpcodes(data, prevBytePos, numOpcodes);
                resultBuilder.AppendFormat("{0,-" + (MAX_OPCODES_PER_INSTRUCTION * 2).ToString() + "}", opcodes);  // string representation of up to 16 bytes

                resultBuilder.AppendFormat("  {0}\n", pretty);
                instrNo++;

                // A count of 0 means no limit, so only the end address stops the loop.
                if (numInstructions > 0 && instrNo >= numInstructions)
                {
                    break;  // done
                }

                // The displayed address advances by the decoded length so it stays in step with
                // bytePos.
                instrAddr.Offset += numOpcodes;
            }

            _log.DebugFormat("_Disassemble() out: data ={0}{1}", Environment.NewLine, resultBuilder);

            return resultBuilder.ToString();
        }

        /// <summary>
        /// This version disassembles one instruction starting at address specified by 'address' parameter
        /// </summary>
        public virtual string Dasm(LNodeThread thread, Address address)
        {
            if (thread == null)
            {
                throw new ArgumentNullException("thread");
            }

            var service = thread.GetService<Intel.DAL.Services.AsmDasm.IServiceAsmDasm>();

            uint numInstructions = 1;

            MemoryAccess mem = new MemoryAccess(_control);
            TargAddr addr1 = mem.ResolveToAddress(thread, address, true);

            // The end is set one maximum instruction past the start so one instruction always
            // fits; the count of 1 stops after it.
            TargAddr addr2 = new TargAddr1FldCodeVirtual(addr1.Offset + numInstructions * MAX_OPCODES_PER_INSTRUCTION);

            return _Disassemble(thread, addr1, addr2, numInstructions);
        }

        /// <summary>
        /// This version disasm all instructions starting from given address
        /// </summary>
        public virtual string Dasm(LNodeThread thread, Address address,
                                    Address toAddress)
        {
            if (thread == null)
            {
                throw new ArgumentNullException("thread");
            }

            MemoryAccess mem = new MemoryAccess(_control);
            TargAddr addr1 = mem.ResolveToAddress(thread, address, true);
            TargAddr addr2 = mem.ResolveToAddress(thread, toAddress, true);

            // Passing 0 lists every instruction that starts before the end address.
            return _Disassemble(thread, addr1, addr2, 0);
        }

        /// <summary>
        /// This version disasm number instructions starting from given address
        /// </summary>
        public virtual string Dasm(LNodeThread thread, Address address,
                                    uint numInstructions)
        {
            if (thread == null)
            {
                throw new ArgumentNullException("thread");
            }

            MemoryAccess mem = new MemoryAccess(_control);
            TargAddr addr1 = mem.ResolveToAddress(thread, address, true);
            // Allows the maximum length per instruction, for example 3 instructions from 0x1000
            // ends at 0x1030; the count stops decoding earlier when instructions are shorter.
            TargAddr addr2 = new TargAddr1FldCodeVirtual(addr1.Offset + numInstructions * MAX_OPCODES_PER_INSTRUCTION);

            return _Disassemble(thread, addr1, addr2, numInstructions);
        }
    }
}
