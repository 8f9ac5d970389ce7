// Stand-in for the host framework's pre-scan services. It is not the real host: views of the
// pre-scans the simulated target keeps for a thread (EC_MinState) and for a TAP (TapAccess,
// SwitchToGpcCoreGroup), and of the platform's deferral of TAP idle transitions.
using System;
using System.Collections.Generic;
using System.Linq;

using Intel.DAL.Services.TargetTopology;
using Simulation;

namespace Intel.DAL.Services.PreScan
{
    /// <summary>
    /// A state of a pre-scan.
    /// </summary>
    public interface IPreScanState
    {
        /// <summary>State name.</summary>
        string Name { get; }

        /// <summary>Other names of the state.</summary>
        IEnumerable<string> Aliases { get; }
    }

    /// <summary>
    /// A pre-scan: named states, one of them current.
    /// </summary>
    public interface IPreScan
    {
        /// <summary>Pre-scan name.</summary>
        string Name { get; }

        /// <summary>The states.</summary>
        IEnumerable<IPreScanState> States { get; }

        /// <summary>The current state.</summary>
        IPreScanState CurrentState { get; }
    }

    /// <summary>
    /// The pre-scans of a node.
    /// </summary>
    public interface IServicePreScan
    {
        /// <summary>The pre-scan of a name; throws ArgumentException when there is none.</summary>
        IPreScan GetPreScan(string name);

        /// <summary>The pre-scan of a name; false when there is none.</summary>
        bool TryGetPreScan(string name, out IPreScan preScan);
    }

    /// <summary>
    /// The pre-scan settings of a platform.
    /// </summary>
    public interface IServicePreScanMediator
    {
        /// <summary>Whether TAPs stay where a scan left them between jobs instead of returning to idle.</summary>
        bool DeferIdleStateTransitions { get; set; }
    }

    /// <summary>
    /// A view of a simulated pre-scan state.
    /// </summary>
    public class PreScanState : IPreScanState
    {
        private readonly SimPreScanState _state;

        /// <summary>
        /// A view of a state.
        /// </summary>
        public PreScanState(SimPreScanState state)
        {
            _state = state;
        }

        /// <inheritdoc/>
        public string Name
        {
            get { return _state.Name; }
        }

        /// <inheritdoc/>
        public IEnumerable<string> Aliases
        {
            get { return _state.Aliases; }
        }
    }

    /// <summary>
    /// A view of a simulated pre-scan.
    /// </summary>
    public class PreScanView : IPreScan
    {
        private readonly SimPreScan _preScan;

        /// <summary>
        /// A view of a pre-scan.
        /// </summary>
        public PreScanView(SimPreScan preScan)
        {
            _preScan = preScan;
        }

        /// <inheritdoc/>
        public string Name
        {
            get { return _preScan.Name; }
        }

        /// <inheritdoc/>
        public IEnumerable<IPreScanState> States
        {
            get { return _preScan.States.Select(s => (IPreScanState)new PreScanState(s)).ToList(); }
        }

        /// <inheritdoc/>
        public IPreScanState CurrentState
        {
            get { return new PreScanState(_preScan.Current); }
        }
    }

    /// <summary>
    /// The stand-in pre-scans of a node: a thread's own and its TAP's; a TAP's (or the TAP's of a
    /// logical node).
    /// </summary>
    public class PreScanService : IServicePreScan
    {
        /// <summary>Name of the pre-scan of the state saved on probe-mode entry.</summary>
        public const string MinStatePreScan = "EC_MinState";

        private readonly Node _node;

        /// <summary>
        /// The pre-scans of a node.
        /// </summary>
        public PreScanService(Node node)
        {
            _node = node;
        }

        /// <inheritdoc/>
        public IPreScan GetPreScan(string name)
        {
            IPreScan preScan;
            if (!TryGetPreScan(name, out preScan))
            {
                throw new ArgumentException(String.Format("'{0}' has no pre-scan '{1}'.", _node.Name, name));
            }
            return preScan;
        }

        /// <inheritdoc/>
        public bool TryGetPreScan(string name, out IPreScan preScan)
        {
            SimPreScan found = Find(_node, name);
            preScan = found == null ? null : new PreScanView(found);
            return found != null;
        }

        /// <summary>
        /// The simulated pre-scan of a name that a node reaches; null when there is none.
        /// </summary>
        public static SimPreScan Find(Node node, string name)
        {
            SimPreScan found = null;
            LNodeThread thread = node as LNodeThread;
            if (thread != null && thread.SimThread.PreScans.TryGetValue(name, out found))
            {
                return found;
            }
            PNodeTap tap = TargetTopologyService.FindTap(node);
            return tap != null && tap.SimTap.PreScans.TryGetValue(name, out found) ? found : null;
        }
    }

    /// <summary>
    /// The stand-in pre-scan settings of a platform.
    /// </summary>
    public class PreScanMediator : IServicePreScanMediator
    {
        private readonly SimTarget _target;

        /// <summary>
        /// The settings of a platform domain.
        /// </summary>
        public PreScanMediator(PNodeDomain domain)
        {
            _target = domain.SimTarget;
        }

        /// <inheritdoc/>
        public bool DeferIdleStateTransitions
        {
            get { return _target.DeferIdleStateTransitions; }
            set { _target.DeferIdleStateTransitions = value; }
        }
    }
}
