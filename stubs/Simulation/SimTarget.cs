// The simulated target that the host stand-in drives in place of a real probe and CPU.
// It is not a real target: it keeps plain state (threads, memory, JTAG chain, pins) that the
// stand-in services and job operations read and change.
using System;
using System.Collections.Generic;
using System.Linq;

using Intel.DAL.Common.BinaryUtilities;

namespace Simulation
{
    /// <summary>
    /// One simulated platform: cores with threads, an uncore, memory, one debug port with one JTAG chain.
    /// </summary>
    public partial class SimTarget
    {
        /// <summary>
        /// Builds a platform with the given number of cores and threads per core.
        /// </summary>
        public SimTarget(string name = "D0", int cores = 2, int threadsPerCore = 2)
        {
            Name = name;
            Memory = new SimMemory();
            DebugPort = new SimDebugPort(this);
            for (int c = 0; c < cores; c++)
            {
                SimCore core = new SimCore(this, c);
                Cores.Add(core);
                for (int t = 0; t < threadsPerCore; t++)
                {
                    core.Threads.Add(new SimThread(core, c * threadsPerCore + t));
                }
            }
            Uncore = new SimUncore(this);
            foreach (SimCore core in Cores)
            {
                Taps.Add(core.Tap = new SimTap(this, Taps.Count, "TAP_" + core.Name, 8, 0x0A0B0013u + ((uint)core.Index << 12)));
            }
            Taps.Add(Uncore.Tap = new SimTap(this, Taps.Count, "TAP_" + Uncore.Name, 8, 0x0C0D0013u));
            // As the target's software left it: a monitor runs on the last thread (T3) in VMX root
            // operation with its current VMCS at 0x5000, and one enclave is loaded.
            Threads.Last().EnterVmx(SimVmxMode.Root, 0x5000);
            _LoadEnclave();
        }

        /// <summary>
        /// Domain name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Platform type reported by the physical tree.
        /// </summary>
        public string DeviceType { get; set; } = "SIM";

        /// <summary>
        /// Guards the target state against jobs running on several threads.
        /// </summary>
        public object Lock { get; } = new object();

        /// <summary>
        /// The physical memory, shared by all threads.
        /// </summary>
        public SimMemory Memory { get; private set; }

        /// <summary>
        /// The cores in order.
        /// </summary>
        public List<SimCore> Cores { get; } = new List<SimCore>();

        /// <summary>
        /// The uncore.
        /// </summary>
        public SimUncore Uncore { get; private set; }

        /// <summary>
        /// The only debug port.
        /// </summary>
        public SimDebugPort DebugPort { get; private set; }

        /// <summary>
        /// The TAPs of the JTAG chain, in chain order.
        /// </summary>
        public List<SimTap> Taps { get; } = new List<SimTap>();

        /// <summary>
        /// All threads in order.
        /// </summary>
        public IEnumerable<SimThread> Threads
        {
            get { return Cores.SelectMany(c => c.Threads); }
        }
    }

    /// <summary>
    /// A simulated core.
    /// </summary>
    public partial class SimCore
    {
        /// <summary>
        /// Creates core number index.
        /// </summary>
        public SimCore(SimTarget target, int index)
        {
            Target = target;
            Index = index;
            Name = "C" + index;
        }

        /// <summary>
        /// The platform.
        /// </summary>
        public SimTarget Target { get; private set; }

        /// <summary>
        /// Position among the cores.
        /// </summary>
        public int Index { get; private set; }

        /// <summary>
        /// Core name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The core's threads.
        /// </summary>
        public List<SimThread> Threads { get; } = new List<SimThread>();

        /// <summary>
        /// The core's TAP.
        /// </summary>
        public SimTap Tap { get; set; }
    }

    /// <summary>
    /// The simulated uncore.
    /// </summary>
    public partial class SimUncore
    {
        /// <summary>
        /// Creates the uncore.
        /// </summary>
        public SimUncore(SimTarget target)
        {
            Target = target;
        }

        /// <summary>
        /// The platform.
        /// </summary>
        public SimTarget Target { get; private set; }

        /// <summary>
        /// Uncore name.
        /// </summary>
        public string Name { get; } = "UC0";

        /// <summary>
        /// The uncore's TAP.
        /// </summary>
        public SimTap Tap { get; set; }
    }

    /// <summary>
    /// A simulated hardware thread: registers and run state.
    /// </summary>
    public partial class SimThread
    {
        /// <summary>
        /// Creates thread number index of a core.
        /// </summary>
        public SimThread(SimCore core, int index)
        {
            Core = core;
            Index = index;
            Name = "T" + index;
            ResetRegisters();
        }

        /// <summary>
        /// The core.
        /// </summary>
        public SimCore Core { get; private set; }

        /// <summary>
        /// The platform.
        /// </summary>
        public SimTarget Target
        {
            get { return Core.Target; }
        }

        /// <summary>
        /// Position among all threads.
        /// </summary>
        public int Index { get; private set; }

        /// <summary>
        /// Thread name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Whether the thread takes part in commands.
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Whether the thread is halted (in probe mode); a new thread is halted.
        /// </summary>
        public bool Halted { get; set; } = true;

        /// <summary>
        /// The register file by lower-case name.
        /// </summary>
        public Dictionary<string, BitData> Registers { get; } = new Dictionary<string, BitData>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Sets every register to its reset value.
        /// </summary>
        public void ResetRegisters()
        {
            foreach (SimRegisterDefinition definition in SimRegisterDefinition.All)
            {
                Registers[definition.Name] = new BitData(definition.Width, definition.ResetValue);
            }
        }
    }

    /// <summary>
    /// A register of the simulated threads: name, width, reset value and named bit fields.
    /// </summary>
    public class SimRegisterDefinition
    {
        /// <summary>
        /// Creates a definition.
        /// </summary>
        public SimRegisterDefinition(string name, int width, ulong resetValue, params SimRegisterDefinition[] fields)
        {
            Name = name;
            Width = width;
            ResetValue = resetValue;
            Fields = fields;
        }

        /// <summary>
        /// Register or field name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Width in bits.
        /// </summary>
        public int Width { get; private set; }

        /// <summary>
        /// For a field, its lowest bit; 0 for a register.
        /// </summary>
        public int Start { get; private set; }

        /// <summary>
        /// Value after reset.
        /// </summary>
        public ulong ResetValue { get; private set; }

        /// <summary>
        /// Named bit fields.
        /// </summary>
        public SimRegisterDefinition[] Fields { get; private set; }

        /// <summary>
        /// For a register whose low bits are another register (rax over eax), that register's name.
        /// </summary>
        public string Low { get; private set; }

        /// <summary>
        /// A register whose low bits are another register.
        /// </summary>
        public static SimRegisterDefinition Over(string name, int width, string low, params SimRegisterDefinition[] fields)
        {
            SimRegisterDefinition register = new SimRegisterDefinition(name, width, 0, fields);
            register.Low = low;
            return register;
        }

        /// <summary>
        /// A bit field.
        /// </summary>
        public static SimRegisterDefinition Field(string name, int start, int width)
        {
            SimRegisterDefinition field = new SimRegisterDefinition(name, width, 0);
            field.Start = start;
            return field;
        }

        /// <summary>
        /// The registers every simulated thread has; the 64-bit ones hold the 32-bit ones as their
        /// low bits, and each segment register has a "<seg>as" node with the selector as field.
        /// </summary>
        public static readonly SimRegisterDefinition[] All = new SimRegisterDefinition[]
        {
            new SimRegisterDefinition("eax", 32, 0),
            new SimRegisterDefinition("ebx", 32, 0),
            new SimRegisterDefinition("ecx", 32, 0),
            new SimRegisterDefinition("edx", 32, 0),
            new SimRegisterDefinition("esi", 32, 0),
            new SimRegisterDefinition("edi", 32, 0),
            new SimRegisterDefinition("ebp", 32, 0),
            new SimRegisterDefinition("esp", 32, 0),
            new SimRegisterDefinition("eip", 32, 0xFFF0),
            new SimRegisterDefinition("eflags", 32, 0x2,
                Field("cf", 0, 1), Field("pf", 2, 1), Field("af", 4, 1), Field("zf", 6, 1), Field("sf", 7, 1),
                Field("tf", 8, 1), Field("if", 9, 1), Field("df", 10, 1), Field("of", 11, 1), Field("iopl", 12, 2)),
            new SimRegisterDefinition("cs", 16, 0xF000),
            new SimRegisterDefinition("ds", 16, 0),
            new SimRegisterDefinition("es", 16, 0),
            new SimRegisterDefinition("ss", 16, 0),
            new SimRegisterDefinition("fs", 16, 0),
            new SimRegisterDefinition("gs", 16, 0),
            // The code segment's attributes; d (bit 0) set marks 16-bit code in protected mode, as
            // the asm/dasm commands read it.
            new SimRegisterDefinition("csar", 32, 0, Field("d", 0, 1)),
            new SimRegisterDefinition("cr0", 32, 0x60000010,
                Field("pe", 0, 1), Field("pg", 31, 1)),
            new SimRegisterDefinition("cr3", 32, 0),
            new SimRegisterDefinition("cr4", 32, 0),
            new SimRegisterDefinition("r8", 64, 0),
            new SimRegisterDefinition("r9", 64, 0),
            new SimRegisterDefinition("r10", 64, 0),
            new SimRegisterDefinition("r11", 64, 0),
            new SimRegisterDefinition("r12", 64, 0),
            new SimRegisterDefinition("r13", 64, 0),
            new SimRegisterDefinition("r14", 64, 0),
            new SimRegisterDefinition("r15", 64, 0),
        }.Concat(new[] { "ax", "bx", "cx", "dx", "si", "di", "bp", "sp", "ip", "flags" }.Select(n => Over("r" + n, 64, "e" + n)))
         .Concat(new[] { "cs", "ss", "ds", "es", "fs", "gs" }.Select(n => Over(n + "as", 16, n, Field(n, 0, 16))))
         .ToArray();
    }

    /// <summary>
    /// A TAP of the simulated JTAG chain.
    /// </summary>
    public partial class SimTap
    {
        /// <summary>
        /// Creates a TAP at a chain position.
        /// </summary>
        public SimTap(SimTarget target, int position, string name, int irLength, uint? idcode)
        {
            Target = target;
            Position = position;
            Name = name;
            IrLength = irLength;
            IdCode = idcode;
        }

        /// <summary>
        /// The platform.
        /// </summary>
        public SimTarget Target { get; private set; }

        /// <summary>
        /// Position in the chain (0 nearest TDI).
        /// </summary>
        public int Position { get; private set; }

        /// <summary>
        /// TAP name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Instruction register length in bits.
        /// </summary>
        public int IrLength { get; private set; }

        /// <summary>
        /// The IDCODE; null for a bypass-only TAP.
        /// </summary>
        public uint? IdCode { get; private set; }
    }

    /// <summary>
    /// The simulated debug port (the probe connection): pins and their settings.
    /// </summary>
    public partial class SimDebugPort
    {
        /// <summary>
        /// Creates the port of a platform.
        /// </summary>
        public SimDebugPort(SimTarget target)
        {
            Target = target;
        }

        /// <summary>
        /// The platform.
        /// </summary>
        public SimTarget Target { get; private set; }

        /// <summary>
        /// Hardware identifier.
        /// </summary>
        public uint HardwareID { get; set; } = 1;

        /// <summary>
        /// Pin levels by name (true = asserted).
        /// </summary>
        public Dictionary<string, bool> Pins { get; } = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            { "PwrGood", true },
        };
    }

    /// <summary>
    /// Sparse byte-addressed memory kept in 4 KiB pages made on first write; bytes never
    /// written read as 0. Bytes a core writes stay in that core's write-back cache (every core
    /// reads them there) until written back or dropped.
    /// </summary>
    public class SimMemory
    {
        /// <summary>
        /// Size of a memory page in bytes.
        /// </summary>
        public const int PageSize = 0x1000;

        private readonly Dictionary<ulong, byte[]> _pages = new Dictionary<ulong, byte[]>();
        private readonly Dictionary<SimCore, Dictionary<ulong, byte>> _cached = new Dictionary<SimCore, Dictionary<ulong, byte>>();

        /// <summary>
        /// Reads count bytes from an address.
        /// </summary>
        public byte[] Read(ulong address, int count)
        {
            byte[] data = new byte[count];
            lock (_pages)
            {
                _ForEachPage(address, count, false, (page, offset, done, n) =>
                {
                    if (page != null)
                    {
                        Array.Copy(page, offset, data, done, n);
                    }
                });
                foreach (KeyValuePair<ulong, byte> cached in _cached.Values.SelectMany(c => c).Where(b => b.Key - address < (ulong)count))
                {
                    data[cached.Key - address] = cached.Value;
                }
            }
            return data;
        }

        /// <summary>
        /// Writes bytes at an address: into the cache of a core, or into memory when core is null.
        /// </summary>
        public void Write(ulong address, byte[] data, SimCore core = null)
        {
            lock (_pages)
            {
                foreach (Dictionary<ulong, byte> cache in _cached.Values)
                {
                    cache.Keys.Where(at => at - address < (ulong)data.Length).ToList().ForEach(at => cache.Remove(at));
                }
                if (core == null)
                {
                    _WritePages(address, data);
                    return;
                }
                Dictionary<ulong, byte> target;
                if (!_cached.TryGetValue(core, out target))
                {
                    _cached[core] = target = new Dictionary<ulong, byte>();
                }
                for (int i = 0; i < data.Length; i++)
                {
                    target[address + (ulong)i] = data[i];
                }
            }
        }

        /// <summary>
        /// Empties the cache of a core: with writeBack its bytes go to memory first, else they are lost.
        /// </summary>
        public void Invalidate(SimCore core, bool writeBack)
        {
            lock (_pages)
            {
                Dictionary<ulong, byte> cached;
                if (_cached.TryGetValue(core, out cached) && writeBack)
                {
                    cached.ToList().ForEach(b => _WritePages(b.Key, new[] { b.Value }));
                }
                _cached.Remove(core);
            }
        }

        private void _WritePages(ulong address, byte[] data)
        {
            _ForEachPage(address, data.Length, true, (page, offset, done, n) => Array.Copy(data, done, page, offset, n));
        }

        // Calls visit(page, offset in the page, offset in the range, byte count) for each page the
        // count bytes from address touch; a page never written is null unless create makes it.
        private void _ForEachPage(ulong address, int count, bool create, Action<byte[], int, int, int> visit)
        {
            for (int done = 0; done < count;)
            {
                byte[] page;
                ulong at = address + (ulong)done;
                int offset = (int)(at % PageSize);
                int n = Math.Min(count - done, PageSize - offset);
                if (!_pages.TryGetValue(at - (ulong)offset, out page) && create)
                {
                    _pages[at - (ulong)offset] = page = new byte[PageSize];
                }
                visit(page, offset, done, n);
                done += n;
            }
        }
    }
}
