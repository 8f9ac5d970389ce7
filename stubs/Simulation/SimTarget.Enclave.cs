// The simulated target's enclave side: the enclave page cache map (EPCM) and the layouts of the
// enclave structures kept in memory (SECS, TCS, SSA). It is not a real target: it starts with one
// enclave, other pages become enclave pages by AddEpcPage; structures are read from and written
// to simulated memory.
using System;
using System.Collections.Generic;
using System.Linq;

using Intel.DAL.Builders;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.IState;

namespace Simulation
{
    /// <summary>
    /// Type of an enclave page.
    /// </summary>
    public enum SimEpcPageType
    {
        Secs = 0,
        Tcs = 1,
        Reg = 2,
    }

    /// <summary>
    /// The EPCM entry of an enclave page.
    /// </summary>
    public class SimEpcmEntry
    {
        /// <summary>Page type.</summary>
        public SimEpcPageType PageType { get; set; }

        /// <summary>Physical address of the enclave's SECS page.</summary>
        public ulong EnclaveSecs { get; set; }

        /// <summary>Linear address the page is mapped at inside the enclave.</summary>
        public ulong EnclaveAddress { get; set; }

        /// <summary>Access rights: bit 0 read, bit 1 write, bit 2 execute.</summary>
        public uint Rights { get; set; } = 7;
    }

    public partial class SimTarget
    {
        private const int _gprSgxSize = 184;

        private static readonly Tuple<string, int, int>[] _secsLayout =
        {
            Tuple.Create("SIZE", 0, 8), Tuple.Create("BASEADDR", 8, 8), Tuple.Create("SSAFRAMESIZE", 16, 4),
            Tuple.Create("MISCSELECT", 20, 4), Tuple.Create("ATTRIBUTES", 48, 8), Tuple.Create("XFRM", 56, 8),
            Tuple.Create("MRENCLAVE", 64, 32), Tuple.Create("MRSIGNER", 128, 32), Tuple.Create("ISVPRODID", 256, 2),
            Tuple.Create("ISVSVN", 258, 2),
        };

        private static readonly Tuple<string, int, int>[] _tcsLayout =
        {
            Tuple.Create("STATE", 0, 8), Tuple.Create("FLAGS", 8, 8), Tuple.Create("OSSA", 16, 8), Tuple.Create("CSSA", 24, 4),
            Tuple.Create("NSSA", 28, 4), Tuple.Create("OENTRY", 32, 8), Tuple.Create("AEP", 40, 8), Tuple.Create("OFSBASGX", 48, 8),
            Tuple.Create("OGSBASGX", 56, 8), Tuple.Create("FSLIMIT", 64, 4), Tuple.Create("GSLIMIT", 68, 4),
        };

        // The general-register area (GPRSGX) that closes every SSA frame.
        private static readonly Tuple<string, int, int>[] _gprSgxLayout =
            new[] { "RAX", "RCX", "RDX", "RBX", "RSP", "RBP", "RSI", "RDI", "R8", "R9", "R10", "R11", "R12", "R13", "R14", "R15", "RFLAGS", "RIP", "URSP", "URBP" }
            .Select((name, i) => Tuple.Create(name, 8 * i, 8))
            .Concat(new[] { Tuple.Create("EXITINFO", 160, 4), Tuple.Create("FSBASE", 168, 8), Tuple.Create("GSBASE", 176, 8) })
            .ToArray();

        private readonly Dictionary<ulong, SimEpcmEntry> _epcm = new Dictionary<ulong, SimEpcmEntry>();

        /// <summary>
        /// Makes the page at a physical address an enclave page of the enclave whose SECS page is
        /// at secs (a SECS page names itself).
        /// </summary>
        public SimEpcmEntry AddEpcPage(ulong page, SimEpcPageType type, ulong secs, ulong enclaveAddress)
        {
            SimEpcmEntry entry = new SimEpcmEntry { PageType = type, EnclaveSecs = _PageOf(secs), EnclaveAddress = enclaveAddress };
            _epcm[_PageOf(page)] = entry;
            return entry;
        }

        /// <summary>
        /// The EPCM entry of the page holding a physical address; throws for a non-enclave page.
        /// </summary>
        public SimEpcmEntry Epcm(ulong physical)
        {
            SimEpcmEntry entry;
            if (!_epcm.TryGetValue(_PageOf(physical), out entry))
            {
                throw new BuilderException(String.Format("0x{0:x} is not in an enclave page", physical));
            }
            return entry;
        }

        /// <summary>
        /// The EPCM entry of a page as a state tree "EPCM".
        /// </summary>
        public StateTreeNode ReadEpcm(ulong physical)
        {
            SimEpcmEntry entry = Epcm(physical);
            StateTreeNode node = new StateTreeNode("EPCM");
            node.Add("VALID", new BitData(1, 1));
            node.Add("R", new BitData(1, entry.Rights & 1));
            node.Add("W", new BitData(1, (entry.Rights >> 1) & 1));
            node.Add("X", new BitData(1, (entry.Rights >> 2) & 1));
            node.Add("PT", new BitData(8, (uint)entry.PageType));
            node.Add("ENCLAVESECS", new BitData(64, entry.EnclaveSecs));
            node.Add("ENCLAVEADDRESS", new BitData(64, entry.EnclaveAddress));
            return node;
        }

        /// <summary>
        /// The SECS of the enclave that owns a physical address ("SECS" tree); outside the
        /// enclave page cache the address itself is read as a SECS.
        /// </summary>
        public StateTreeNode ReadSecs(ulong physical)
        {
            return _ReadStructure("SECS", _SecsOf(physical), _secsLayout);
        }

        /// <summary>
        /// The thread control structure at a physical address ("TCS" tree).
        /// </summary>
        public StateTreeNode ReadTcs(ulong physical)
        {
            return _ReadStructure("TCS", physical, _tcsLayout);
        }

        /// <summary>
        /// The general registers saved in the SSA frame at a physical address ("SSA" tree); the
        /// frame size comes from the enclave's SECS (one page outside the enclave page cache).
        /// </summary>
        public StateTreeNode ReadSsa(ulong physical)
        {
            ulong pages = _epcm.ContainsKey(_PageOf(physical))
                ? Math.Max(1u, BitConverter.ToUInt32(Memory.Read(_SecsOf(physical) + 16, 4), 0)) : 1;
            return _ReadStructure("SSA", physical + (pages * SimMemory.PageSize) - _gprSgxSize, _gprSgxLayout);
        }

        /// <summary>
        /// Opts the enclave owning a physical address into debug: sets ATTRIBUTES.DEBUG (bit 1).
        /// </summary>
        public void SetEnclaveDebug(ulong physical)
        {
            ulong attributes = _SecsOf(physical) + 48;
            byte[] low = Memory.Read(attributes, 1);
            Memory.Write(attributes, new[] { (byte)(low[0] | 2) });
        }

        /// <summary>
        /// Reads (data null) or writes 8 bytes of a debug enclave's page (EDBGRD/EDBGWR); the
        /// address must be 8-byte aligned, in an enclave page, of an enclave opted into debug.
        /// </summary>
        public BitData EnclaveDebugAccess(ulong physical, BitData data)
        {
            Epcm(physical);
            if ((physical & 7) != 0)
            {
                throw new BuilderException(String.Format("Enclave debug access at 0x{0:x} is not 8-byte aligned", physical));
            }
            if ((Memory.Read(_SecsOf(physical) + 48, 1)[0] & 2) == 0)
            {
                throw new BuilderException(String.Format("The enclave of 0x{0:x} is not a debug enclave", physical));
            }
            if (data != null)
            {
                Memory.Write(physical, new BitData(64, data).ReadByteArray(0, 8));
            }
            return new BitData(64, Memory.Read(physical, 8));
        }

        // The enclave the target starts with, not opted into debug: three pages at linear
        // 0x70000000 (TCS at 0x11000, a regular page at 0x12000 and one SSA frame at 0x13000),
        // with its SECS at physical 0x10000.
        private void _LoadEnclave()
        {
            Memory.Write(0x10000, BitConverter.GetBytes(0x3000ul).Concat(BitConverter.GetBytes(0x70000000ul)).Concat(BitConverter.GetBytes(1u)).ToArray());
            Memory.Write(0x11000 + 16, BitConverter.GetBytes(0x2000ul));
            AddEpcPage(0x10000, SimEpcPageType.Secs, 0x10000, 0);
            AddEpcPage(0x11000, SimEpcPageType.Tcs, 0x10000, 0x70000000);
            AddEpcPage(0x12000, SimEpcPageType.Reg, 0x10000, 0x70001000);
            AddEpcPage(0x13000, SimEpcPageType.Reg, 0x10000, 0x70002000);
        }

        private ulong _SecsOf(ulong physical)
        {
            SimEpcmEntry entry;
            return _epcm.TryGetValue(_PageOf(physical), out entry) ? entry.EnclaveSecs : physical;
        }

        private static ulong _PageOf(ulong physical)
        {
            return physical & ~(ulong)(SimMemory.PageSize - 1);
        }

        private StateTreeNode _ReadStructure(string name, ulong physical, Tuple<string, int, int>[] layout)
        {
            StateTreeNode node = new StateTreeNode(name);
            foreach (Tuple<string, int, int> field in layout)
            {
                node.Add(field.Item1, new BitData(field.Item3 * 8, Memory.Read(physical + (ulong)field.Item2, field.Item3)));
            }
            return node;
        }
    }
}
