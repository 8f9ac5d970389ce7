using System;
using Intel.DAL.Builders;
using Intel.DAL.Services.CommandsLibrary.Private.DalCommands;

namespace Intel.DAL.Services.CommandsLibrary.Common
{
    /// <summary>
    /// The kinds of breakpoint: hardware execution, data access, write, read and I/O breakpoints
    /// (global or local to the thread), and software breakpoints.
    /// </summary>
    public enum EBreakpointType
    {
        /// <summary>Break on executing the address.</summary>
        Execution,
        /// <summary>Break on executing the address, local to the thread.</summary>
        ExecutionLocal,
        /// <summary>Break on reading or writing the address.</summary>
        Access,
        /// <summary>Break on reading or writing the address, local to the thread.</summary>
        AccessLocal,
        /// <summary>Break on writing the address.</summary>
        Write,
        /// <summary>Break on writing the address, local to the thread.</summary>
        WriteLocal,
        /// <summary>Break on reading the address.</summary>
        Read,
        /// <summary>Break on reading the address, local to the thread.</summary>
        ReadLocal,
        /// <summary>Break on accessing the I/O port.</summary>
        IO,
        /// <summary>Break on accessing the I/O port, local to the thread.</summary>
        IOLocal,
        /// <summary>A software breakpoint (an instruction written into memory).</summary>
        Software,
    }

    /// <summary>
    /// A breakpoint as the commands take and return it. Fields left null are filled in or kept
    /// by the command that takes it.
    /// </summary>
    public struct Breakpoint
    {
        /// <summary>
        /// A breakpoint at an address, with optional ID, type, debug register and enable state.
        /// </summary>
        public Breakpoint(Address address, uint? breakID = null, EBreakpointType? breakType = null, uint? dbreg = null, bool? enabled = null)
            : this()
        {
            BreakAddress = address;
            BreakID = breakID;
            BreakType = breakType;
            Dbreg = dbreg;
            Enabled = enabled;
        }

        /// <summary>The address to break at.</summary>
        public Address BreakAddress { get; set; }

        /// <summary>The breakpoint ID, assigned when the breakpoint is created.</summary>
        public uint? BreakID { get; set; }

        /// <summary>The kind of breakpoint.</summary>
        public EBreakpointType? BreakType { get; set; }

        /// <summary>The debug register number of a hardware breakpoint.</summary>
        public uint? Dbreg { get; set; }

        /// <summary>Whether the breakpoint is enabled.</summary>
        public bool? Enabled { get; set; }

        /// <summary>The breakpoint name ("#001" for ID 1 unless given).</summary>
        public string Name { get; set; }

        /// <summary>Whether this is a software breakpoint.</summary>
        public bool IsSwBreak
        {
            get { return BreakType == EBreakpointType.Software; }
        }

        /// <summary>
        /// Equal to a breakpoint, or a break of the break manager, with the same type and address.
        /// </summary>
        public override bool Equals(object obj)
        {
            Breakpoint other;
            if (obj is Breakpoint)
            {
                other = (Breakpoint)obj;
            }
            else if (BreakpointSupport.IsValidBreakpoint(obj as Break))
            {
                other = BreakpointSupport.BreakToBreakpointStruct((Break)obj);
            }
            else
            {
                return false;
            }
            return BreakType == other.BreakType && _SameAddress(BreakAddress, other.BreakAddress);
        }

        /// <summary>
        /// Hashes the type only, since equal addresses may be written differently.
        /// </summary>
        public override int GetHashCode()
        {
            return BreakType.GetHashCode();
        }

        /// <summary>
        /// Literals compare by their target addresses, so "0x1000L" matches the linear address
        /// 0x1000 however written; text that is no literal compares as text, ignoring case.
        /// </summary>
        private static bool _SameAddress(Address a, Address b)
        {
            if (a == null || b == null)
            {
                return a == b;
            }
            TargAddr ta = a.TargetAddress;
            TargAddr tb = b.TargetAddress;
            if (ta == null || tb == null)
            {
                return String.Compare(a.RawAddress, b.RawAddress, true) == 0;
            }
            return ta.AddressType == tb.AddressType && ta.Offset == tb.Offset && _Selectors(ta) == _Selectors(tb);
        }

        private static string _Selectors(TargAddr address)
        {
            TargAddr3FldVirtual threeFields = address as TargAddr3FldVirtual;
            if (threeFields != null)
            {
                return threeFields.LdtSelector + ":" + threeFields.SegSelector;
            }
            TargAddr2FldVirtual twoFields = address as TargAddr2FldVirtual;
            return twoFields != null ? twoFields.SegSelector.ToString() : String.Empty;
        }
    }
}
