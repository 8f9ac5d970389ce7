// The simulated target's break lists. It is not a real target: each thread, the uncore and the
// platform keep the break objects that the break manager stand-in was asked for, and the run
// loop of the simulated threads stops on them.
using System;
using System.Collections.Generic;
using System.Linq;

using Intel.DAL.Builders;

namespace Simulation
{
    /// <summary>
    /// The breaks of one thread, of the uncore or of the whole platform, with the break manager's
    /// settings for it.
    /// </summary>
    public class SimBreakScope
    {
        /// <summary>
        /// The breaks, in the order they were requested.
        /// </summary>
        public List<Break> Breaks { get; } = new List<Break>();

        /// <summary>
        /// Whether a step may enter an exception handler.
        /// </summary>
        public bool EnableStepIntoException { get; set; }

        /// <summary>
        /// Whether the other threads run while this one steps.
        /// </summary>
        public bool ReleaseAllThreadsWhileStepping { get; set; }

        /// <summary>
        /// Whether the probe-mode redirection stays set.
        /// </summary>
        public bool KeepProbeModeRedirectionSet { get; set; }

        /// <summary>
        /// Whether the probe-mode redirection stays cleared.
        /// </summary>
        public bool KeepProbeModeRedirectionCleared { get; set; }

        /// <summary>
        /// The break of a name (case-insensitive); null when there is none.
        /// </summary>
        public Break Find(string name)
        {
            return Breaks.FirstOrDefault(b => b != null && String.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Adds a break, replacing the one of the same name.
        /// </summary>
        public void Put(Break rBreak)
        {
            Remove(rBreak.Name);
            Breaks.Remove(rBreak);
            Breaks.Add(rBreak);
        }

        /// <summary>
        /// Removes the break of a name; false when there is none.
        /// </summary>
        public bool Remove(string name)
        {
            Break found = Find(name);
            return found != null && Breaks.Remove(found);
        }

        /// <summary>
        /// The enabled break of a name; null when it is absent or disabled.
        /// </summary>
        public Break FindActive(string name)
        {
            Break found = Find(name);
            return found != null && found.Enabled ? found : null;
        }
    }

    public partial class SimThread
    {
        /// <summary>
        /// The thread's own breaks (hardware breaks, step and event redirections).
        /// </summary>
        public SimBreakScope Breaks { get; } = new SimBreakScope();
    }

    public partial class SimUncore
    {
        /// <summary>
        /// The uncore's own breaks.
        /// </summary>
        public SimBreakScope Breaks { get; } = new SimBreakScope();
    }

    public partial class SimTarget
    {
        /// <summary>
        /// Breaks of the whole platform: software breaks (placed in the shared memory), break-all
        /// and the reset break.
        /// </summary>
        public SimBreakScope PlatformBreaks { get; } = new SimBreakScope();

        /// <summary>
        /// Every break scope of the platform.
        /// </summary>
        public IEnumerable<SimBreakScope> BreakScopes
        {
            get { return Threads.Select(t => t.Breaks).Concat(new[] { Uncore.Breaks, PlatformBreaks }); }
        }

        /// <summary>
        /// Whether a break-all break asks every thread to stop and start together.
        /// </summary>
        public bool BreakAllGlobal
        {
            get
            {
                BreakAllBreak breakAll = PlatformBreaks.FindActive("BREAKALL") as BreakAllBreak;
                return breakAll != null && breakAll.BreakAllVal == EBreakAll.Global;
            }
        }

        /// <summary>
        /// The lowest break number at or above minValue (at least 1) that no break of the platform
        /// uses.
        /// </summary>
        public uint NextBreakId(int minValue)
        {
            lock (Lock)
            {
                HashSet<uint> used = new HashSet<uint>(BreakScopes.SelectMany(s => s.Breaks).Where(b => b != null).Select(b => b.BreakID));
                uint id = (uint)Math.Max(1, minValue);
                while (used.Contains(id))
                {
                    id++;
                }
                return id;
            }
        }
    }
}
