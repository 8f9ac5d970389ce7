// DFx hooks of the simulated target. It is not a real target: a hook is a named set of
// parameters that is requested (applied) or released; nothing traces or collects data.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Simulation
{
    /// <summary>
    /// A DFx hook of a thread.
    /// </summary>
    public class SimDfxHook
    {
        private readonly Dictionary<string, string> _defaults;

        /// <summary>
        /// Creates a hook of some classes with its parameters' default values.
        /// </summary>
        public SimDfxHook(string name, string[] classes, Dictionary<string, string> defaults)
        {
            Name = name;
            Classes = classes;
            _defaults = defaults;
            Parameters = new Dictionary<string, string>(defaults, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Hook name.</summary>
        public string Name { get; private set; }

        /// <summary>The hook classes the hook belongs to.</summary>
        public string[] Classes { get; private set; }

        /// <summary>Whether the hook is applied.</summary>
        public bool Requested { get; set; }

        /// <summary>Parameter values by name.</summary>
        public Dictionary<string, string> Parameters { get; private set; }

        /// <summary>
        /// Releases the hook: it is no longer applied and its parameters return to their defaults.
        /// </summary>
        public void Release()
        {
            Requested = false;
            foreach (KeyValuePair<string, string> parameter in _defaults)
            {
                Parameters[parameter.Key] = parameter.Value;
            }
        }
    }

    public partial class SimThread
    {
        /// <summary>
        /// The thread's DFx hooks by name: RunControl.ETrace (execution trace of branches).
        /// </summary>
        public Dictionary<string, SimDfxHook> DfxHooks { get; } = new Dictionary<string, SimDfxHook>(StringComparer.OrdinalIgnoreCase)
        {
            {
                "RunControl.ETrace", new SimDfxHook("RunControl.ETrace", new[] { "RunControl", "ETrace" },
                    new[] { "EnableBTM", "EnableLBR", "EnableBTS" }.ToDictionary(p => p, p => "False"))
            },
        };
    }
}
