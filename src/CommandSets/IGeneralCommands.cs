using System;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    /// <summary>
    /// The command set for memory, registers, MSRs, CPUID, I/O ports, pins, resets, status and waits. A
    /// user holds only this interface (the DAL implementation is DalGeneralCommands), so it lists every
    /// public command of that class.
    /// </summary>
    public interface IGeneralCommands
    {
        /// <summary>Reads or writes a bit field (offset, size) of a thread's register.</summary>
        BitData Bits(LNodeThread thread, string register, UInt32 offset, UInt32 size);

        /// <summary>Reads or writes a bit field (offset, size) of a thread's register.</summary>
        void Bits(LNodeThread thread, string register, UInt32 offset, UInt32 size, UInt64 newValue);

        /// <summary>Reads or writes a bit field (offset, size) of a thread's register.</summary>
        void Bits(LNodeThread thread, string register, UInt32 offset, UInt32 size, BitData newValue);

        /// <summary>Returns a bit field (offset, size) of a value.</summary>
        BitData Bits(UInt64 value, uint offset, uint size);

        /// <summary>Returns a bit field (offset, size) of a value.</summary>
        BitData Bits(BitData value, uint offset, uint size);

        /// <summary>Returns a value with a bit field (offset, size) replaced.</summary>
        BitData Bits(UInt64 value, UInt32 offset, UInt32 size, UInt64 newValue);

        /// <summary>Replaces a bit field (offset, size) of a value in place.</summary>
        void Bits(BitData value, UInt32 offset, UInt32 size, UInt64 newValue);

        /// <summary>Replaces a bit field (offset, size) of a value in place.</summary>
        void Bits(BitData value, UInt32 offset, UInt32 size, BitData newValue);

        /// <summary>Runs CPUID on the thread (leaf 1, or the given leaf and subleaf) and returns EAX.</summary>
        BitData Cpuid_eax(LNodeThread thread);

        /// <summary>Runs CPUID on the thread (leaf 1, or the given leaf and subleaf) and returns EAX.</summary>
        BitData Cpuid_eax(LNodeThread thread, UInt32 eax, UInt32? ecx);

        /// <summary>Runs CPUID on the thread (leaf 1, or the given leaf and subleaf) and returns EBX.</summary>
        BitData Cpuid_ebx(LNodeThread thread);

        /// <summary>Runs CPUID on the thread (leaf 1, or the given leaf and subleaf) and returns EBX.</summary>
        BitData Cpuid_ebx(LNodeThread thread, UInt32 eax, UInt32? ecx);

        /// <summary>Runs CPUID on the thread (leaf 1, or the given leaf and subleaf) and returns ECX.</summary>
        BitData Cpuid_ecx(LNodeThread thread);

        /// <summary>Runs CPUID on the thread (leaf 1, or the given leaf and subleaf) and returns ECX.</summary>
        BitData Cpuid_ecx(LNodeThread thread, UInt32 eax, UInt32? ecx);

        /// <summary>Runs CPUID on the thread (leaf 1, or the given leaf and subleaf) and returns EDX.</summary>
        BitData Cpuid_edx(LNodeThread thread);

        /// <summary>Runs CPUID on the thread (leaf 1, or the given leaf and subleaf) and returns EDX.</summary>
        BitData Cpuid_edx(LNodeThread thread, UInt32 eax, UInt32? ecx);

        /// <summary>Reads or writes a 32-bit I/O port.</summary>
        BitData Dport(LNodeThread thread, UInt32 portNumber);

        /// <summary>Reads or writes a 32-bit I/O port.</summary>
        void Dport(LNodeThread thread, UInt32 portNumber, UInt32 newValue);

        /// <summary>Reads or writes a 32-bit I/O port.</summary>
        void Dport(LNodeThread thread, UInt32 portNumber, BitData newValue);

        /// <summary>Shows a register (with its fields) or a state node of a device.</summary>
        string Display(TargetTopology.Node device, string registerNameOrSNL);

        /// <summary>Reads the IDCODE of a JTAG device.</summary>
        string Idcode(LNode device);

        /// <summary>Tells or sets whether the PwrGood pin of a debug port is forced asserted.</summary>
        bool Ignorepowergood(PNodeDebugPort debugPort);

        /// <summary>Tells or sets whether the PwrGood pin of a debug port is forced asserted.</summary>
        void Ignorepowergood(PNodeDebugPort debugPort, bool doIgnore);

        /// <summary>Tells or sets whether the Reset pin of a debug port is forced asserted.</summary>
        bool Ignoreresetdetection(PNodeDebugPort debugPort);

        /// <summary>Tells or sets whether the Reset pin of a debug port is forced asserted.</summary>
        void Ignoreresetdetection(PNodeDebugPort debugPort, bool doIgnore);

        /// <summary>Reads or writes one memory unit of dataSize bytes.</summary>
        BitData Mem(LNodeThread thread, Address address, UInt32 dataSize);

        /// <summary>Reads or writes one memory unit of dataSize bytes.</summary>
        void Mem(LNodeThread thread, Address address, UInt32 dataSize, UInt64 newValue);

        /// <summary>Reads or writes one memory unit of dataSize bytes.</summary>
        void Mem(LNodeThread thread, Address address, UInt32 dataSize, BitData newValue);

        /// <summary>Reads or writes a block of memory, given by a unit count or an end address.</summary>
        BitData Memblock(LNodeThread thread, Address address, UInt32 count, UInt32 dataSize);

        /// <summary>Reads or writes a block of memory, given by a unit count or an end address.</summary>
        BitData Memblock(LNodeThread thread, Address address, Address toaddress, UInt32 dataSize);

        /// <summary>Reads or writes a block of memory, given by a unit count or an end address.</summary>
        void Memblock(LNodeThread thread, Address address, UInt32 count, UInt32 dataSize, ulong[] values);

        /// <summary>Reads or writes a block of memory, given by a unit count or an end address.</summary>
        void Memblock(LNodeThread thread, Address address, UInt32 count, UInt32 dataSize, BitData values);

        /// <summary>Reads or writes a block of memory, given by a unit count or an end address.</summary>
        void Memblock(LNodeThread thread, Address address, Address toaddress, UInt32 dataSize, ulong[] values);

        /// <summary>Reads or writes a block of memory, given by a unit count or an end address.</summary>
        void Memblock(LNodeThread thread, Address address, Address toaddress, UInt32 dataSize, BitData values);

        /// <summary>Returns a hex (and ASCII) dump of a block of memory.</summary>
        string Memdump(LNodeThread thread, Address address, UInt32 count, UInt32 dataSize);

        /// <summary>Returns a hex (and ASCII) dump of a block of memory.</summary>
        string Memdump(LNodeThread thread, Address address, Address toaddress, UInt32 dataSize);

        /// <summary>Loads a file into memory at an address (whole file, up to an end address, or a length).</summary>
        void Memload(LNodeThread thread, string filename, Address address);

        /// <summary>Loads a file into memory at an address (whole file, up to an end address, or a length).</summary>
        void Memload(LNodeThread thread, string filename, Address address, Address toAddress);

        /// <summary>Loads a file into memory at an address (whole file, up to an end address, or a length).</summary>
        void Memload(LNodeThread thread, string filename, Address address, UInt32 length);

        /// <summary>Saves a block of memory to a file.</summary>
        void Memsave(LNodeThread thread, string filename, Address address, Address toAddress, bool overwrite);

        /// <summary>Saves a block of memory to a file.</summary>
        void Memsave(LNodeThread thread, string filename, Address address, UInt32 length, bool overwrite);

        /// <summary>Checks that address + offset lies below the memory ceiling, and returns the ceiling offset.</summary>
        void MemCheck(LNodeThread thread, Address address, UInt64 offset, out UInt64 ceilingOffset);

        /// <summary>Reads or writes a model-specific register.</summary>
        BitData Msr(LNodeThread thread, UInt32 registerIndex);

        /// <summary>Reads or writes a model-specific register.</summary>
        void Msr(LNodeThread thread, UInt32 registerIndex, BitData newValue);

        /// <summary>Reads or writes several model-specific registers in one job.</summary>
        BitData[] Msrs(LNodeThread thread, UInt32[] registerIndices);

        /// <summary>Reads or writes several model-specific registers in one job.</summary>
        void Msrs(LNodeThread thread, UInt32[] registerIndices, BitData[] values);

        /// <summary>Reads (one line per thread) or writes an MSR on every enabled thread of the global context.</summary>
        string Msrall(UInt32 registerIndex);

        /// <summary>Reads (one line per thread) or writes an MSR on every enabled thread of the global context.</summary>
        void Msrall(UInt32 registerIndex, BitData newValue);

        /// <summary>Shows the pins of a device and their values.</summary>
        string Pins(LNode device);

        /// <summary>Shows the pins of a device and their values.</summary>
        string Pins(LNode device, string packageName);

        /// <summary>Tells or sets whether pin events are polled, on one debug port or on all of them.</summary>
        bool Polling();

        /// <summary>Tells or sets whether pin events are polled, on one debug port or on all of them.</summary>
        bool Polling(PNodeDebugPort debugPort);

        /// <summary>Tells or sets whether pin events are polled, on one debug port or on all of them.</summary>
        void Polling(PNodeDebugPort debugPort, bool enable);

        /// <summary>Tells or sets whether pin events are polled, on one debug port or on all of them.</summary>
        void Polling(bool enable);

        /// <summary>Reads or writes an 8-bit I/O port.</summary>
        BitData Port(LNodeThread thread, UInt32 portNumber);

        /// <summary>Reads or writes an 8-bit I/O port.</summary>
        void Port(LNodeThread thread, UInt32 portNumber, byte newValue);

        /// <summary>Reads or writes an 8-bit I/O port.</summary>
        void Port(LNodeThread thread, UInt32 portNumber, BitData newValue);

        /// <summary>Power-cycles the target by pulsing the PwrGood hook of a debug port.</summary>
        void Pulsepwrgood();

        /// <summary>Power-cycles the target by pulsing the PwrGood hook of a debug port.</summary>
        void Pulsepwrgood(PNodeDebugPort debugPort);

        /// <summary>Power-cycles the target by pulsing the PwrGood hook of a debug port.</summary>
        void Pulsepwrgood(PNodeDebugPort debugPort, UInt32? aTimeOut, UInt32? aSleep, UInt32? aCount, UInt32? aHookPin);

        /// <summary>Returns the general registers and flags of a thread.</summary>
        string Regs(LNodeThread thread);

        /// <summary>Resets the target ("target") or the JTAG TAPs ("tap"), on one debug port or the default one.</summary>
        void Reset(string resetcommand);

        /// <summary>Resets the target ("target") or the JTAG TAPs ("tap"), on one debug port or the default one.</summary>
        void Reset(string resetcommand, PNodeDebugPort debugPort);

        /// <summary>Resets the TAPs of a JTAG chain.</summary>
        void ResetTap(PNodeJtag jtagNode);

        /// <summary>Resets the target behind a debug port.</summary>
        void ResetTarget(PNodeDebugPort debugPort);

        /// <summary>Returns the run state and processor mode of every thread, or of one device.</summary>
        string Status();

        /// <summary>Returns the run state and processor mode of every thread, or of one device.</summary>
        string Status(LNode device);

        /// <summary>Returns the run state and processor mode of every thread, or of one device.</summary>
        string Status(LNode device, string packageName);

        /// <summary>Returns the position of a device on its JTAG chain.</summary>
        int Tapport(LNode device);

        /// <summary>Resets every JTAG chain and lists the IDCODEs found.</summary>
        string Tapresetidcodes();

        /// <summary>Resets every JTAG chain and counts the devices found.</summary>
        int Tapresetidcodescount();

        /// <summary>Copies a block of memory to a file.</summary>
        void Upload(LNodeThread thread, string filename, Address address, Address toAddress, bool overwrite);

        /// <summary>Copies a block of memory to a file.</summary>
        void Upload(LNodeThread thread, string filename, Address address, UInt32 length, bool overwrite);

        /// <summary>Waits for the events of an EventType mask given as a number, forever or up to the given seconds.</summary>
        bool WaitForEvent(int events);

        /// <summary>Waits for the events of an EventType mask given as a number, forever or up to the given seconds.</summary>
        bool WaitForEvent(int events, UInt32 seconds);

        /// <summary>Waits until the threads (or one thread) halt or the given events occur, forever or up to the given seconds.</summary>
        void Wait();

        /// <summary>Waits until the threads (or one thread) halt or the given events occur, forever or up to the given seconds.</summary>
        bool Wait(EventType eEvent);

        /// <summary>Waits until the threads (or one thread) halt or the given events occur, forever or up to the given seconds.</summary>
        bool Wait(EventType eEvents, UInt32 seconds);

        /// <summary>Waits until the threads (or one thread) halt or the given events occur, forever or up to the given seconds.</summary>
        bool Wait(UInt32 seconds);

        /// <summary>Waits until the threads (or one thread) halt or the given events occur, forever or up to the given seconds.</summary>
        void Wait(LNodeThread thread);

        /// <summary>Waits until the threads (or one thread) halt or the given events occur, forever or up to the given seconds.</summary>
        bool Wait(LNodeThread thread, UInt32 seconds);

        /// <summary>Reads or writes a 16-bit I/O port.</summary>
        BitData Wport(LNodeThread thread, UInt32 portNumber);

        /// <summary>Reads or writes a 16-bit I/O port.</summary>
        void Wport(LNodeThread thread, UInt32 portNumber, ushort newValue);

        /// <summary>Reads or writes a 16-bit I/O port.</summary>
        void Wport(LNodeThread thread, UInt32 portNumber, BitData newValue);

        /// <summary>Returns the 64-bit general registers, segment selectors and flags of a thread.</summary>
        String Xmregs(LNodeThread thread);
    }
}
