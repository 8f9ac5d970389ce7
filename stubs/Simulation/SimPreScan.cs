// Pre-scan states of the simulated target. It is not a real target: a pre-scan is a named set of
// states (with aliases) of which one is current; forcing a state only changes which one is.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Simulation
{
    /// <summary>
    /// A state of a pre-scan.
    /// </summary>
    public class SimPreScanState
    {
        /// <summary>
        /// Creates a state with its aliases.
        /// </summary>
        public SimPreScanState(string name, params string[] aliases)
        {
            Name = name;
            Aliases = aliases;
        }

        /// <summary>State name.</summary>
        public string Name { get; private set; }

        /// <summary>Other names of the state.</summary>
        public string[] Aliases { get; private set; }

        /// <summary>
        /// Whether the text is the state's name or one of its aliases (case-insensitive).
        /// </summary>
        public bool IsCalled(string text)
        {
            return String.Equals(Name, text, StringComparison.OrdinalIgnoreCase) || Aliases.Contains(text, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A pre-scan: its states and the current one.
    /// </summary>
    public class SimPreScan
    {
        /// <summary>
        /// Creates a pre-scan standing in its state number current.
        /// </summary>
        public SimPreScan(string name, int current, params SimPreScanState[] states)
        {
            Name = name;
            States = states;
            Current = states[current];
        }

        /// <summary>Pre-scan name.</summary>
        public string Name { get; private set; }

        /// <summary>The states in order.</summary>
        public SimPreScanState[] States { get; private set; }

        /// <summary>The current state.</summary>
        public SimPreScanState Current { get; private set; }

        /// <summary>
        /// Makes the state of a name or alias current; throws ArgumentException for an unknown one.
        /// </summary>
        public void Force(string state)
        {
            SimPreScanState found = States.FirstOrDefault(s => s.IsCalled(state));
            if (found == null)
            {
                throw new ArgumentException(String.Format("Pre-scan '{0}' has no state '{1}'.", Name, state));
            }
            Current = found;
        }
    }

    public partial class SimThread
    {
        /// <summary>
        /// The thread's pre-scans: EC_MinState, the amount of state saved on probe-mode entry.
        /// </summary>
        public Dictionary<string, SimPreScan> PreScans { get; } = new Dictionary<string, SimPreScan>(StringComparer.OrdinalIgnoreCase)
        {
            {
                "EC_MinState", new SimPreScan("EC_MinState", 2,
                    new SimPreScanState("Level0", "0", "none", "min", "minimum"),
                    new SimPreScanState("Level1", "1", "MSR", "PIR", "archregLvl1", "resetbreak", "breakreason", "DR"),
                    new SimPreScanState("Level2", "2", "MSRLvl2", "archreg", "regs", "memory", "io", "break", "full", "max", "maximum"))
            },
        };
    }

    public partial class SimTap
    {
        private Dictionary<string, SimPreScan> _preScans;

        /// <summary>
        /// The TAP's pre-scans: TapAccess (whether scans reach it) on every TAP, and
        /// SwitchToGpcCoreGroup on the TAPs of cores.
        /// </summary>
        public Dictionary<string, SimPreScan> PreScans
        {
            get
            {
                lock (Target.Lock)
                {
                    if (_preScans == null)
                    {
                        _preScans = new Dictionary<string, SimPreScan>(StringComparer.OrdinalIgnoreCase);
                        _preScans["TapAccess"] = new SimPreScan("TapAccess", 0, new SimPreScanState("Accessible", "idle"), new SimPreScanState("Inaccessible", "reset"));
                        if (Target.Cores.Any(c => c.Tap == this))
                        {
                            _preScans["SwitchToGpcCoreGroup"] = new SimPreScan("SwitchToGpcCoreGroup", 0, new SimPreScanState("Disabled"), new SimPreScanState("Enabled"));
                        }
                    }
                    return _preScans;
                }
            }
        }
    }

    public partial class SimTarget
    {
        /// <summary>
        /// Whether TAPs stay where a scan left them between jobs instead of returning to idle.
        /// </summary>
        public bool DeferIdleStateTransitions { get; set; }
    }
}
