// The simulated target's probe-mode side of a thread: the access check for halted threads, the
// probe instruction and data registers (PIR, PDR), the scratch registers probe instructions run
// on, and the CPUID table. It is not a real target: plain values, no timing.
using System;
using System.Collections.Generic;
using System.Linq;

using Intel.DAL.Builders;
using Intel.DAL.Common.BinaryUtilities;

namespace Simulation
{
    public partial class SimThread
    {
        // Leaves whose result depends on the subleaf in ecx.
        private static readonly uint[] _subleafLeaves = { 0x4, 0x7, 0xB, 0xD, 0x12 };

        private Dictionary<Tuple<uint, uint>, uint[]> _cpuid;
        private Dictionary<string, uint> _probeScratch;

        /// <summary>
        /// The probe instruction register: the instruction the next submit runs.
        /// </summary>
        public string Pir { get; set; }

        /// <summary>
        /// The probe data register (64 bits): what probe-mode code hands to the debugger.
        /// </summary>
        public BitData Pdr { get; set; } = new BitData(64);

        /// <summary>
        /// The 32-bit general registers probe instructions run on. They start as a copy of the
        /// thread's registers at the first probe instruction and keep their values afterwards;
        /// the thread's own registers are not changed (its state was saved on probe-mode entry).
        /// </summary>
        public Dictionary<string, uint> ProbeScratch
        {
            get
            {
                if (_probeScratch == null)
                {
                    _probeScratch = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
                    foreach (string name in new[] { "eax", "ebx", "ecx", "edx", "esi", "edi", "ebp", "esp" })
                    {
                        _probeScratch[name] = Registers[name].ToUInt32();
                    }
                }
                return _probeScratch;
            }
        }

        /// <summary>
        /// Throws ProcessorNotHaltedException unless the thread is halted (in probe mode), the
        /// only state in which its registers, MSRs and memory can be reached.
        /// </summary>
        public void AssertProbeModeAccess()
        {
            if (!Halted)
            {
                throw new ProcessorNotHaltedException(String.Format("{0} is running; halt it first", Name));
            }
        }

        /// <summary>
        /// The CPUID result {eax, ebx, ecx, edx} for a leaf and subleaf (the subleaf only counts
        /// for leaves that have subleaves); leaves the thread does not report give zeros.
        /// </summary>
        public uint[] Cpuid(uint leaf, uint subleaf)
        {
            uint[] result;
            _Cpuid().TryGetValue(_CpuidKey(leaf, subleaf), out result);
            return (result ?? new uint[4]).ToArray();
        }

        /// <summary>
        /// Sets the CPUID result of a leaf and subleaf.
        /// </summary>
        public void SetCpuid(uint leaf, uint subleaf, uint eax, uint ebx, uint ecx, uint edx)
        {
            _Cpuid()[_CpuidKey(leaf, subleaf)] = new[] { eax, ebx, ecx, edx };
        }

        private static Tuple<uint, uint> _CpuidKey(uint leaf, uint subleaf)
        {
            return Tuple.Create(leaf, _subleafLeaves.Contains(leaf) ? subleaf : 0u);
        }

        // The table of a thread: vendor "SimulatedCPU", APIC ID = thread index, VMX and SGX
        // reported, topology leaf 0xB from the simulated cores and threads.
        private Dictionary<Tuple<uint, uint>, uint[]> _Cpuid()
        {
            if (_cpuid == null)
            {
                _cpuid = new Dictionary<Tuple<uint, uint>, uint[]>();
                uint apicId = (uint)Index;
                uint threadsPerCore = (uint)Core.Threads.Count;
                uint threads = (uint)Target.Threads.Count();
                uint coreShift = 0;
                while ((1u << (int)coreShift) < threads)
                {
                    coreShift++;
                }
                SetCpuid(0x0, 0, 0xB, _Chars(0), _Chars(8), _Chars(4));
                SetCpuid(0x1, 0, 0x000906EA, (apicId << 24) | (threads << 16) | (8 << 8), 0x009A2221, 0xBFEBFBFF);
                SetCpuid(0x7, 0, 0, 0x5, 0, 0);
                SetCpuid(0xB, 0, 1, threadsPerCore, 0x100, apicId);
                SetCpuid(0xB, 1, coreShift, threads, 0x201, apicId);
                SetCpuid(0x80000000, 0, 0x80000008, 0, 0, 0);
                SetCpuid(0x80000001, 0, 0, 0, 0x1, 0x20100800);
                SetCpuid(0x80000008, 0, 0x3027, 0, 0, 0);
            }
            return _cpuid;
        }

        // Four characters of the vendor text, first character lowest.
        private static uint _Chars(int index)
        {
            const string vendor = "SimulatedCPU";
            return (uint)(vendor[index] | (vendor[index + 1] << 8) | (vendor[index + 2] << 16) | (vendor[index + 3] << 24));
        }
    }
}
