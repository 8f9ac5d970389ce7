// Stand-in for the host framework's target topology: the logical, physical and group trees of
// the simulated target, the topology service (pins, transport, JTAG chain discovery and
// reconfiguration), and the node-scoped services. It is not the real host; target-specific
// behaviour lives in the simulated target (stubs/Simulation).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

using Intel.Composite.Interface;
using Intel.DAL.Builders;
using Intel.DAL.Common.BinaryUtilities;
using Simulation;

namespace Intel.DAL.Services.TargetTopology
{
    /// <summary>
    /// Which nodes a search returns.
    /// </summary>
    public enum EEnabledType
    {
        /// <summary>Every node.</summary>
        All = 0,
        ALL = All,
        Any = All,
        /// <summary>No filter on the enabled flag.</summary>
        False = All,
        /// <summary>Enabled nodes only.</summary>
        Enabled = 1,
        EnabledOnly = Enabled,
        True = Enabled,
    }

    /// <summary>
    /// The debug-port interface a calibration runs on.
    /// </summary>
    public enum EDebugPortInterfaceType
    {
        eDebugPortInterfaceJtagTck,
        eDebugPortInterfaceI2c,
        eDebugPortInterfaceObs,
    }

    /// <summary>
    /// The kind of link between the probe and the host.
    /// </summary>
    public enum ETransportType
    {
        Usb,
        Dbc,
        Xdp,
    }

    /// <summary>
    /// Thrown when the topology cannot do what is asked.
    /// </summary>
    public class TopologyException : Exception
    {
        /// <summary>
        /// Creates the exception with its message.
        /// </summary>
        public TopologyException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A node of one of the topology trees.
    /// </summary>
    public class Node
    {
        private readonly List<Node> _children = new List<Node>();
        private readonly List<Node> _related = new List<Node>();
        private readonly ConcurrentDictionary<Type, object> _services = new ConcurrentDictionary<Type, object>();

        /// <summary>
        /// Creates a node under a parent (null for a root).
        /// </summary>
        public Node(TargetTopologyService topology, string name, Node parent)
        {
            Topology = topology;
            Name = name;
            Parent = parent;
            if (parent != null)
            {
                parent._children.Add(this);
            }
        }

        /// <summary>
        /// The topology service that built the node.
        /// </summary>
        public TargetTopologyService Topology { get; private set; }

        /// <summary>
        /// Node name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Parent node; null for a root.
        /// </summary>
        public Node Parent { get; private set; }

        /// <summary>
        /// Direct children in order.
        /// </summary>
        public IEnumerable<Node> ChildNodes
        {
            get { return _children; }
        }

        /// <summary>
        /// Nodes of other trees this node is related to (a core to its TAP, a group to its cores).
        /// </summary>
        public List<Node> Related
        {
            get { return _related; }
        }

        /// <summary>
        /// Whether the node takes part in commands.
        /// </summary>
        public virtual bool Enabled
        {
            get { return true; }
        }

        /// <summary>
        /// False once a reconfiguration replaced the trees this node belongs to.
        /// </summary>
        public bool Valid { get; internal set; } = true;

        /// <summary>
        /// The node itself or its nearest ancestor of type T; null when there is none.
        /// </summary>
        public T FindAncestor<T>() where T : class
        {
            for (Node node = this; node != null; node = node.Parent)
            {
                if (node is T)
                {
                    return node as T;
                }
            }
            return null;
        }

        /// <summary>
        /// The enabled descendants of type T, in tree order.
        /// </summary>
        public List<T> FindDescendants<T>() where T : class
        {
            return FindDescendants<T>(EEnabledType.Enabled);
        }

        /// <summary>
        /// The descendants of type T, in tree order.
        /// </summary>
        public List<T> FindDescendants<T>(EEnabledType enabledType) where T : class
        {
            List<T> found = new List<T>();
            _CollectDescendants(found, enabledType);
            return found;
        }

        /// <summary>
        /// Enabled logical threads related to this node.
        /// </summary>
        public List<LNodeThread> FindRelatedLNodeThreads()
        {
            return FindRelatedLNodeThreads(EEnabledType.Enabled);
        }

        /// <summary>
        /// Logical threads related to this node: those below it, below the logical nodes it is
        /// related to, or whose physical nodes sit below it.
        /// </summary>
        public List<LNodeThread> FindRelatedLNodeThreads(EEnabledType enabledType)
        {
            return _FindRelatedLNodes<LNodeThread>(enabledType);
        }

        /// <summary>
        /// Enabled logical uncores related to this node.
        /// </summary>
        public List<LNodeUncore> FindRelatedLNodeUncores()
        {
            return FindRelatedLNodeUncores(EEnabledType.Enabled);
        }

        /// <summary>
        /// Logical uncores related to this node (for a thread or core: the uncore of its domain).
        /// </summary>
        public List<LNodeUncore> FindRelatedLNodeUncores(EEnabledType enabledType)
        {
            List<LNodeUncore> uncores = _FindRelatedLNodes<LNodeUncore>(enabledType);
            if (uncores.Count == 0 && this is LNode)
            {
                LNodeDomain domain = FindAncestor<LNodeDomain>();
                if (domain != null)
                {
                    uncores = domain.FindDescendants<LNodeUncore>(enabledType);
                }
            }
            return uncores;
        }

        /// <summary>
        /// The node's service of type T (the host's registry service when it has one).
        /// </summary>
        public T GetService<T>()
        {
            return (T)_services.GetOrAdd(typeof(T), type => Topology.CreateNodeService(this, type));
        }

        /// <summary>
        /// The node's name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        private void _CollectDescendants<T>(List<T> found, EEnabledType enabledType) where T : class
        {
            foreach (Node child in _children)
            {
                if (child is T && (enabledType != EEnabledType.Enabled || child.Enabled))
                {
                    found.Add(child as T);
                }
                child._CollectDescendants(found, enabledType);
            }
        }

        private List<T> _FindRelatedLNodes<T>(EEnabledType enabledType) where T : LNode
        {
            IEnumerable<Node> roots = new Node[] { this }.Concat(_related);
            List<T> found = new List<T>();
            foreach (Node root in roots.Where(r => r is LNode))
            {
                if (root is T && (enabledType != EEnabledType.Enabled || root.Enabled))
                {
                    found.Add(root as T);
                }
                found.AddRange(root.FindDescendants<T>(enabledType));
            }
            if (this is PNode)
            {
                found.AddRange(Topology.LogicalRoot.FindDescendants<T>(enabledType).Where(l => l.PhysicalNodes.Any(p => _IsAncestorOf(p))));
            }
            return found.Distinct().ToList();
        }

        private bool _IsAncestorOf(Node node)
        {
            for (; node != null; node = node.Parent)
            {
                if (node == this)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// A node of the logical tree.
    /// </summary>
    public class LNode : Node
    {
        /// <summary>
        /// Creates a logical node.
        /// </summary>
        public LNode(TargetTopologyService topology, string name, Node parent) : base(topology, name, parent)
        {
        }

        /// <summary>
        /// Logical children in order.
        /// </summary>
        public IEnumerable<LNode> Children
        {
            get { return ChildNodes.OfType<LNode>(); }
        }

        /// <summary>
        /// The JTAG node that reaches this device; null when none does.
        /// </summary>
        public PNode Jtag { get; set; }

        /// <summary>
        /// The I2C node that reaches this device; null when none does.
        /// </summary>
        public PNode I2c { get; set; }

        /// <summary>
        /// The OBS node of this device; null when it has none.
        /// </summary>
        public PNode Obs { get; set; }

        /// <summary>
        /// The device number of the legacy device list; null for nodes that are no device.
        /// </summary>
        public uint? LegacyDID { get; set; }

        internal IEnumerable<PNode> PhysicalNodes
        {
            get { return new[] { Jtag, I2c, Obs }; }
        }
    }

    /// <summary>
    /// Root of the logical tree.
    /// </summary>
    public class LNodeRoot : LNode
    {
        /// <summary>
        /// Creates the root.
        /// </summary>
        public LNodeRoot(TargetTopologyService topology) : base(topology, "root", null)
        {
        }
    }

    /// <summary>
    /// A domain (one platform) of the logical tree.
    /// </summary>
    public class LNodeDomain : LNode
    {
        /// <summary>
        /// Creates a domain.
        /// </summary>
        public LNodeDomain(TargetTopologyService topology, string name, Node parent) : base(topology, name, parent)
        {
        }
    }

    /// <summary>
    /// A core of the logical tree.
    /// </summary>
    public class LNodeCore : LNode
    {
        /// <summary>
        /// Creates a core over a simulated core.
        /// </summary>
        public LNodeCore(TargetTopologyService topology, SimCore core, Node parent) : base(topology, core.Name, parent)
        {
            SimCore = core;
        }

        /// <summary>
        /// The simulated core.
        /// </summary>
        public SimCore SimCore { get; private set; }
    }

    /// <summary>
    /// A hardware thread of the logical tree.
    /// </summary>
    public class LNodeThread : LNode
    {
        /// <summary>
        /// Creates a thread over a simulated thread.
        /// </summary>
        public LNodeThread(TargetTopologyService topology, SimThread thread, Node parent) : base(topology, thread.Name, parent)
        {
            SimThread = thread;
        }

        /// <summary>
        /// The simulated thread.
        /// </summary>
        public SimThread SimThread { get; private set; }

        /// <inheritdoc/>
        public override bool Enabled
        {
            get { return SimThread.Enabled; }
        }

        /// <summary>
        /// Whether the thread carries a tag ("BSP" for the first thread of the platform).
        /// </summary>
        public bool HasTag(string tag)
        {
            return String.Equals(tag, "BSP", StringComparison.OrdinalIgnoreCase) && SimThread.Index == 0;
        }
    }

    /// <summary>
    /// The uncore of the logical tree.
    /// </summary>
    public class LNodeUncore : LNode
    {
        /// <summary>
        /// Creates the uncore over the simulated uncore.
        /// </summary>
        public LNodeUncore(TargetTopologyService topology, SimUncore uncore, Node parent) : base(topology, uncore.Name, parent)
        {
            SimUncore = uncore;
        }

        /// <summary>
        /// The simulated uncore.
        /// </summary>
        public SimUncore SimUncore { get; private set; }

        /// <summary>
        /// The pins of the uncore's debug port.
        /// </summary>
        public PNodePins Pins { get; set; }
    }

    /// <summary>
    /// A node of the physical tree.
    /// </summary>
    public class PNode : Node
    {
        /// <summary>
        /// Creates a physical node.
        /// </summary>
        public PNode(TargetTopologyService topology, string name, Node parent) : base(topology, name, parent)
        {
        }
    }

    /// <summary>
    /// Root of the physical tree.
    /// </summary>
    public class PNodeRoot : PNode
    {
        /// <summary>
        /// Creates the root.
        /// </summary>
        public PNodeRoot(TargetTopologyService topology) : base(topology, "root", null)
        {
        }

        /// <summary>
        /// The platform domains.
        /// </summary>
        public List<PNodeDomain> Children
        {
            get { return ChildNodes.OfType<PNodeDomain>().ToList(); }
        }
    }

    /// <summary>
    /// A platform domain of the physical tree; it has the name of its logical domain.
    /// </summary>
    public class PNodeDomain : PNode
    {
        /// <summary>
        /// Creates the domain of a simulated platform.
        /// </summary>
        public PNodeDomain(TargetTopologyService topology, SimTarget target, Node parent) : base(topology, target.Name, parent)
        {
            SimTarget = target;
        }

        /// <summary>
        /// The simulated platform.
        /// </summary>
        public SimTarget SimTarget { get; private set; }

        /// <summary>
        /// The platform type.
        /// </summary>
        public string DeviceType
        {
            get { return SimTarget.DeviceType; }
        }
    }

    /// <summary>
    /// A debug port (probe connection) of the physical tree.
    /// </summary>
    public class PNodeDebugPort : PNode
    {
        /// <summary>
        /// Creates the node of a simulated debug port.
        /// </summary>
        public PNodeDebugPort(TargetTopologyService topology, SimDebugPort port, Node parent) : base(topology, "DebugPort" + port.HardwareID, parent)
        {
            SimDebugPort = port;
        }

        /// <summary>
        /// The simulated port.
        /// </summary>
        public SimDebugPort SimDebugPort { get; private set; }

        /// <summary>
        /// Hardware identifier.
        /// </summary>
        public uint HardwareID
        {
            get { return SimDebugPort.HardwareID; }
        }

        /// <summary>
        /// Device type of the port.
        /// </summary>
        public string DeviceType { get; } = "SimProbe";

        /// <summary>
        /// Probe hardware type.
        /// </summary>
        public string HardwareType { get; } = "SimProbe";

        /// <summary>
        /// Name of the probe plug-in.
        /// </summary>
        public string PluginName { get; } = "SimProbePlugin";

        /// <summary>
        /// Link type of the connection.
        /// </summary>
        public string LinkType { get; } = "Sim";

        /// <summary>
        /// Driver version, if known.
        /// </summary>
        public int? DriverVersion { get; } = null;

        /// <summary>
        /// Whether the port drives the others' run control; the only port does.
        /// </summary>
        public bool IsSyncMaster { get; } = true;

        /// <summary>
        /// The next port of the sync chain; null at its end.
        /// </summary>
        public PNodeDebugPort SyncOutDebugPort { get; } = null;
    }

    /// <summary>
    /// Settings of the debug port's scan hardware: which pins are wired, JTAG polling and the
    /// defaults of a power-good pulse. One object per simulated port, kept across reconfigurations.
    /// </summary>
    public class CScanHwRdpi
    {
        /// <summary>
        /// Which pins are not wired (flags); JTAG_ONLY: none but the five JTAG pins.
        /// </summary>
        [Flags]
        public enum EPinsNotWired
        {
            NORMAL_OPERATION = 0,
            DBR = 1,
            PRDY = 2,
            PREQ = 4,
            RESET = 8,
            PWRGOOD = 16,
            JTAG_ONLY = DBR | PRDY | PREQ | RESET | PWRGOOD,
        }

        /// <summary>
        /// Creates the settings of a simulated port.
        /// </summary>
        public CScanHwRdpi(SimDebugPort port)
        {
            SimDebugPort = port;
        }

        /// <summary>
        /// The simulated port.
        /// </summary>
        public SimDebugPort SimDebugPort { get; private set; }

        /// <summary>
        /// TCK frequency in Hz (the simulated port's).
        /// </summary>
        public double TclkRate
        {
            get { return SimDebugPort.TclkRate; }
            set { SimDebugPort.TclkRate = value; }
        }

        /// <summary>
        /// The pins that are not wired (the simulated port's wiring, set by the run-control manager).
        /// </summary>
        public EPinsNotWired PinsNotWired
        {
            get { return (EPinsNotWired)Enum.Parse(typeof(EPinsNotWired), SimDebugPort.PinsNotWired); }
            set { SimDebugPort.PinsNotWired = value.ToString(); }
        }

        /// <summary>Whether the DBR (debug reset) pin is not wired.</summary>
        public bool DbrPinNotWired
        {
            get { return (PinsNotWired & EPinsNotWired.DBR) != 0; }
        }

        /// <summary>Whether the PRDY pin is not wired (run control then polls the TAPs).</summary>
        public bool PrdyPinNotWired
        {
            get { return (PinsNotWired & EPinsNotWired.PRDY) != 0; }
        }

        /// <summary>Whether the PREQ pin is not wired (probe mode is then entered through the TAP).</summary>
        public bool PreqPinNotWired
        {
            get { return (PinsNotWired & EPinsNotWired.PREQ) != 0; }
        }

        /// <summary>Whether the reset pin is not wired (it then reads deasserted).</summary>
        public bool ResetPinNotWired
        {
            get { return (PinsNotWired & EPinsNotWired.RESET) != 0; }
        }

        /// <summary>Whether the PwrGood pin is not wired (it then reads asserted).</summary>
        public bool PwrGoodPinNotWired
        {
            get { return (PinsNotWired & EPinsNotWired.PWRGOOD) != 0; }
        }

        /// <summary>Milliseconds between run-control polls of the TAPs when PRDY is not wired.</summary>
        public uint JtagPollingInterval { get; set; } = 100;

        /// <summary>Milliseconds to wait before a memory scan when PRDY is not wired (or when forced).</summary>
        public uint JtagMemoryScanDelay { get; set; } = 10;

        /// <summary>Whether the memory scan delay applies even with PRDY wired.</summary>
        public bool JtagForceMemoryScanDelay { get; set; }

        /// <summary>Default milliseconds a power-good pulse waits for the power to go and to come back.</summary>
        public uint? PulsePwrGoodTimeOut { get; set; } = 5000;

        /// <summary>Default milliseconds a power-good pulse keeps the power off.</summary>
        public uint? PulsePwrGoodSleep { get; set; } = 100;

        /// <summary>Default hook-wait count (10 µs units) of the power button press that restores power.</summary>
        public uint? PulsePwrGoodCount { get; set; } = 10000;

        /// <summary>Default hook wired to the power button.</summary>
        public uint? PulsePwrGoodHookPin { get; set; } = (uint)SimDebugPort.PowerButtonHook;
    }

    /// <summary>
    /// The pins of a debug port.
    /// </summary>
    public class PNodePins : PNode
    {
        /// <summary>
        /// Creates the pins node of a port with the port's scan hardware settings.
        /// </summary>
        public PNodePins(TargetTopologyService topology, CScanHwRdpi scanHwRdpi, Node parent) : base(topology, "Pins", parent)
        {
            ScanHwRdpi = scanHwRdpi;
        }

        /// <summary>
        /// The scan hardware settings.
        /// </summary>
        public CScanHwRdpi ScanHwRdpi { get; private set; }
    }

    /// <summary>
    /// A JTAG chain of a debug port.
    /// </summary>
    public class PNodeJtag : PNode
    {
        /// <summary>
        /// Creates chain number chain.
        /// </summary>
        public PNodeJtag(TargetTopologyService topology, int chain, CScanHwRdpi rdpi, Node parent) : base(topology, "JtagChain" + chain, parent)
        {
            Chain = chain;
            ScanHwRdpi = rdpi;
        }

        /// <summary>
        /// Chain number on its port.
        /// </summary>
        public int Chain { get; private set; }

        /// <summary>
        /// Number of TAPs on the chain.
        /// </summary>
        public int CurrentChainLength
        {
            get { return FindDescendants<PNodeTap>(EEnabledType.All).Count; }
        }

        /// <summary>
        /// The scan hardware settings of the port.
        /// </summary>
        public CScanHwRdpi ScanHwRdpi { get; private set; }
    }

    /// <summary>
    /// A device reachable by JTAG.
    /// </summary>
    public interface IJtagDevice
    {
        /// <summary>
        /// Position on the chain.
        /// </summary>
        int TapPosition { get; }
    }

    /// <summary>
    /// A TAP on a JTAG chain.
    /// </summary>
    public class PNodeTap : PNode, IJtagDevice
    {
        /// <summary>
        /// Creates the node of a simulated TAP, with the name and IR length the host knows it by.
        /// </summary>
        public PNodeTap(TargetTopologyService topology, SimTap tap, string name, uint irLength, Node parent) : base(topology, name, parent)
        {
            SimTap = tap;
            IrLength = irLength;
        }

        /// <summary>
        /// The simulated TAP.
        /// </summary>
        public SimTap SimTap { get; private set; }

        /// <summary>
        /// The chain.
        /// </summary>
        public new PNodeJtag Parent
        {
            get { return (PNodeJtag)base.Parent; }
        }

        /// <summary>
        /// Instruction register length (as defined for the chain, else as built).
        /// </summary>
        public uint IrLength { get; private set; }

        /// <inheritdoc/>
        public int TapPosition
        {
            get { return SimTap.Position; }
        }

        /// <summary>
        /// The IDCODE the TAP reports; null for a bypass-only TAP.
        /// </summary>
        public uint? IdCode
        {
            get { return SimTap.IdCode; }
        }
    }

    /// <summary>
    /// A selector that switches TAPs in and out of a chain; the simulated chain has none.
    /// </summary>
    public class PNodeTapSelect : PNode
    {
        /// <summary>
        /// Creates a selector.
        /// </summary>
        public PNodeTapSelect(TargetTopologyService topology, string name, Node parent) : base(topology, name, parent)
        {
        }
    }

    /// <summary>
    /// An I2C bus of a debug port.
    /// </summary>
    public class PNodeI2c : PNode
    {
        /// <summary>
        /// Creates a bus node.
        /// </summary>
        public PNodeI2c(TargetTopologyService topology, string name, Node parent) : base(topology, name, parent)
        {
        }
    }

    /// <summary>
    /// Root of the group tree.
    /// </summary>
    public class GNodeRoot : Node
    {
        /// <summary>
        /// Creates the root.
        /// </summary>
        public GNodeRoot(TargetTopologyService topology) : base(topology, "root", null)
        {
        }
    }

    /// <summary>
    /// A group of cores.
    /// </summary>
    public class GNodeCoreGroup : Node
    {
        /// <summary>
        /// Creates a group related to the given cores.
        /// </summary>
        public GNodeCoreGroup(TargetTopologyService topology, string name, Node parent, IEnumerable<LNodeCore> cores) : base(topology, name, parent)
        {
            Related.AddRange(cores);
        }

        /// <summary>
        /// The group's cores.
        /// </summary>
        public List<LNodeCore> FindRelatedLNodeCores(EEnabledType enabledType)
        {
            return Related.OfType<LNodeCore>().Where(c => enabledType != EEnabledType.Enabled || c.Enabled).ToList();
        }

        /// <summary>
        /// Every thread of the group's cores.
        /// </summary>
        public List<LNodeThread> GetAllThreads()
        {
            return FindRelatedLNodeThreads(EEnabledType.All);
        }
    }

    /// <summary>
    /// A TAP that a user defines for a chain by hand: its name, IR length and IDCODE (null for a
    /// bypass-only TAP). A chain definition lists them in chain order, the TAP nearest TDI first.
    /// </summary>
    public class ManualTap
    {
        /// <summary>
        /// Creates a TAP definition.
        /// </summary>
        public ManualTap(string name, uint irLength, uint? idcode)
        {
            Name = name;
            IrLength = irLength;
            IdCode = idcode;
        }

        /// <summary>
        /// TAP name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Instruction register length.
        /// </summary>
        public uint IrLength { get; private set; }

        /// <summary>
        /// IDCODE; null for a bypass-only TAP.
        /// </summary>
        public uint? IdCode { get; private set; }
    }

    /// <summary>
    /// The host's topology service.
    /// </summary>
    public interface IServiceTargetTopology
    {
        /// <summary>Root of the logical tree.</summary>
        LNodeRoot LogicalRoot { get; }

        /// <summary>Root of the physical tree.</summary>
        PNodeRoot PhysicalRoot { get; }

        /// <summary>Root of the group tree.</summary>
        GNodeRoot GroupRoot { get; }

        /// <summary>Milliseconds run control waits for a halt.</summary>
        int HaltTimeout { get; set; }

        /// <summary>Milliseconds a job may run.</summary>
        int JobExecutionTimeout { get; set; }

        /// <summary>How often device discovery is tried.</summary>
        int NumDeviceDiscoveryAttempts { get; set; }

        /// <summary>How often a halt is retried.</summary>
        int NumHaltRetries { get; set; }

        /// <summary>Milliseconds to wait after a package wakes up.</summary>
        int PostPackageWakeupWaitTime { get; set; }

        /// <summary>Milliseconds between a power restore and the reconfiguration it starts.</summary>
        int ReconfigOnPowerWaitTime { get; set; }

        /// <summary>Milliseconds a reconfiguration may take.</summary>
        int ReconfigTimeout { get; set; }

        /// <summary>Whether run control resets the TAPs when a halt fails.</summary>
        bool ResetTapOnHaltFailure { get; set; }

        /// <summary>Whether JTAG scans go ahead without target power.</summary>
        bool DisableTargetPowerCheckForJtagScans { get; set; }

        /// <summary>Whether run control skips polling the TAP status for PRDY after a PIR.</summary>
        bool DisableTapStatusPollForPrdyAfterPir { get; set; }

        /// <summary>Whether boundary scans are validated.</summary>
        bool BoundaryScanValidate { get; set; }

        /// <summary>Whether accessing the trees starts a reconfiguration.</summary>
        bool AutoconfigOnTreeAccess { get; }

        /// <summary>Default of reconfiguring after a power restore.</summary>
        bool AutoReconfigOnPowerEvent { get; }

        /// <summary>Default of reconfiguring after a target reset.</summary>
        bool AutoReconfigOnResetEvent { get; }

        /// <summary>Whether an event ("PwrGood" or "Reset") on a port starts a reconfiguration.</summary>
        bool QueryAutoReconfigOnEvent(PNodeDebugPort debugPort, string eventName);

        /// <summary>Sets whether an event on a port (null: the default) starts a reconfiguration.</summary>
        void SetAutoReconfigOnEvent(PNodeDebugPort debugPort, string eventName, bool enable);

        /// <summary>Rediscovers the target and rebuilds the trees.</summary>
        void Autoconfig();

        /// <summary>Defines the first JTAG chain from a file (lines "name irLength [idcode|none]").</summary>
        void LoadTargetDevices(string filename);

        /// <summary>Defines the TAPs of a chain (TDI first) and rebuilds the trees with them.</summary>
        void DefineJtagChainContents(PNodeJtag jtagChain, List<ManualTap> tapList);

        /// <summary>The physical domain of a name; null when there is none.</summary>
        PNodeDomain GetDomainPNode(string name);

        /// <summary>Threads reached through a debug port.</summary>
        IEnumerable<LNodeThread> FindAllThreadsOnTheSameDebugPort(PNodeDebugPort debugPort);

        /// <summary>Threads reached through a debug port.</summary>
        IEnumerable<LNodeThread> FindAllThreadsOnTheSameDebugPort(PNodeDebugPort debugPort, EEnabledType enabledType);

        /// <summary>Waits while a reconfiguration runs; true when the trees were rebuilt since start-up (nodes may need remapping).</summary>
        bool WaitForReconfig(int timeout, out bool reconfigOccurred);

        /// <summary>The node of the current trees that stands where the given node stood.</summary>
        Node MatchNode(Node device);

        /// <summary>The level of a pin as the probe reports it.</summary>
        bool QueryPinAsserted(PNodeDebugPort debugPort, string pinName);

        /// <summary>The level of a pin of the debug port of a chain.</summary>
        bool IsPinAssertedOnJtagChain(PNodeJtag jtagChain, string pinName);

        /// <summary>Forces the reported level of a pin; it then raises no events.</summary>
        void ForcePinAsserted(PNodeDebugPort debugPort, string pinName, bool asserted);

        /// <summary>Stops forcing a pin; throws when it was not forced.</summary>
        void ForcePinAssertedRemove(PNodeDebugPort debugPort, string pinName);

        /// <summary>Whether a pin is forced.</summary>
        bool QueryPinIsForced(PNodeDebugPort debugPort, string pinName);

        /// <summary>The payload of a pin ("PMode": power state at the last power change).</summary>
        BitData QueryPinPayload(PNodeDebugPort debugPort, string pinName);

        /// <summary>Whether pin events of a port are watched.</summary>
        bool QueryPinEventsActive(PNodeDebugPort debugPort);

        /// <summary>Starts or stops watching pin events of a port.</summary>
        void SetPinEventsActive(PNodeDebugPort debugPort, bool enable);

        /// <summary>Enables (and reconnects) the transport of a port.</summary>
        void TransportEnable(PNodeDebugPort debugPort);

        /// <summary>Disables the transport of a port: scans are refused.</summary>
        void TransportDisable(PNodeDebugPort debugPort);

        /// <summary>Disconnects the transport of a port: scans are refused.</summary>
        void TransportDisconnect(PNodeDebugPort debugPort);

        /// <summary>Resets the TAPs of a chain and reads their IDCODEs, TDI first (null: bypass only).</summary>
        void CaptureTapReset(PNodeJtag jtagChain, int maxDevices, out List<uint?> idcodes, out ETdiTdoContinuity tdoStreamContinuity);

        /// <summary>Loads an instruction into a TAP and finds the length and contents of the data register it selects.</summary>
        BitData DiscoverJtagDrContents(PNodeTap tap, uint instruction, uint maxBitLength, out ETdiTdoContinuity continuity);
    }

    /// <summary>
    /// The stand-in topology service: builds the trees over a simulated target, hands out the
    /// node-scoped services, reports and forces pins, discovers the JTAG chain, and rebuilds the
    /// trees on a reconfiguration (the old nodes turn invalid; TargetReconfigNotification 0, then 1).
    /// Hardware events of the simulated port become TargetHardwareNotification, run-state changes
    /// of its threads TargetRunControlNotification and TargetBreakNotification.
    /// </summary>
    public partial class TargetTopologyService : IServiceTargetTopology
    {
        private const int _irMeasureBits = 1024;

        private readonly object _lock = new object();
        private readonly ManualResetEventSlim _reconfigIdle = new ManualResetEventSlim(true);
        private readonly ConcurrentDictionary<SimDebugPort, CScanHwRdpi> _scanHwRdpis = new ConcurrentDictionary<SimDebugPort, CScanHwRdpi>();
        private readonly ConcurrentDictionary<SimTap, ManualTap> _tapDefinitions = new ConcurrentDictionary<SimTap, ManualTap>();
        private readonly ConcurrentDictionary<SimDebugPort, bool> _pinEventsActive = new ConcurrentDictionary<SimDebugPort, bool>();
        private readonly ConcurrentDictionary<Tuple<SimDebugPort, string>, bool> _autoReconfig = new ConcurrentDictionary<Tuple<SimDebugPort, string>, bool>();
        private int _reconfigurations;

        /// <summary>
        /// Builds the trees of a simulated target.
        /// </summary>
        public TargetTopologyService(IServiceRegistry registry, SimTarget target)
        {
            Registry = registry;
            Target = target;
            Target.DebugPort.HardwareEvent += _OnHardwareEvent;
            _Build();
            Target.RunStateChanged += _OnRunStateChanged;
        }

        /// <summary>
        /// The host registry.
        /// </summary>
        public IServiceRegistry Registry { get; private set; }

        /// <summary>
        /// The simulated target.
        /// </summary>
        public SimTarget Target { get; private set; }

        /// <inheritdoc/>
        public LNodeRoot LogicalRoot { get; private set; }

        /// <inheritdoc/>
        public PNodeRoot PhysicalRoot { get; private set; }

        /// <summary>
        /// Root of the group tree.
        /// </summary>
        public GNodeRoot GroupRoot { get; private set; }

        /// <inheritdoc/>
        public int HaltTimeout { get; set; } = 3000;

        /// <inheritdoc/>
        public int JobExecutionTimeout { get; set; } = 60000;

        /// <inheritdoc/>
        public int NumDeviceDiscoveryAttempts { get; set; } = 3;

        /// <inheritdoc/>
        public int NumHaltRetries { get; set; } = 3;

        /// <inheritdoc/>
        public int PostPackageWakeupWaitTime { get; set; }

        /// <inheritdoc/>
        public int ReconfigOnPowerWaitTime { get; set; }

        /// <inheritdoc/>
        public int ReconfigTimeout { get; set; } = 10000;

        /// <inheritdoc/>
        public bool ResetTapOnHaltFailure { get; set; }

        /// <inheritdoc/>
        public bool DisableTargetPowerCheckForJtagScans { get; set; }

        /// <inheritdoc/>
        public bool DisableTapStatusPollForPrdyAfterPir { get; set; }

        /// <inheritdoc/>
        public bool BoundaryScanValidate { get; set; }

        /// <inheritdoc/>
        public bool AutoconfigOnTreeAccess { get; set; }

        /// <inheritdoc/>
        public bool AutoReconfigOnPowerEvent { get; set; } = true;

        /// <inheritdoc/>
        public bool AutoReconfigOnResetEvent { get; set; }

        /// <inheritdoc/>
        public PNodeDomain GetDomainPNode(string name)
        {
            return PhysicalRoot.FindDescendants<PNodeDomain>(EEnabledType.All).FirstOrDefault(d => d.Name == name);
        }

        /// <inheritdoc/>
        public IEnumerable<LNodeThread> FindAllThreadsOnTheSameDebugPort(PNodeDebugPort debugPort)
        {
            return FindAllThreadsOnTheSameDebugPort(debugPort, EEnabledType.Enabled);
        }

        /// <inheritdoc/>
        public IEnumerable<LNodeThread> FindAllThreadsOnTheSameDebugPort(PNodeDebugPort debugPort, EEnabledType enabledType)
        {
            return debugPort.FindRelatedLNodeThreads(enabledType);
        }

        /// <inheritdoc/>
        public bool QueryAutoReconfigOnEvent(PNodeDebugPort debugPort, string eventName)
        {
            string name = _EventName(eventName);
            bool enable;
            if (debugPort != null && _autoReconfig.TryGetValue(Tuple.Create(debugPort.SimDebugPort, name), out enable))
            {
                return enable;
            }
            return name == "PwrGood" ? AutoReconfigOnPowerEvent : AutoReconfigOnResetEvent;
        }

        /// <inheritdoc/>
        public void SetAutoReconfigOnEvent(PNodeDebugPort debugPort, string eventName, bool enable)
        {
            string name = _EventName(eventName);
            if (debugPort != null)
            {
                _autoReconfig[Tuple.Create(debugPort.SimDebugPort, name)] = enable;
            }
            else if (name == "PwrGood")
            {
                AutoReconfigOnPowerEvent = enable;
            }
            else
            {
                AutoReconfigOnResetEvent = enable;
            }
        }

        /// <inheritdoc/>
        public void Autoconfig()
        {
            Reconfigure(null, () =>
            {
                if (Target.DebugPort.Transport == SimTransport.Enabled)
                {
                    Target.GoToJtagState("RESET");
                }
            });
        }

        /// <inheritdoc/>
        public void LoadTargetDevices(string filename)
        {
            List<ManualTap> taps = new List<ManualTap>();
            string[] lines = File.ReadAllLines(filename);
            for (int i = 0; i < lines.Length; i++)
            {
                string[] fields = lines[i].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 0 || fields[0].StartsWith("#"))
                {
                    continue;
                }
                uint irLength;
                uint idcode = 0;
                string code = fields.Length > 2 ? fields[2] : "none";
                bool bypassOnly = code == "-" || String.Equals(code, "none", StringComparison.OrdinalIgnoreCase);
                if (fields.Length > 3 || !UInt32.TryParse(fields.Length > 1 ? fields[1] : "", out irLength)
                    || (!bypassOnly && !UInt32.TryParse(code.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? code.Substring(2) : code, NumberStyles.HexNumber, null, out idcode)))
                {
                    throw new TopologyException(String.Format("{0}:{1}: expected 'name irLength [idcode|none]', found '{2}'", filename, i + 1, lines[i].Trim()));
                }
                taps.Add(new ManualTap(fields[0], irLength, bypassOnly ? (uint?)null : idcode));
            }
            PNodeJtag chain = PhysicalRoot.FindDescendants<PNodeJtag>(EEnabledType.All).FirstOrDefault();
            if (chain == null)
            {
                throw new TopologyException("The target has no JTAG chain");
            }
            DefineJtagChainContents(chain, taps);
        }

        /// <inheritdoc/>
        public void DefineJtagChainContents(PNodeJtag jtagChain, List<ManualTap> tapList)
        {
            if (jtagChain == null)
            {
                throw new ArgumentNullException("jtagChain");
            }
            if (tapList == null || tapList.Count == 0)
            {
                throw new ArgumentException("A chain definition needs at least one TAP", "tapList");
            }
            List<uint?> idcodes;
            ETdiTdoContinuity continuity;
            CaptureTapReset(jtagChain, 100, out idcodes, out continuity);
            SimTarget target = _SimPort(jtagChain).Target;
            int irTotal = _MeasureChainIr(target);
            target.GoToJtagState("RESET");
            string mismatch = null;
            if (continuity != ETdiTdoContinuity.Continuous || irTotal < 0)
            {
                mismatch = "the chain is broken";
            }
            else if (tapList.Count != idcodes.Count)
            {
                mismatch = String.Format("{0} TAPs defined, {1} found", tapList.Count, idcodes.Count);
            }
            else if (tapList.Sum(t => (long)t.IrLength) != irTotal)
            {
                mismatch = String.Format("{0} IR bits defined, {1} found", tapList.Sum(t => (long)t.IrLength), irTotal);
            }
            else
            {
                for (int i = 0; i < tapList.Count && mismatch == null; i++)
                {
                    if (tapList[i].IdCode != idcodes[i])
                    {
                        mismatch = String.Format("TAP {0} ('{1}') has IDCODE {2}, defined {3}", i, tapList[i].Name, _IdText(idcodes[i]), _IdText(tapList[i].IdCode));
                    }
                }
            }
            if (mismatch != null)
            {
                throw new TopologyException(String.Format("The definition of JTAG chain {0} does not match the target: {1}", jtagChain.Chain, mismatch));
            }
            PNodeDomain domain = jtagChain.FindAncestor<PNodeDomain>();
            Reconfigure(domain == null ? null : domain.Name, () =>
            {
                for (int i = 0; i < tapList.Count; i++)
                {
                    _tapDefinitions[target.Taps[i]] = tapList[i];
                }
            });
        }

        /// <inheritdoc/>
        public bool WaitForReconfig(int timeout, out bool reconfigOccurred)
        {
            int before = _reconfigurations;
            _reconfigIdle.Wait(timeout);
            reconfigOccurred = _reconfigurations != before;
            return _reconfigurations > 0;
        }

        /// <inheritdoc/>
        public Node MatchNode(Node device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            if (device.Valid)
            {
                return device;
            }
            List<Node> path = new List<Node>();
            for (Node node = device; node != null; node = node.Parent)
            {
                path.Insert(0, node);
            }
            Node match = path[0] is LNodeRoot ? LogicalRoot : path[0] is PNodeRoot ? (Node)PhysicalRoot : GroupRoot;
            foreach (Node step in path.Skip(1))
            {
                match = match == null ? null : match.ChildNodes.FirstOrDefault(c => c.Name == step.Name && c.GetType() == step.GetType());
            }
            if (match == null)
            {
                throw new TopologyException(String.Format("No node of the current topology matches '{0}'", String.Join(".", path.Skip(1).Select(n => n.Name))));
            }
            return match;
        }

        /// <inheritdoc/>
        public bool QueryPinAsserted(PNodeDebugPort debugPort, string pinName)
        {
            SimDebugPort port = debugPort.SimDebugPort;
            bool? forced = _Sim(() => port.ForcedLevel(pinName));
            if (forced.HasValue)
            {
                return forced.Value;
            }
            CScanHwRdpi.EPinsNotWired pin;
            if (Enum.TryParse(pinName, true, out pin) && (_ScanHwRdpi(port).PinsNotWired & pin) != 0)
            {
                return pin == CScanHwRdpi.EPinsNotWired.PWRGOOD;
            }
            return port.PinLevel(pinName);
        }

        /// <inheritdoc/>
        public bool IsPinAssertedOnJtagChain(PNodeJtag jtagChain, string pinName)
        {
            return QueryPinAsserted(jtagChain.FindAncestor<PNodeDebugPort>(), pinName);
        }

        /// <inheritdoc/>
        public void ForcePinAsserted(PNodeDebugPort debugPort, string pinName, bool asserted)
        {
            _Sim(() => { debugPort.SimDebugPort.ForcePin(pinName, asserted); return true; });
        }

        /// <inheritdoc/>
        public void ForcePinAssertedRemove(PNodeDebugPort debugPort, string pinName)
        {
            if (!_Sim(() => debugPort.SimDebugPort.ReleaseForcedPin(pinName)))
            {
                throw new TopologyException(String.Format("Pin '{0}' of debug port {1} was not previously forced", pinName, debugPort.HardwareID));
            }
        }

        /// <inheritdoc/>
        public bool QueryPinIsForced(PNodeDebugPort debugPort, string pinName)
        {
            return _Sim(() => debugPort.SimDebugPort.ForcedLevel(pinName)).HasValue;
        }

        /// <inheritdoc/>
        public BitData QueryPinPayload(PNodeDebugPort debugPort, string pinName)
        {
            return _Sim(() => debugPort.SimDebugPort.PinPayload(pinName));
        }

        /// <inheritdoc/>
        public bool QueryPinEventsActive(PNodeDebugPort debugPort)
        {
            bool active;
            return !_pinEventsActive.TryGetValue(debugPort.SimDebugPort, out active) || active;
        }

        /// <inheritdoc/>
        public void SetPinEventsActive(PNodeDebugPort debugPort, bool enable)
        {
            _pinEventsActive[debugPort.SimDebugPort] = enable;
        }

        /// <inheritdoc/>
        public void TransportEnable(PNodeDebugPort debugPort)
        {
            debugPort.SimDebugPort.Transport = SimTransport.Enabled;
        }

        /// <inheritdoc/>
        public void TransportDisable(PNodeDebugPort debugPort)
        {
            debugPort.SimDebugPort.Transport = SimTransport.Disabled;
        }

        /// <inheritdoc/>
        public void TransportDisconnect(PNodeDebugPort debugPort)
        {
            debugPort.SimDebugPort.Transport = SimTransport.Disconnected;
        }

        /// <inheritdoc/>
        public void CaptureTapReset(PNodeJtag jtagChain, int maxDevices, out List<uint?> idcodes, out ETdiTdoContinuity tdoStreamContinuity)
        {
            SimDebugPort port = _SimPort(jtagChain);
            CheckScanPower(jtagChain.FindAncestor<PNodeDebugPort>());
            // After a test-logic reset each TAP holds its IDCODE (32 bits, bit 0 set) or BYPASS (one 0
            // bit); the ones shifted in behind them mark the end of the chain.
            int bits = 32 * (maxDevices + 1);
            BitData ones = ~new BitData(bits);
            BitData stream = _Sim(() =>
            {
                port.Target.GoToJtagState("RESET");
                return port.Target.RawShift(false, ones);
            });
            List<uint?> found = new List<uint?>();
            tdoStreamContinuity = ETdiTdoContinuity.Broken;
            for (int i = 0; i < bits && found.Count <= maxDevices; )
            {
                if (!stream.IsBitOn(i))
                {
                    found.Add(null);
                    i++;
                }
                else if (i + 32 <= bits && stream.Extract(i, 32) != UInt32.MaxValue)
                {
                    found.Add(stream.Extract(i, 32));
                    i += 32;
                }
                else
                {
                    tdoStreamContinuity = i + 32 <= bits ? ETdiTdoContinuity.Continuous : ETdiTdoContinuity.Broken;
                    break;
                }
            }
            // The TAP nearest TDO comes out first.
            found.Reverse();
            idcodes = found.Take(maxDevices).ToList();
        }

        /// <inheritdoc/>
        public BitData DiscoverJtagDrContents(PNodeTap tap, uint instruction, uint maxBitLength, out ETdiTdoContinuity continuity)
        {
            CheckScanPower(tap.FindAncestor<PNodeDebugPort>());
            SimTarget target = tap.SimTap.Target;
            ETdiTdoContinuity found = ETdiTdoContinuity.Broken;
            BitData contents = _Sim(() =>
            {
                target.ShiftIr(tap.SimTap, new BitData((int)tap.IrLength, instruction));
                return MeasureDr(target, tap.SimTap, (int)maxBitLength, out found);
            });
            continuity = found;
            return contents;
        }

        /// <summary>
        /// Rebuilds the trees over the simulated target: raises TargetReconfigNotification 0 (the
        /// domain of the name, null for the whole system), applies the change, marks every old node
        /// invalid, builds new trees, then raises TargetReconfigNotification 1.
        /// </summary>
        public void Reconfigure(string domainName, Action change)
        {
            lock (_lock)
            {
                _PublishReconfig(0, domainName == null ? null : GetDomainPNode(domainName));
                _reconfigIdle.Reset();
                try
                {
                    if (change != null)
                    {
                        change();
                    }
                    foreach (Node root in new Node[] { LogicalRoot, PhysicalRoot, GroupRoot })
                    {
                        _Invalidate(root);
                    }
                    _Build();
                    Interlocked.Increment(ref _reconfigurations);
                }
                finally
                {
                    _reconfigIdle.Set();
                }
                _PublishReconfig(1, domainName == null ? null : GetDomainPNode(domainName));
            }
        }

        /// <summary>
        /// Creates the service of a type for a node: the registry's service when the registry has
        /// one, else the stand-in class that implements the type and is built from a node.
        /// </summary>
        public object CreateNodeService(Node node, Type service)
        {
            object registered = service == typeof(IServiceTargetTopology) ? this : ((ServiceRegistry)Registry).GetService(service, null);
            if (registered != null)
            {
                return registered;
            }
            foreach (Type type in typeof(TargetTopologyService).Assembly.GetTypes().Where(t => !t.IsAbstract && service.IsAssignableFrom(t)))
            {
                ConstructorInfo ctor = type.GetConstructors().FirstOrDefault(c => c.GetParameters().Length == 1 && c.GetParameters()[0].ParameterType.IsAssignableFrom(node.GetType()));
                if (ctor != null)
                {
                    return ctor.Invoke(new object[] { node });
                }
            }
            throw new ServiceRegistryException(String.Format("Node '{0}' has no service {1}", node.Name, service.Name));
        }

        /// <summary>
        /// Throws unless the port's PwrGood is asserted or the power check of scans is disabled.
        /// </summary>
        internal void CheckScanPower(PNodeDebugPort debugPort)
        {
            if (!DisableTargetPowerCheckForJtagScans && debugPort != null && !QueryPinAsserted(debugPort, "PwrGood"))
            {
                throw new TopologyException(String.Format("Target power is off on debug port {0}: no JTAG scan", debugPort.HardwareID));
            }
        }

        /// <summary>
        /// Finds the length of the data register a TAP selects by shifting maxBits zeros and then
        /// ones through it (the first one comes out after length zeros), and puts its contents
        /// back. Null (Broken) when no one comes out within maxBits.
        /// </summary>
        internal static BitData MeasureDr(SimTarget target, SimTap tap, int maxBits, out ETdiTdoContinuity continuity)
        {
            BitData output;
            int length = _MeasureLength(probe => target.ShiftDr(tap, probe), maxBits, out output);
            continuity = length > 0 ? ETdiTdoContinuity.Continuous : ETdiTdoContinuity.Broken;
            if (length <= 0)
            {
                return null;
            }
            BitData contents = output.Copy(0, length);
            target.ShiftDr(tap, contents);
            return contents;
        }

        /// <summary>
        /// The TAP a node reaches: the node itself, the TAP above it, or the TAP of a logical node.
        /// </summary>
        internal static PNodeTap FindTap(Node node)
        {
            PNode physical = node is LNode ? ((LNode)node).Jtag : node as PNode;
            return physical == null ? null : physical.FindAncestor<PNodeTap>();
        }

        /// <summary>
        /// The debug port a node sits under or reaches (a logical node through Jtag, I2c or Obs).
        /// </summary>
        internal static PNodeDebugPort FindDebugPort(Node node)
        {
            LNode logical = node as LNode;
            PNode physical = logical != null ? (logical.Jtag ?? logical.I2c ?? logical.Obs) : node as PNode;
            return physical == null ? null : physical.FindAncestor<PNodeDebugPort>();
        }

        // Runs a call on the simulated target, turning its refusals into topology exceptions.
        private static T _Sim<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (ArgumentException e)
            {
                throw new TopologyException(e.Message);
            }
            catch (InvalidOperationException e)
            {
                throw new TopologyException(e.Message);
            }
        }

        private static SimDebugPort _SimPort(PNodeJtag jtagChain)
        {
            return jtagChain.FindAncestor<PNodeDebugPort>().SimDebugPort;
        }

        private static string _EventName(string eventName)
        {
            foreach (string name in new[] { "PwrGood", "Reset" })
            {
                if (String.Equals(name, eventName, StringComparison.OrdinalIgnoreCase))
                {
                    return name;
                }
            }
            throw new TopologyException(String.Format("No auto-reconfiguration event '{0}'; the events are PwrGood and Reset", eventName));
        }

        private static string _IdText(uint? idcode)
        {
            return idcode.HasValue ? String.Format("0x{0:x8}", idcode.Value) : "none";
        }

        // Shifts maxBits zeros and then maxBits + 1 ones through a register of unknown length: the
        // first one comes out after length zeros. Returns the length (-1 when no one comes out
        // within maxBits) and the bits that came out.
        private static int _MeasureLength(Func<BitData, BitData> shift, int maxBits, out BitData output)
        {
            BitData probe = new BitData(2 * maxBits + 1);
            probe.Initialize(maxBits, maxBits + 1, 1);
            output = shift(probe);
            for (int i = maxBits; i < output.BitSize; i++)
            {
                if (output.IsBitOn(i))
                {
                    return i - maxBits;
                }
            }
            return -1;
        }

        // The sum of the IR lengths, found like a data register length; -1 when nothing comes out.
        private static int _MeasureChainIr(SimTarget target)
        {
            BitData output;
            int length = _MeasureLength(probe => _Sim(() => target.RawShift(true, probe)), _irMeasureBits, out output);
            return length > 0 ? length : -1;
        }

        private CScanHwRdpi _ScanHwRdpi(SimDebugPort port)
        {
            return _scanHwRdpis.GetOrAdd(port, p => new CScanHwRdpi(p));
        }

        private static void _Invalidate(Node node)
        {
            node.Valid = false;
            foreach (Node child in node.ChildNodes)
            {
                _Invalidate(child);
            }
        }

        private void _PublishReconfig(int reconfigEvent, PNodeDomain domain)
        {
            IEventBroker broker = Registry.GetService<IEventBroker>();
            if (broker != null)
            {
                broker.GetEvent<TargetReconfigNotification>().Publish(new TargetReconfigNotification.Args { Event = reconfigEvent, Domain = domain, TreesChanged = reconfigEvent == 1 });
            }
        }

        // A power or reset change of the simulated port: the notification (when the port's pin
        // events are watched), then the reconfiguration the port's settings ask for.
        private void _OnHardwareEvent(SimDebugPort port, int hardwareEvent)
        {
            PNodeDebugPort debugPort = PhysicalRoot.FindDescendants<PNodeDebugPort>(EEnabledType.All).FirstOrDefault(p => p.SimDebugPort == port);
            if (debugPort == null || !QueryPinEventsActive(debugPort))
            {
                return;
            }
            IEventBroker broker = Registry.GetService<IEventBroker>();
            if (broker != null)
            {
                broker.GetEvent<TargetHardwareNotification>().Publish(new TargetHardwareNotification.Args { Event = hardwareEvent, DebugPort = debugPort, PModeValue = port.PinPayload("PMode") });
            }
            if ((hardwareEvent == 3 && QueryAutoReconfigOnEvent(debugPort, "PwrGood")) || (hardwareEvent == 4 && QueryAutoReconfigOnEvent(debugPort, "Reset")))
            {
                if (hardwareEvent == 3)
                {
                    Thread.Sleep(Math.Max(0, ReconfigOnPowerWaitTime));
                }
                PNodeDomain domain = debugPort.FindAncestor<PNodeDomain>();
                Reconfigure(domain == null ? null : domain.Name, null);
            }
        }

        private PNodeTap _NewTap(SimTap tap, PNodeJtag chain)
        {
            ManualTap definition;
            if (_tapDefinitions.TryGetValue(tap, out definition))
            {
                return new PNodeTap(this, tap, definition.Name, definition.IrLength, chain);
            }
            return new PNodeTap(this, tap, tap.Name, (uint)tap.IrLength, chain);
        }

        private void _Build()
        {
            LNodeRoot logicalRoot = new LNodeRoot(this);
            PNodeRoot physicalRoot = new PNodeRoot(this);
            GNodeRoot groupRoot = new GNodeRoot(this);

            PNodeDomain pDomain = new PNodeDomain(this, Target, physicalRoot);
            PNodeDebugPort port = new PNodeDebugPort(this, Target.DebugPort, pDomain);
            PNodePins pins = new PNodePins(this, _ScanHwRdpi(Target.DebugPort), port);
            PNodeJtag chain = new PNodeJtag(this, 0, pins.ScanHwRdpi, port);
            new PNodeI2c(this, "I2c0", port);
            Dictionary<SimTap, PNodeTap> taps = Target.Taps.ToDictionary(t => t, t => _NewTap(t, chain));

            LNodeDomain lDomain = new LNodeDomain(this, Target.Name, logicalRoot);
            uint did = 0;
            List<LNodeCore> cores = new List<LNodeCore>();
            foreach (SimCore simCore in Target.Cores)
            {
                LNodeCore core = new LNodeCore(this, simCore, lDomain);
                core.Jtag = taps[simCore.Tap];
                cores.Add(core);
                foreach (SimThread simThread in simCore.Threads)
                {
                    LNodeThread thread = new LNodeThread(this, simThread, core);
                    thread.Jtag = core.Jtag;
                    thread.LegacyDID = ++did;
                }
            }
            LNodeUncore uncore = new LNodeUncore(this, Target.Uncore, lDomain);
            uncore.Jtag = taps[Target.Uncore.Tap];
            uncore.Pins = pins;
            uncore.LegacyDID = ++did;

            new GNodeCoreGroup(this, "CG0", groupRoot, cores);

            LogicalRoot = logicalRoot;
            PhysicalRoot = physicalRoot;
            GroupRoot = groupRoot;
        }
    }

    /// <summary>
    /// Host notification: a thread halted (0), started (1) or stopped (2).
    /// </summary>
    public class TargetRunControlNotification : CompositeEvent<TargetRunControlNotification.Args>
    {
        /// <summary>What happened, where.</summary>
        public class Args
        {
            /// <summary>0 halt, 1 go, 2 stop.</summary>
            public int Event;

            /// <summary>The thread.</summary>
            public LNodeThread Thread;

            /// <summary>The debug port reaching the thread.</summary>
            public PNodeDebugPort DebugPort;
        }
    }

    /// <summary>
    /// Host notification: a thread stopped at a break; the message starts with "[thread name]".
    /// </summary>
    public class TargetBreakNotification : CompositeEvent<string>
    {
    }

    /// <summary>
    /// Host notification: a reconfiguration started (0) or is done (1).
    /// </summary>
    public class TargetReconfigNotification : CompositeEvent<TargetReconfigNotification.Args>
    {
        /// <summary>What happened, where.</summary>
        public class Args
        {
            /// <summary>0 start, 1 done.</summary>
            public int Event;

            /// <summary>The domain; null for the whole system.</summary>
            public PNodeDomain Domain;

            /// <summary>Whether the trees were rebuilt.</summary>
            public bool TreesChanged;
        }
    }

    /// <summary>
    /// Host notification: a hardware event on a debug port (power, reset, clock).
    /// </summary>
    public class TargetHardwareNotification : CompositeEvent<TargetHardwareNotification.Args>
    {
        /// <summary>What happened, where.</summary>
        public class Args
        {
            /// <summary>The event number.</summary>
            public int Event;

            /// <summary>The debug port.</summary>
            public PNodeDebugPort DebugPort;

            /// <summary>The PMode pin payload at the event.</summary>
            public BitData PModeValue;
        }
    }
}
