// Stand-in for the host framework's break-manager service. It is not the real host: a view of
// the simulated target's break lists as one node sees them (a thread: its own breaks and the
// platform's; the uncore: its own and the platform's; any other node: the platform's).
using System;
using System.Collections.Generic;
using System.Linq;

using Intel.DAL.Builders;
using Intel.DAL.Services.TargetTopology;
using Simulation;

namespace Intel.DAL.Services.BreakManager
{
    /// <summary>
    /// Thrown when no break has the given name.
    /// </summary>
    public class BreakManInvalidBreakNameException : Exception
    {
        /// <summary>
        /// Creates the exception with its message.
        /// </summary>
        public BreakManInvalidBreakNameException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Why a thread stopped last.
    /// </summary>
    public class BreakReason
    {
        private readonly string _text;

        /// <summary>
        /// Creates a reason from its code, cause and full text.
        /// </summary>
        public BreakReason(uint breakCode, string breakCause, string text)
        {
            BreakCode = breakCode;
            BreakCause = breakCause;
            _text = text;
        }

        /// <summary>The break status code.</summary>
        public uint BreakCode { get; private set; }

        /// <summary>The cause text.</summary>
        public string BreakCause { get; private set; }

        /// <summary>The cause and where the thread stopped, e.g. "Halt Command break at 0xF000:000000000000FFF0".</summary>
        public override string ToString()
        {
            return _text;
        }
    }

    /// <summary>
    /// The host's break manager of a node.
    /// </summary>
    public interface IServiceBreakManager
    {
        /// <summary>The break-all setting of the platform.</summary>
        EBreakAll BreakAll { get; }

        /// <summary>The breaks the node sees (the live break objects).</summary>
        List<Break> CurrentBreakList { get; }

        /// <summary>Whether a step may enter an exception handler.</summary>
        bool EnableStepIntoException { get; set; }

        /// <summary>Whether the probe-mode redirection stays cleared.</summary>
        bool KeepProbeModeRedirectionCleared { get; set; }

        /// <summary>Whether the probe-mode redirection stays set.</summary>
        bool KeepProbeModeRedirectionSet { get; set; }

        /// <summary>Why the thread stopped last.</summary>
        BreakReason LastBreakReason { get; }

        /// <summary>Whether the other threads run while this one steps.</summary>
        bool ReleaseAllThreadsWhileStepping { get; set; }

        /// <summary>Whether a break of the name exists (enabled or not).</summary>
        bool CheckIfBreakExists(string breakName);

        /// <summary>The break of the name; throws BreakManInvalidBreakNameException when there is none.</summary>
        Break GetBreakByName(string breakName);

        /// <summary>The lowest free break number at or above minValue (-1: the lowest free).</summary>
        uint GetNextBreakID(int minValue);

        /// <summary>Whether a break of the name exists and is enabled.</summary>
        bool IsBreakActive(string breakName);
    }

    /// <summary>
    /// Which break list of the simulated target a node uses.
    /// </summary>
    internal static class BreakScopes
    {
        /// <summary>
        /// The node's own list: a thread's or the uncore's; the platform's for other nodes.
        /// </summary>
        public static SimBreakScope Own(Node node)
        {
            if (node is LNodeThread)
            {
                return ((LNodeThread)node).SimThread.Breaks;
            }
            if (node is LNodeUncore)
            {
                return ((LNodeUncore)node).SimUncore.Breaks;
            }
            return node.Topology.Target.PlatformBreaks;
        }

        /// <summary>
        /// The lists the node sees: its own, then the platform's.
        /// </summary>
        public static List<SimBreakScope> Visible(Node node)
        {
            return new[] { Own(node), node.Topology.Target.PlatformBreaks }.Distinct().ToList();
        }

        /// <summary>
        /// The break of a name the node sees (its own list first); throws
        /// BreakManInvalidBreakNameException when there is none and required is set, else gives null.
        /// </summary>
        public static Break Find(Node node, string name, bool required)
        {
            Break found = Visible(node).Select(s => s.Find(name)).FirstOrDefault(b => b != null);
            if (found == null && required)
            {
                throw new BreakManInvalidBreakNameException(String.Format("'{0}' has no break named '{1}'.", node.Name, name));
            }
            return found;
        }

        /// <summary>
        /// Where a requested break goes: software and break-all breaks to the platform's list, a
        /// reset break to the platform's unless a thread asks for it, the others to the node's own.
        /// </summary>
        public static SimBreakScope ForRequest(Node node, Break rBreak)
        {
            bool reset = String.Equals(rBreak.Name, "RESETBREAK", StringComparison.OrdinalIgnoreCase);
            bool platform = rBreak is SoftwareBreak || rBreak is BreakAllBreak || (reset && !(node is LNodeThread));
            return platform ? node.Topology.Target.PlatformBreaks : Own(node);
        }
    }

    /// <summary>
    /// The stand-in break manager of a node.
    /// </summary>
    public class BreakManagerService : IServiceBreakManager
    {
        private readonly Node _node;

        /// <summary>
        /// The break manager of a node.
        /// </summary>
        public BreakManagerService(Node node)
        {
            _node = node;
        }

        private SimTarget _Target
        {
            get { return _node.Topology.Target; }
        }

        /// <inheritdoc/>
        public EBreakAll BreakAll
        {
            get
            {
                BreakAllBreak breakAll = _Find("BREAKALL") as BreakAllBreak;
                return breakAll != null && breakAll.Enabled ? breakAll.BreakAllVal : EBreakAll.None;
            }
        }

        /// <inheritdoc/>
        public List<Break> CurrentBreakList
        {
            get
            {
                lock (_Target.Lock)
                {
                    return BreakScopes.Visible(_node).SelectMany(s => s.Breaks).ToList();
                }
            }
        }

        /// <inheritdoc/>
        public bool EnableStepIntoException
        {
            get { return BreakScopes.Own(_node).EnableStepIntoException; }
            set { BreakScopes.Own(_node).EnableStepIntoException = value; }
        }

        /// <inheritdoc/>
        public bool KeepProbeModeRedirectionCleared
        {
            get { return BreakScopes.Own(_node).KeepProbeModeRedirectionCleared; }
            set { BreakScopes.Own(_node).KeepProbeModeRedirectionCleared = value; }
        }

        /// <inheritdoc/>
        public bool KeepProbeModeRedirectionSet
        {
            get { return BreakScopes.Own(_node).KeepProbeModeRedirectionSet; }
            set { BreakScopes.Own(_node).KeepProbeModeRedirectionSet = value; }
        }

        /// <inheritdoc/>
        public bool ReleaseAllThreadsWhileStepping
        {
            get { return BreakScopes.Own(_node).ReleaseAllThreadsWhileStepping; }
            set { BreakScopes.Own(_node).ReleaseAllThreadsWhileStepping = value; }
        }

        /// <inheritdoc/>
        public BreakReason LastBreakReason
        {
            get
            {
                LNodeThread thread = _node as LNodeThread;
                SimBreakReason reason = thread == null ? new SimBreakReason(SimBreakReason.NoBreak, "No break cause", null) : thread.SimThread.LastBreak;
                return new BreakReason(reason.Code, reason.Cause, reason.ToString());
            }
        }

        /// <inheritdoc/>
        public bool CheckIfBreakExists(string breakName)
        {
            return _Find(breakName) != null;
        }

        /// <inheritdoc/>
        public Break GetBreakByName(string breakName)
        {
            lock (_Target.Lock)
            {
                return BreakScopes.Find(_node, breakName, true);
            }
        }

        /// <inheritdoc/>
        public uint GetNextBreakID(int minValue)
        {
            return _Target.NextBreakId(minValue);
        }

        /// <inheritdoc/>
        public bool IsBreakActive(string breakName)
        {
            Break found = _Find(breakName);
            return found != null && found.Enabled;
        }

        private Break _Find(string breakName)
        {
            lock (_Target.Lock)
            {
                return BreakScopes.Find(_node, breakName, false);
            }
        }
    }
}
