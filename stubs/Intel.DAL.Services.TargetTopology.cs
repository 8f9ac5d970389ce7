// Stand-in for the host framework's target topology: the logical, physical and group trees of
// the simulated target, the topology service, and the node-scoped services. It is not the real
// host; target-specific behaviour lives in the simulated target (stubs/Simulation).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Intel.Composite.Interface;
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
    /// Settings of the debug port's scan hardware.
    /// </summary>
    public class CScanHwRdpi
    {
        /// <summary>
        /// Which pins are wired.
        /// </summary>
        public enum EPinsNotWired
        {
            NORMAL_OPERATION,
            JTAG_ONLY,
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
        /// TCK frequency in Hz.
        /// </summary>
        public double TclkRate { get; set; } = 10000000.0;
    }

    /// <summary>
    /// The pins of a debug port.
    /// </summary>
    public class PNodePins : PNode
    {
        /// <summary>
        /// Creates the pins node of a port.
        /// </summary>
        public PNodePins(TargetTopologyService topology, SimDebugPort port, Node parent) : base(topology, "Pins", parent)
        {
            ScanHwRdpi = new CScanHwRdpi(port);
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
        /// Creates the node of a simulated TAP.
        /// </summary>
        public PNodeTap(TargetTopologyService topology, SimTap tap, Node parent) : base(topology, tap.Name, parent)
        {
            SimTap = tap;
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
        /// Instruction register length.
        /// </summary>
        public uint IrLength
        {
            get { return (uint)SimTap.IrLength; }
        }

        /// <inheritdoc/>
        public int TapPosition
        {
            get { return SimTap.Position; }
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
    /// A TAP that a user defines for a chain by hand.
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

        /// <summary>The physical domain of a name; null when there is none.</summary>
        PNodeDomain GetDomainPNode(string name);

        /// <summary>Threads reached through a debug port.</summary>
        IEnumerable<LNodeThread> FindAllThreadsOnTheSameDebugPort(PNodeDebugPort debugPort);

        /// <summary>Threads reached through a debug port.</summary>
        IEnumerable<LNodeThread> FindAllThreadsOnTheSameDebugPort(PNodeDebugPort debugPort, EEnabledType enabledType);

        /// <summary>Waits while a reconfiguration runs; true when one ran (nodes must be remapped).</summary>
        bool WaitForReconfig(int timeout, out bool reconfigOccurred);

        /// <summary>The node of the current trees that stands where the given node stood.</summary>
        Node MatchNode(Node device);
    }

    /// <summary>
    /// The stand-in topology service: builds the trees over a simulated target and hands out the
    /// node-scoped services.
    /// </summary>
    public partial class TargetTopologyService : IServiceTargetTopology
    {
        private readonly object _lock = new object();

        /// <summary>
        /// Builds the trees of a simulated target.
        /// </summary>
        public TargetTopologyService(IServiceRegistry registry, SimTarget target)
        {
            Registry = registry;
            Target = target;
            _Build();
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
        public bool WaitForReconfig(int timeout, out bool reconfigOccurred)
        {
            reconfigOccurred = false;
            return false;
        }

        /// <inheritdoc/>
        public Node MatchNode(Node device)
        {
            return device;
        }

        /// <summary>
        /// Creates the service of a type for a node: the registry's service when the registry has
        /// one, else the stand-in class that implements the type and is built from a node.
        /// </summary>
        public object CreateNodeService(Node node, Type service)
        {
            object registered = service == typeof(IServiceTargetTopology) ? this : ((ServiceRegistry)Registry).GetService(service, null, null);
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

        private void _Build()
        {
            LNodeRoot logicalRoot = new LNodeRoot(this);
            PNodeRoot physicalRoot = new PNodeRoot(this);
            GNodeRoot groupRoot = new GNodeRoot(this);

            PNodeDomain pDomain = new PNodeDomain(this, Target, physicalRoot);
            PNodeDebugPort port = new PNodeDebugPort(this, Target.DebugPort, pDomain);
            PNodePins pins = new PNodePins(this, Target.DebugPort, port);
            PNodeJtag chain = new PNodeJtag(this, 0, pins.ScanHwRdpi, port);
            Dictionary<SimTap, PNodeTap> taps = Target.Taps.ToDictionary(t => t, t => new PNodeTap(this, t, chain));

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
