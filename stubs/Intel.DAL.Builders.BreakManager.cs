// Stand-in for the host framework's break-manager builder. It is not the real host: each call
// records an operation that, when its job runs, changes the break lists of the simulated target
// seen from the job's node (the lists the break-manager service reads).
using System;
using System.Collections.Generic;
using System.Linq;

using Intel.DAL.Services.BreakManager;
using Simulation;

namespace Intel.DAL.Builders.BreakManager
{
    /// <summary>
    /// Records break requests and changes.
    /// </summary>
    public class BuilderBreakManager : BuilderBase, IBuilderBreakManager
    {
        /// <summary>
        /// A builder recording into a procedure.
        /// </summary>
        public BuilderBreakManager(Procedure procedure) : base(procedure)
        {
        }

        /// <inheritdoc/>
        public void RequestBreak(Break rBreak)
        {
            Add(new RequestBreakOperation(rBreak));
        }

        /// <inheritdoc/>
        public void ReleaseBreak(string name)
        {
            Add(new BreakNameOperation(name, null));
        }

        /// <inheritdoc/>
        public void EnableBreak(string breakpointName)
        {
            Add(new BreakNameOperation(breakpointName, true));
        }

        /// <inheritdoc/>
        public void DisableBreak(string breakpointName)
        {
            Add(new BreakNameOperation(breakpointName, false));
        }

        /// <inheritdoc/>
        public void RemoveHardwareBreaks()
        {
            Add(new RemoveBreaksOperation(true));
        }

        /// <inheritdoc/>
        public void RemoveSoftwareBreaks()
        {
            Add(new RemoveBreaksOperation(false));
        }
    }

    /// <summary>
    /// Adds a break where it belongs (replacing the one of the same name). A hardware break gets
    /// a free debug register of its thread, written back into the same object.
    /// </summary>
    [Serializable]
    internal class RequestBreakOperation : Operation
    {
        private readonly Break _break;

        /// <summary>
        /// Records the request of a break object.
        /// </summary>
        public RequestBreakOperation(Break rBreak)
        {
            _break = rBreak;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            lock (context.Target.Lock)
            {
                SimBreakScope scope = BreakScopes.ForRequest(context.Node, _break);
                if (_break.Name == null)
                {
                    _break.Name = String.Format("#{0:D3}", _break.BreakID);
                }
                HardwareBreak hardware = _break as HardwareBreak;
                if (hardware != null)
                {
                    SimThread thread = context.RequireThread();
                    hardware.DebugRegister = _ChooseDebugRegister(thread, hardware);
                }
                scope.Put(_break);
                if (scope == context.Target.PlatformBreaks && _break is RedirectionBreak)
                {
                    // A reset break for the whole platform replaces those single threads were given.
                    foreach (SimThread thread in context.Target.Threads)
                    {
                        thread.Breaks.Remove(_break.Name);
                    }
                }
            }
        }

        // The requested register when it is free, else the first free one of DR0..DR3.
        private static string _ChooseDebugRegister(SimThread thread, HardwareBreak hardware)
        {
            List<string> used = thread.Breaks.Breaks.OfType<HardwareBreak>()
                .Where(b => b != hardware && !String.Equals(b.Name, hardware.Name, StringComparison.OrdinalIgnoreCase))
                .Select(b => b.DebugRegister).ToList();
            string[] free = new[] { "DR0", "DR1", "DR2", "DR3" }.Where(r => !used.Contains(r, StringComparer.OrdinalIgnoreCase)).ToArray();
            if (hardware.DebugRegister == null)
            {
                if (free.Length == 0)
                {
                    throw new BuilderException(String.Format("Thread '{0}' has no free debug register.", thread.Name));
                }
                return free[0];
            }
            string wanted = hardware.DebugRegister.ToUpperInvariant();
            if (!free.Contains(wanted))
            {
                throw new BuilderException(String.Format("Debug register '{0}' of thread '{1}' is not free.", hardware.DebugRegister, thread.Name));
            }
            return wanted;
        }
    }

    /// <summary>
    /// Releases (enable null), enables or disables a break by name.
    /// </summary>
    [Serializable]
    internal class BreakNameOperation : Operation
    {
        private readonly string _name;
        private readonly bool? _enable;

        /// <summary>
        /// Records the change of a named break.
        /// </summary>
        public BreakNameOperation(string name, bool? enable)
        {
            _name = name;
            _enable = enable;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            lock (context.Target.Lock)
            {
                if (_enable == null)
                {
                    // From the first list that has it; releasing a break that is not set does nothing.
                    BreakScopes.Visible(context.Node).Any(s => s.Remove(_name));
                    return;
                }
                BreakScopes.Find(context.Node, _name, true).Enabled = _enable.Value;
            }
        }
    }

    /// <summary>
    /// Removes every hardware break of the node's threads, or every software break.
    /// </summary>
    [Serializable]
    internal class RemoveBreaksOperation : Operation
    {
        private readonly bool _hardware;

        /// <summary>
        /// Records the removal of the hardware (true) or software (false) breaks.
        /// </summary>
        public RemoveBreaksOperation(bool hardware)
        {
            _hardware = hardware;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            lock (context.Target.Lock)
            {
                foreach (SimBreakScope scope in BreakScopes.Visible(context.Node))
                {
                    scope.Breaks.RemoveAll(b => _hardware ? b is HardwareBreak : b is SoftwareBreak);
                }
            }
        }
    }
}
