// The simulated target's model-specific registers (MSRs), one set per thread. It is not a real
// target: a fixed table of MSRs with reset values; values written read back.
using System;
using System.Collections.Generic;
using System.Linq;

using Intel.DAL.Builders;

namespace Simulation
{
    /// <summary>
    /// An MSR of the simulated threads: address, name, reset value, whether it can be written.
    /// </summary>
    public class SimMsrDefinition
    {
        /// <summary>
        /// Creates a definition.
        /// </summary>
        public SimMsrDefinition(uint address, string name, ulong resetValue, bool readOnly = false)
        {
            Address = address;
            Name = name;
            ResetValue = resetValue;
            ReadOnly = readOnly;
        }

        /// <summary>MSR address (the ecx of rdmsr/wrmsr).</summary>
        public uint Address { get; private set; }

        /// <summary>MSR name (lower case).</summary>
        public string Name { get; private set; }

        /// <summary>Value after reset.</summary>
        public ulong ResetValue { get; private set; }

        /// <summary>Whether writes are refused (capability MSRs).</summary>
        public bool ReadOnly { get; private set; }

        /// <summary>
        /// The MSRs every simulated thread has. IA32_APIC_BASE gets the BSP flag on thread 0.
        /// IA32_VMX_BASIC: revision 4 (bits 30:0), VMCS region 0x400 bytes (bits 44:32),
        /// write-back memory type (bits 53:50).
        /// </summary>
        public static readonly SimMsrDefinition[] All = new SimMsrDefinition[]
        {
            new SimMsrDefinition(0x10, "ia32_time_stamp_counter", 0),
            new SimMsrDefinition(0x1b, "ia32_apic_base", 0xFEE00800),
            new SimMsrDefinition(0x3a, "ia32_feature_control", 0x5),
            new SimMsrDefinition(0x8b, "ia32_bios_sign_id", 0),
            new SimMsrDefinition(0x174, "ia32_sysenter_cs", 0),
            new SimMsrDefinition(0x175, "ia32_sysenter_esp", 0),
            new SimMsrDefinition(0x176, "ia32_sysenter_eip", 0),
            new SimMsrDefinition(0x1a0, "ia32_misc_enable", 0x1),
            new SimMsrDefinition(0x277, "ia32_pat", 0x0007040600070406),
            new SimMsrDefinition(0x480, "ia32_vmx_basic", 0x00DA040000000004, true),
            new SimMsrDefinition(0xC0000080, "ia32_efer", 0),
            new SimMsrDefinition(0xC0000100, "ia32_fs_base", 0),
            new SimMsrDefinition(0xC0000101, "ia32_gs_base", 0),
            new SimMsrDefinition(0xC0000102, "ia32_kernel_gs_base", 0),
        };
    }

    public partial class SimThread
    {
        private Dictionary<uint, ulong> _msrs;

        /// <summary>
        /// Reads an MSR; an address the thread does not implement throws (the #GP of rdmsr).
        /// </summary>
        public ulong ReadMsr(uint address)
        {
            AssertProbeModeAccess();
            ulong value;
            if (!_Msrs().TryGetValue(address, out value))
            {
                throw new BuilderException(String.Format("General protection fault: MSR 0x{0:x} is not implemented on {1}", address, Name));
            }
            return value;
        }

        /// <summary>
        /// Writes an MSR; an unknown address throws. Read-only MSRs are refused before: their
        /// state-tree nodes have no writer.
        /// </summary>
        public void WriteMsr(uint address, ulong value)
        {
            ReadMsr(address);
            _msrs[address] = value;
        }

        private Dictionary<uint, ulong> _Msrs()
        {
            if (_msrs == null)
            {
                _msrs = SimMsrDefinition.All.ToDictionary(d => d.Address, d => d.ResetValue);
                _msrs[0x1b] |= (Index == 0) ? 0x100UL : 0;
            }
            return _msrs;
        }
    }
}
