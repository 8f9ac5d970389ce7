// Stand-in for the host framework's private state utilities. It is not the real host.
using System;

namespace Intel.DAL.ServiceUtils.Private.State
{
    /// <summary>
    /// Names of the state-tree nodes that the execution-control operations fill.
    /// </summary>
    public static class StateNodeNames
    {
        /// <summary>The execution point (a TargAddr; null while the thread runs).</summary>
        public const string ExecutionPoint = "ExecutionPoint";

        /// <summary>The operating mode flags (32-bit BitData of EOperatingMode).</summary>
        public const string OperatingMode = "OperatingMode";
    }
}
