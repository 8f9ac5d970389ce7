// The simulated target's VMX side of a thread: VMX operation, the VMCS pointers and the fields of
// the current VMCS. It is not a real target: fields are plain values keyed by their encoding, with
// the width the encoding names; no VM entries or exits happen.
using System;
using System.Collections.Generic;

using Intel.DAL.Builders;
using Intel.DAL.Common.BinaryUtilities;

namespace Simulation
{
    /// <summary>
    /// Whether and how a thread is in VMX operation.
    /// </summary>
    public enum SimVmxMode
    {
        None,
        Root,
        NonRoot,
    }

    public partial class SimThread
    {
        private const ulong _noVmcs = 0xFFFFFFFFFFFFFFFF;
        private readonly Dictionary<uint, ulong> _vmcsFields = new Dictionary<uint, ulong>();

        /// <summary>
        /// Whether the thread is in VMX operation, as root or non-root.
        /// </summary>
        public SimVmxMode VmxMode { get; set; }

        /// <summary>
        /// The VMCS pointers by name ("workingpointer" = current VMCS, "controllingpointer");
        /// all ones means none.
        /// </summary>
        public Dictionary<string, ulong> VmcsPointers { get; } = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase)
        {
            { "workingpointer", _noVmcs },
            { "controllingpointer", _noVmcs },
        };

        /// <summary>
        /// Puts the thread in VMX operation with a current VMCS.
        /// </summary>
        public void EnterVmx(SimVmxMode mode, ulong workingPointer)
        {
            VmxMode = mode;
            VmcsPointers["workingpointer"] = workingPointer;
        }

        /// <summary>
        /// Reads a VMCS pointer by name.
        /// </summary>
        public ulong ReadVmcsPointer(string name)
        {
            _CheckVmx();
            ulong value;
            if (!VmcsPointers.TryGetValue(name ?? "", out value))
            {
                throw new BuilderException(String.Format("Unknown VMCS pointer '{0}'", name));
            }
            return value;
        }

        /// <summary>
        /// Writes a VMCS pointer by name, with the checks of a read.
        /// </summary>
        public void WriteVmcsPointer(string name, ulong value)
        {
            ReadVmcsPointer(name);
            VmcsPointers[name] = value;
        }

        /// <summary>
        /// Reads a field of the current VMCS (vmread); the value has the field's width.
        /// </summary>
        public BitData VmRead(uint encoding)
        {
            int width = _CheckVmcsAccess(encoding);
            ulong value;
            _vmcsFields.TryGetValue(encoding & ~1u, out value);
            return new BitData(width, ((encoding & 1) != 0) ? value >> 32 : value);
        }

        /// <summary>
        /// Writes a field of the current VMCS (vmwrite), cut to the field's width; read-only data
        /// fields refuse the write.
        /// </summary>
        public void VmWrite(uint encoding, BitData data)
        {
            int width = _CheckVmcsAccess(encoding);
            if (((encoding >> 10) & 3) == 1)
            {
                throw new BuilderException(String.Format("VMWRITE to read-only VMCS field 0x{0:x}", encoding));
            }
            ulong value = new BitData(width, data).ToUInt64();
            ulong old;
            _vmcsFields.TryGetValue(encoding & ~1u, out old);
            _vmcsFields[encoding & ~1u] = ((encoding & 1) != 0) ? (old & 0xFFFFFFFF) | (value << 32) : value;
        }

        private void _CheckVmx()
        {
            AssertProbeModeAccess();
            if (VmxMode == SimVmxMode.None)
            {
                throw new MemoryNotInVMXModeException(String.Format("{0} is not in VMX operation", Name));
            }
        }

        // Checks the thread and the encoding (bits 31:15 and 12 reserved; the high half only of
        // 64-bit fields) and returns the field's width from bits 14:13.
        private int _CheckVmcsAccess(uint encoding)
        {
            _CheckVmx();
            if (VmcsPointers["workingpointer"] == _noVmcs)
            {
                throw new BuilderException(String.Format("{0} has no current VMCS", Name));
            }
            int widthCode = (int)((encoding >> 13) & 3);
            if (((encoding & 0xFFFF9000) != 0) || (((encoding & 1) != 0) && (widthCode != 1)))
            {
                throw new MemoryInvalidVMCSEncodingException(String.Format("Invalid VMCS field encoding 0x{0:x}", encoding));
            }
            return ((encoding & 1) != 0) ? 32 : new[] { 16, 64, 32, 64 }[widthCode];
        }
    }
}
