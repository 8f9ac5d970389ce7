// Stand-in for the host framework's DFx hooks builder. It is not the real host: each call records
// an operation that, when its job runs, sets a parameter of a simulated thread's hook, or
// requests (applies) or releases the hook.
using System;

using Intel.DAL.Services.DfxHooks;
using Simulation;

namespace Intel.DAL.Builders.DfxHooks
{
    /// <summary>
    /// Records DFx hook changes.
    /// </summary>
    public class BuilderDfxHooks : BuilderBase, IBuilderDfxHooks
    {
        /// <summary>
        /// A builder recording into a procedure.
        /// </summary>
        public BuilderDfxHooks(Procedure procedure) : base(procedure)
        {
        }

        /// <inheritdoc/>
        public void PutParameter(string key, string item, DfxValue value)
        {
            Add(new DfxHookOperation(key, item, value.Text, null));
        }

        /// <inheritdoc/>
        public void RequestDfxHook(string key)
        {
            Add(new DfxHookOperation(key, null, null, true));
        }

        /// <inheritdoc/>
        public void ReleaseDfxHook(string key)
        {
            Add(new DfxHookOperation(key, null, null, false));
        }
    }

    /// <summary>
    /// Sets a hook parameter (request null), or requests (true) or releases (false) the hook.
    /// </summary>
    [Serializable]
    internal class DfxHookOperation : Operation
    {
        private readonly string _hook;
        private readonly string _parameter;
        private readonly string _value;
        private readonly bool? _request;

        /// <summary>
        /// Records a change of a hook.
        /// </summary>
        public DfxHookOperation(string hook, string parameter, string value, bool? request)
        {
            _hook = hook;
            _parameter = parameter;
            _value = value;
            _request = request;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            SimThread thread = context.RequireThread();
            lock (context.Target.Lock)
            {
                SimDfxHook hook;
                if (!thread.DfxHooks.TryGetValue(_hook, out hook))
                {
                    throw new BuilderException(String.Format("Thread '{0}' has no DFx hook '{1}'.", thread.Name, _hook));
                }
                if (_request == true)
                {
                    hook.Requested = true;
                }
                else if (_request == false)
                {
                    hook.Release();
                }
                else if (hook.Parameters.ContainsKey(_parameter))
                {
                    hook.Parameters[_parameter] = _value;
                }
                else
                {
                    throw new BuilderException(String.Format("DFx hook '{0}' has no parameter '{1}'.", _hook, _parameter));
                }
            }
        }
    }
}
