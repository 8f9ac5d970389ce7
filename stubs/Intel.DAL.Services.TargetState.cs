// Stand-in for the host framework's target-state service: the state tree of a device, queried
// with the navigation language. It is not the real host: a view over the simulated target
// (stubs/Simulation), built fresh for each request.
using System;
using System.Collections.Generic;
using System.Linq;

using Intel.DAL.Common.IState;
using Intel.DAL.Services.TargetTopology;
using Simulation;

namespace Intel.DAL.Services.TargetState
{
    /// <summary>
    /// One node a navigation query matched.
    /// </summary>
    public class TargetStatePackage
    {
        /// <summary>
        /// Creates the package of a matched node.
        /// </summary>
        public TargetStatePackage(IStateNav targetStateNav)
        {
            TargetStateNav = targetStateNav;
        }

        /// <summary>
        /// A navigator on a copy of the matched node, with its values and children.
        /// </summary>
        public IStateNav TargetStateNav { get; private set; }
    }

    /// <summary>
    /// The target state of a device.
    /// </summary>
    public interface IServiceTargetState
    {
        /// <summary>The device's whole state tree.</summary>
        IStateNav GetTargetStateTreeDeviceRoot();

        /// <summary>The nodes a navigation query matches below the device root (none: empty).</summary>
        List<TargetStatePackage> ResolveStateNavigationLanguageIntoTargetStatePackageList(string stateQuery);
    }

    /// <summary>
    /// The stand-in target-state service of a node.
    /// </summary>
    public class ServiceTargetState : IServiceTargetState
    {
        private readonly Node _node;

        /// <summary>
        /// The service of a device node.
        /// </summary>
        public ServiceTargetState(Node node)
        {
            _node = node;
        }

        /// <inheritdoc/>
        public IStateNav GetTargetStateTreeDeviceRoot()
        {
            lock (_node.Topology.Target.Lock)
            {
                return new StateNav(TargetStateTrees.Build(_node).Snapshot(null, true, false));
            }
        }

        /// <inheritdoc/>
        public List<TargetStatePackage> ResolveStateNavigationLanguageIntoTargetStatePackageList(string stateQuery)
        {
            lock (_node.Topology.Target.Lock)
            {
                return SimStateQuery.Resolve(TargetStateTrees.Build(_node), stateQuery)
                    .Select(n => new TargetStatePackage(new StateNav(n.Snapshot(null, true, false))))
                    .ToList();
            }
        }
    }

    /// <summary>
    /// Builds the state tree of a topology node from the simulated part behind it.
    /// </summary>
    internal static class TargetStateTrees
    {
        /// <summary>
        /// The tree of a thread or core; other devices get a root with the debug port's pins.
        /// </summary>
        public static SimStateNode Build(Node node)
        {
            if (node is LNodeThread)
            {
                return ((LNodeThread)node).SimThread.BuildStateTree();
            }
            if (node is LNodeCore)
            {
                return ((LNodeCore)node).SimCore.BuildStateTree();
            }
            SimStateNode root = new SimStateNode(node.Name);
            root.Add(SimStateNode.Pins(node.Topology.Target.DebugPort));
            return root;
        }
    }
}
