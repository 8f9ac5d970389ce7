// Stand-in for the host framework's DFx hooks service. It is not the real host: views of the
// DFx hooks the simulated target keeps per thread (parameters and whether they are applied).
using System;
using System.Collections.Generic;
using System.Linq;

using Intel.DAL.Services.TargetTopology;
using Simulation;

namespace Intel.DAL.Services.DfxHooks
{
    /// <summary>
    /// A parameter value of a DFx hook.
    /// </summary>
    [Serializable]
    public class DfxValue
    {
        /// <summary>
        /// A value from its text ("true"/"false" or a number, non-zero meaning true).
        /// </summary>
        public DfxValue(string text)
        {
            Text = text;
        }

        /// <summary>
        /// The value as given.
        /// </summary>
        public string Text { get; private set; }

        /// <summary>
        /// The value as a flag.
        /// </summary>
        public bool Value
        {
            get
            {
                bool flag;
                ulong number;
                if (Boolean.TryParse(Text, out flag))
                {
                    return flag;
                }
                return UInt64.TryParse(Text, out number) && number != 0;
            }
        }

        /// <summary>
        /// The value's text.
        /// </summary>
        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>
    /// Classes of DFx hooks.
    /// </summary>
    public enum EClass
    {
        RunControl,
        ETrace,
    }

    /// <summary>
    /// A DFx hook's parameters.
    /// </summary>
    public interface IDfxHook
    {
        /// <summary>Parameter values by name.</summary>
        IDictionary<string, DfxValue> Parameters { get; }
    }

    /// <summary>
    /// Kind of the hooks that set plain values.
    /// </summary>
    public class Primitive
    {
    }

    /// <summary>
    /// A view of a simulated DFx hook; T is the hook's kind.
    /// </summary>
    public class DfxHook<T> : IDfxHook
    {
        private readonly SimThread _thread;
        private readonly SimDfxHook _hook;

        /// <summary>
        /// A view of a thread's hook.
        /// </summary>
        public DfxHook(SimThread thread, SimDfxHook hook)
        {
            _thread = thread;
            _hook = hook;
        }

        /// <summary>
        /// A copy of the hook's current parameter values.
        /// </summary>
        public IDictionary<string, DfxValue> Parameters
        {
            get
            {
                lock (_thread.Target.Lock)
                {
                    return _hook.Parameters.ToDictionary(p => p.Key, p => new DfxValue(p.Value));
                }
            }
        }
    }

    /// <summary>
    /// The host's DFx hooks of a thread.
    /// </summary>
    public interface IServiceDfxHooks
    {
        /// <summary>Loads the hooks of a class, so that Find reaches them.</summary>
        void GetHooksByClass(EClass hookClass);

        /// <summary>A loaded hook by name; null when none is.</summary>
        DfxHook<Primitive> Find(string name);
    }

    /// <summary>
    /// The stand-in DFx hooks of a thread.
    /// </summary>
    public class DfxHooksService : IServiceDfxHooks
    {
        private readonly SimThread _thread;
        private readonly HashSet<string> _loadedClasses = new HashSet<string>();

        /// <summary>
        /// The hooks of a thread.
        /// </summary>
        public DfxHooksService(LNodeThread thread)
        {
            _thread = thread.SimThread;
        }

        /// <inheritdoc/>
        public void GetHooksByClass(EClass hookClass)
        {
            lock (_loadedClasses)
            {
                _loadedClasses.Add(hookClass.ToString());
            }
        }

        /// <inheritdoc/>
        public DfxHook<Primitive> Find(string name)
        {
            SimDfxHook hook;
            lock (_loadedClasses)
            {
                if (!_thread.DfxHooks.TryGetValue(name, out hook) || !hook.Classes.Any(_loadedClasses.Contains))
                {
                    return null;
                }
            }
            return new DfxHook<Primitive>(_thread, hook);
        }
    }
}
