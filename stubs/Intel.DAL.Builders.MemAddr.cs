// Stand-in for the host framework's memory-and-address builder. It is not the real host: the
// recorded operations act on the simulated target (stubs/Simulation): its memory (through the
// thread's segments and paging), I/O ports, VMCS and enclave structures.
using System;
using System.Collections.Generic;

using Intel.DAL.Common.BinaryUtilities;
using Simulation;

namespace Intel.DAL.Builders.MemAddr
{
    /// <summary>
    /// What an enclave operation does.
    /// </summary>
    public enum EEnclaveAccess
    {
        DebugRead,
        DebugWrite,
        DebugOptin,
        Secs,
        Epcm,
        Tcs,
        Ssa,
    }

    /// <summary>
    /// Records memory, I/O, address, VMCS and enclave operations.
    /// </summary>
    public class BuilderMemAddr : BuilderBase, IBuilderMemAddr
    {
        /// <summary>
        /// A builder recording into a procedure.
        /// </summary>
        public BuilderMemAddr(Procedure procedure) : base(procedure)
        {
        }

        /// <inheritdoc/>
        public void EDbgRead(TargAddr addr) { Add(new EnclaveOperation(EEnclaveAccess.DebugRead, addr, null)); }

        /// <inheritdoc/>
        public void EDbgWrite(TargAddr addr, BitData bdWriteVal) { Add(new EnclaveOperation(EEnclaveAccess.DebugWrite, addr, bdWriteVal)); }

        /// <inheritdoc/>
        public void GetEPCM(TargAddr addr) { Add(new EnclaveOperation(EEnclaveAccess.Epcm, addr, null)); }

        /// <inheritdoc/>
        public void GetSECS(TargAddr addr) { Add(new EnclaveOperation(EEnclaveAccess.Secs, addr, null)); }

        /// <inheritdoc/>
        public void GetSSA(TargAddr addr) { Add(new EnclaveOperation(EEnclaveAccess.Ssa, addr, null)); }

        /// <inheritdoc/>
        public void GetTCS(TargAddr addr) { Add(new EnclaveOperation(EEnclaveAccess.Tcs, addr, null)); }

        /// <inheritdoc/>
        public void SetDebugOptin(TargAddr addr) { Add(new EnclaveOperation(EEnclaveAccess.DebugOptin, addr, null)); }

        /// <inheritdoc/>
        public void Invalidate(bool writeBack) { Add(new InvalidateOperation(writeBack)); }

        /// <inheritdoc/>
        public void IORead(uint portNumber, EAccessWidth accessWidth) { Add(new IOOperation(portNumber, accessWidth, null)); }

        /// <inheritdoc/>
        public void IOWrite(uint portNumber, EAccessWidth accessWidth, BitData data) { Add(new IOOperation(portNumber, accessWidth, data)); }

        /// <inheritdoc/>
        public void MemCeiling(TargAddr startAddress) { Add(new MemCeilingOperation(startAddress)); }

        /// <inheritdoc/>
        public void MemRead(TargAddr targetAddress, uint count, EAccessWidth width) { Add(new MemReadOperation(targetAddress, count, (int)width)); }

        /// <inheritdoc/>
        public void MemRead(TargAddr targetAddress, uint totalSize) { Add(new MemReadOperation(targetAddress, totalSize, 1)); }

        /// <inheritdoc/>
        public void MemWrite(TargAddr address, BitData value) { Add(new MemWriteOperation(address, value, 1)); }

        /// <inheritdoc/>
        public void MemWrite(TargAddr targetAddress, BitData data, EAccessWidth width) { Add(new MemWriteOperation(targetAddress, data, (int)width)); }

        /// <inheritdoc/>
        public void ReadVMCSPointer(string ptr) { Add(new VmcsOperation(ptr, null, null)); }

        /// <inheritdoc/>
        public void TranslateTo(EAddressType destAddrType, TargAddr address) { Add(new TranslateOperation(destAddrType, address)); }

        /// <inheritdoc/>
        public void VMRead(BitData encoding) { Add(new VmcsOperation(null, encoding, null)); }

        /// <inheritdoc/>
        public void VMWrite(BitData encoding, BitData data) { Add(new VmcsOperation(null, encoding, data)); }

        /// <inheritdoc/>
        public void WriteVMCSPointer(string ptr, BitData value) { Add(new VmcsOperation(ptr, null, value)); }
    }

    /// <summary>
    /// How target addresses reach simulated memory: physical kinds as they are; linear ones
    /// through the thread's paging; virtual ones add the base of their segment first.
    /// </summary>
    internal static class SimAddressing
    {
        /// <summary>
        /// Whether an address is physical (or guest physical: no EPT is simulated).
        /// </summary>
        public static bool IsPhysical(TargAddr address)
        {
            return address.AddressType == EAddressType.Physical || address.AddressType == EAddressType.PHYSICAL_WITH_COVERAGE
                || address.AddressType == EAddressType.GuestPhysical;
        }

        /// <summary>
        /// The base of a virtual address's segment; null for physical and linear addresses.
        /// </summary>
        public static ulong? SegmentBase(SimThread thread, TargAddr address)
        {
            switch (address.AddressType)
            {
                case EAddressType.Physical:
                case EAddressType.PHYSICAL_WITH_COVERAGE:
                case EAddressType.GuestPhysical:
                case EAddressType.Logical:
                    return null;
                case EAddressType.Virtual2Fld:
                    return thread.SegmentBase(((TargAddr2FldVirtual)address).SegSelector);
                case EAddressType.Virtual3Fld:
                    return thread.SegmentBase(((TargAddr3FldVirtual)address).SegSelector);
                case EAddressType.CodeVirtual2Fld:
                case EAddressType.LOGICAL_CODE:
                    return thread.SegmentBase(thread.Selector("cs"));
                case EAddressType.DataVirtual2Fld:
                case EAddressType.LOGICAL_DATA:
                    return thread.SegmentBase(thread.Selector("ds"));
                case EAddressType.StackVirtual2Fld:
                case EAddressType.LOGICAL_SS:
                    return thread.SegmentBase(thread.Selector("ss"));
                default:
                    throw new UnsupportedAddressException(String.Format("Address type {0} is not supported", address.AddressType));
            }
        }

        /// <summary>
        /// The linear address of an address.
        /// </summary>
        public static ulong Linear(SimThread thread, TargAddr address)
        {
            ulong? segmentBase = SegmentBase(thread, address);
            return IsPhysical(address) ? thread.PhysicalToLinear(address.Offset) : (segmentBase ?? 0) + address.Offset;
        }

        /// <summary>
        /// The physical address of an address.
        /// </summary>
        public static ulong Physical(SimThread thread, TargAddr address)
        {
            return IsPhysical(address) ? address.Offset : thread.LinearToPhysical(Linear(thread, address));
        }

        /// <summary>
        /// A new address of the same kind, segment and access type with another offset.
        /// </summary>
        public static TargAddr WithOffset(TargAddr address, ulong offset)
        {
            TargAddr copy;
            if (address is TargAddr2FldVirtual)
            {
                copy = new TargAddr2FldVirtual(((TargAddr2FldVirtual)address).SegSelector, offset);
            }
            else if (address is TargAddr3FldVirtual)
            {
                TargAddr3FldVirtual v = (TargAddr3FldVirtual)address;
                copy = new TargAddr3FldVirtual(v.LdtSelector, v.SegSelector, offset);
            }
            else
            {
                copy = Create(address.AddressType, offset);
            }
            copy.AccessType = address.AccessType;
            return copy;
        }

        /// <summary>
        /// A new one-field address of a kind.
        /// </summary>
        public static TargAddr Create(EAddressType type, ulong offset)
        {
            switch (type)
            {
                case EAddressType.Physical:
                case EAddressType.PHYSICAL_WITH_COVERAGE:
                    return new TargAddrPhysical(offset);
                case EAddressType.GuestPhysical:
                    return new TargAddrGuestPhysical(offset);
                case EAddressType.Logical:
                    return new TargAddrLinear(offset);
                case EAddressType.CodeVirtual2Fld:
                    return new TargAddr1FldCodeVirtual(offset);
                case EAddressType.DataVirtual2Fld:
                    return new TargAddr1FldDataVirtual(offset);
                case EAddressType.StackVirtual2Fld:
                    return new TargAddr1FldStackVirtual(offset);
                default:
                    throw new UnsupportedAddressException(String.Format("Address type {0} is not supported", type));
            }
        }

        /// <summary>
        /// Reads up to count bytes from an address, page by page; the read stops short at the top
        /// of memory.
        /// </summary>
        public static byte[] Read(SimThread thread, TargAddr address, long count)
        {
            List<byte> bytes = new List<byte>();
            ulong top = thread.Target.MemoryTop;
            foreach ((ulong physical, int _, int length) in _Pages(thread, address, count))
            {
                if (physical > top)
                {
                    break;
                }
                int n = (int)Math.Min((ulong)length, top - physical + 1);
                bytes.AddRange(thread.Target.Memory.Read(physical, n));
                if (n < length)
                {
                    break;
                }
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Writes bytes at an address, page by page, through the cache of the thread's core; bytes
        /// above the top of memory fail.
        /// </summary>
        public static void Write(SimThread thread, TargAddr address, byte[] data)
        {
            foreach ((ulong physical, int start, int length) in _Pages(thread, address, data.Length))
            {
                if (physical + (ulong)length - 1 > thread.Target.MemoryTop)
                {
                    throw new BuilderException(String.Format("Physical address 0x{0:x} is above the top of memory", physical));
                }
                byte[] part = new byte[length];
                Array.Copy(data, start, part, 0, length);
                thread.Target.Memory.Write(physical, part, thread.Core);
            }
        }

        // The pieces of count bytes at an address that each lie in one page: the physical address
        // of the piece, where it starts in the bytes and its length.
        private static IEnumerable<(ulong, int, int)> _Pages(SimThread thread, TargAddr address, long count)
        {
            bool physical = IsPhysical(address);
            ulong first = physical ? address.Offset : Linear(thread, address);
            for (long done = 0; done < count;)
            {
                ulong at = first + (ulong)done;
                int length = (int)Math.Min(count - done, 0x1000 - (long)(at & 0xFFF));
                yield return (physical ? at : thread.LinearToPhysical(at), (int)done, length);
                done += length;
            }
        }
    }

    /// <summary>
    /// Reads count units of a width (bytes) into "memory", unit k at bits k * 8 * width.
    /// </summary>
    [Serializable]
    public class MemReadOperation : Operation
    {
        private readonly TargAddr _address;
        private readonly uint _count;
        private readonly int _width;

        /// <summary>Records a read.</summary>
        public MemReadOperation(TargAddr address, uint count, int width)
        {
            _address = address;
            _count = count;
            _width = width;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            SimThread thread = context.RequireThread();
            byte[] bytes;
            lock (context.Target.Lock)
            {
                thread.AssertProbeModeAccess();
                bytes = SimAddressing.Read(thread, _address, (long)_count * _width);
            }
            Array.Resize(ref bytes, bytes.Length - (bytes.Length % _width));
            context.Add("memory", new BitData(8L * bytes.Length, bytes));
        }
    }

    /// <summary>
    /// Writes a value in whole units of a width (bytes); the last unit is zero-padded.
    /// </summary>
    [Serializable]
    public class MemWriteOperation : Operation
    {
        private readonly TargAddr _address;
        private readonly BitData _data;
        private readonly int _width;

        /// <summary>Records a write.</summary>
        public MemWriteOperation(TargAddr address, BitData data, int width)
        {
            _address = address;
            _data = data;
            _width = width;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            SimThread thread = context.RequireThread();
            int units = (_data.BitSize + (8 * _width) - 1) / (8 * _width);
            lock (context.Target.Lock)
            {
                thread.AssertProbeModeAccess();
                SimAddressing.Write(thread, _address, _data.ReadByteArray(0, units * _width));
            }
        }
    }

    /// <summary>
    /// Puts into "address" the highest address of memory, in the kind (and segment) of the start.
    /// </summary>
    [Serializable]
    public class MemCeilingOperation : Operation
    {
        private readonly TargAddr _start;

        /// <summary>Records the query.</summary>
        public MemCeilingOperation(TargAddr start)
        {
            _start = start;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            SimThread thread = context.RequireThread();
            ulong top;
            lock (context.Target.Lock)
            {
                thread.AssertProbeModeAccess();
                top = thread.Target.MemoryTop;
                if (!SimAddressing.IsPhysical(_start))
                {
                    top = thread.PagingEnabled ? 0xFFFFFFFF : top;
                    ulong segmentBase = SimAddressing.SegmentBase(thread, _start) ?? 0;
                    top = (top >= segmentBase) ? top - segmentBase : 0;
                }
            }
            context.Add("address", SimAddressing.WithOffset(_start, top));
        }
    }

    /// <summary>
    /// Puts into "address" the address translated to another kind (a copy when the kind is the same).
    /// </summary>
    [Serializable]
    public class TranslateOperation : Operation
    {
        private readonly EAddressType _destination;
        private readonly TargAddr _address;

        /// <summary>Records a translation.</summary>
        public TranslateOperation(EAddressType destination, TargAddr address)
        {
            _destination = destination;
            _address = address;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            SimThread thread = context.RequireThread();
            TargAddr result;
            lock (context.Target.Lock)
            {
                thread.AssertProbeModeAccess();
                result = (_destination == _address.AddressType) ? SimAddressing.WithOffset(_address, _address.Offset) : _Translate(thread);
            }
            context.Add("address", result);
        }

        private TargAddr _Translate(SimThread thread)
        {
            switch (_destination)
            {
                case EAddressType.Physical:
                case EAddressType.PHYSICAL_WITH_COVERAGE:
                case EAddressType.GuestPhysical:
                    return SimAddressing.Create(_destination, SimAddressing.Physical(thread, _address));
                case EAddressType.Logical:
                    return SimAddressing.Create(_destination, SimAddressing.Linear(thread, _address));
                case EAddressType.Virtual2Fld:
                case EAddressType.CodeVirtual2Fld:
                case EAddressType.DataVirtual2Fld:
                case EAddressType.StackVirtual2Fld:
                    EAccessType access = (_destination == EAddressType.Virtual2Fld) ? _address.AccessType
                        : (_destination == EAddressType.CodeVirtual2Fld) ? EAccessType.Code
                        : (_destination == EAddressType.DataVirtual2Fld) ? EAccessType.Data : EAccessType.Stack;
                    uint selector = thread.Selector(access == EAccessType.Code ? "cs" : access == EAccessType.Data ? "ds" : "ss");
                    ulong linear = SimAddressing.Linear(thread, _address);
                    ulong segmentBase = thread.SegmentBase(selector);
                    if (linear < segmentBase)
                    {
                        throw new BuilderException(String.Format("Linear address 0x{0:x} is below the segment base 0x{1:x}", linear, segmentBase));
                    }
                    TargAddr result = (_destination == EAddressType.Virtual2Fld)
                        ? new TargAddr2FldVirtual(selector, linear - segmentBase) : SimAddressing.Create(_destination, linear - segmentBase);
                    result.AccessType = access;
                    return result;
                default:
                    throw new UnsupportedAddressException(String.Format("Cannot translate to {0}", _destination));
            }
        }
    }

    /// <summary>
    /// Empties the cache of the thread's core (INVD drops its modified bytes, WBINVD writes them back).
    /// </summary>
    [Serializable]
    public class InvalidateOperation : Operation
    {
        private readonly bool _writeBack;

        /// <summary>Records the invalidation; writeBack: modified lines are written back first.</summary>
        public InvalidateOperation(bool writeBack)
        {
            _writeBack = writeBack;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            lock (context.Target.Lock)
            {
                SimThread thread = context.RequireThread();
                thread.AssertProbeModeAccess();
                thread.Target.Memory.Invalidate(thread.Core, _writeBack);
            }
        }
    }

    /// <summary>
    /// Reads an I/O port into "io" (data null) or writes the low bits of data to it.
    /// </summary>
    [Serializable]
    public class IOOperation : Operation
    {
        private readonly uint _port;
        private readonly EAccessWidth _width;
        private readonly BitData _data;

        /// <summary>Records a port access.</summary>
        public IOOperation(uint port, EAccessWidth width, BitData data)
        {
            _port = port;
            _width = width;
            _data = data;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            SimThread thread = context.RequireThread();
            lock (context.Target.Lock)
            {
                thread.AssertProbeModeAccess();
                if (_data != null)
                {
                    thread.Target.WriteIo(_port, (int)_width, _data.ToUInt32());
                    return;
                }
                context.Add("io", new BitData(8 * (int)_width, thread.Target.ReadIo(_port, (int)_width)));
            }
        }
    }

    /// <summary>
    /// Reads a VMCS pointer into "PDR" (pointer set, data null) or writes it, reads a VMCS field
    /// into "PDR" (data null) or writes one.
    /// </summary>
    [Serializable]
    public class VmcsOperation : Operation
    {
        private readonly string _pointer;
        private readonly BitData _encoding;
        private readonly BitData _data;

        /// <summary>Records a VMCS access.</summary>
        public VmcsOperation(string pointer, BitData encoding, BitData data)
        {
            _pointer = pointer;
            _encoding = encoding;
            _data = data;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            SimThread thread = context.RequireThread();
            lock (context.Target.Lock)
            {
                if ((_pointer != null) && (_data != null))
                {
                    thread.WriteVmcsPointer(_pointer, _data.ToUInt64());
                }
                else if (_pointer != null)
                {
                    context.Add("PDR", new BitData(64, thread.ReadVmcsPointer(_pointer)));
                }
                else if (_data == null)
                {
                    context.Add("PDR", thread.VmRead(_encoding.ToUInt32()));
                }
                else
                {
                    thread.VmWrite(_encoding.ToUInt32(), _data);
                }
            }
        }
    }

    /// <summary>
    /// An enclave access at a physical address (other kinds are refused): debug read into "data",
    /// debug write, debug opt-in, or a structure read ("SECS", "EPCM", "TCS", "SSA").
    /// </summary>
    [Serializable]
    public class EnclaveOperation : Operation
    {
        private readonly EEnclaveAccess _access;
        private readonly TargAddr _address;
        private readonly BitData _data;

        /// <summary>Records an enclave access.</summary>
        public EnclaveOperation(EEnclaveAccess access, TargAddr address, BitData data)
        {
            _access = access;
            _address = address;
            _data = data;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            SimThread thread = context.RequireThread();
            lock (context.Target.Lock)
            {
                thread.AssertProbeModeAccess();
                if (!SimAddressing.IsPhysical(_address))
                {
                    throw new BuilderException(String.Format("Enclave accesses take a physical address, not {0}", _address.AddressType));
                }
                ulong physical = _address.Offset;
                SimTarget target = thread.Target;
                switch (_access)
                {
                    case EEnclaveAccess.DebugRead:
                        context.Add("data", target.EnclaveDebugAccess(physical, null));
                        break;
                    case EEnclaveAccess.DebugWrite:
                        target.EnclaveDebugAccess(physical, _data);
                        break;
                    case EEnclaveAccess.DebugOptin:
                        target.SetEnclaveDebug(physical);
                        break;
                    case EEnclaveAccess.Secs:
                        context.Result.Add(target.ReadSecs(physical));
                        break;
                    case EEnclaveAccess.Epcm:
                        context.Result.Add(target.ReadEpcm(physical));
                        break;
                    case EEnclaveAccess.Tcs:
                        context.Result.Add(target.ReadTcs(physical));
                        break;
                    default:
                        context.Result.Add(target.ReadSsa(physical));
                        break;
                }
            }
        }
    }
}
