// The simulated target's address translation for a thread: segment bases and 32-bit paging. It is
// not a real target: real mode uses selector * 16, protected mode flat segments (no descriptor
// tables); with cr0.pg set, linear addresses go through the page tables in simulated memory.
using System;

using Intel.DAL.Builders;

namespace Simulation
{
    public partial class SimThread
    {
        /// <summary>
        /// The base of the segment a selector names: selector * 16 in real mode, 0 otherwise.
        /// </summary>
        public ulong SegmentBase(uint selector)
        {
            return RealMode ? (ulong)(selector & 0xFFFF) << 4 : 0;
        }

        /// <summary>Whether CR0.PE is clear.</summary>
        public bool RealMode
        {
            get { return !_Cr(0, 0); }
        }

        /// <summary>
        /// The selector held by a segment register ("cs", "ds", "ss", ...).
        /// </summary>
        public uint Selector(string segmentRegister)
        {
            return Registers[segmentRegister].ToUInt32() & 0xFFFF;
        }

        /// <summary>
        /// Whether linear addresses are translated by paging (cr0.pg).
        /// </summary>
        public bool PagingEnabled
        {
            get { return _Cr(0, 31); }
        }

        /// <summary>
        /// The physical address of a linear one: itself without paging, else the 32-bit page walk
        /// (4 KiB pages, 4 MiB pages when cr4.pse); a missing page throws (a page fault).
        /// </summary>
        public ulong LinearToPhysical(ulong linear)
        {
            if (!PagingEnabled)
            {
                return linear;
            }
            if (linear > 0xFFFFFFFF)
            {
                throw new BuilderException(String.Format("Page fault: linear address 0x{0:x} is above 4 GiB", linear));
            }
            ulong pde = _ReadEntry((Registers["cr3"].ToUInt64() & 0xFFFFF000) + ((linear >> 22) * 4), linear);
            if (_Cr(4, 4) && ((pde & 0x80) != 0))
            {
                return (pde & 0xFFC00000) | (linear & 0x3FFFFF);
            }
            ulong pte = _ReadEntry((pde & 0xFFFFF000) + (((linear >> 12) & 0x3FF) * 4), linear);
            return (pte & 0xFFFFF000) | (linear & 0xFFF);
        }

        /// <summary>
        /// The linear address of a physical one; only defined without paging.
        /// </summary>
        public ulong PhysicalToLinear(ulong physical)
        {
            if (PagingEnabled)
            {
                throw new BuilderException(String.Format("Physical address 0x{0:x} has no single linear address while paging is on", physical));
            }
            return physical;
        }

        private bool _Cr(int number, int bit)
        {
            return ((Registers["cr" + number].ToUInt64() >> bit) & 1) != 0;
        }

        private ulong _ReadEntry(ulong address, ulong linear)
        {
            byte[] bytes = Target.Memory.Read(address, 4);
            ulong entry = BitConverter.ToUInt32(bytes, 0);
            if ((entry & 1) == 0)
            {
                throw new BuilderException(String.Format("Page fault: linear address 0x{0:x} is not mapped", linear));
            }
            return entry;
        }
    }
}
