// Stand-in for the host framework's execution-control and flow-control builders. It is not the
// real host: each call records an operation that, when its job runs, starts, halts, waits for,
// resets or reads the simulated threads of the job's node.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using Intel.DAL.Builders.MemAddr;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.ExecutionControl.Common;
using Intel.DAL.Services.PreScan;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.ServiceUtils.Private.State;
using Simulation;

namespace Intel.DAL.Builders.ExecutionControl
{
    /// <summary>
    /// Records run-control operations.
    /// </summary>
    public class BuilderExecutionControl : BuilderBase, IBuilderExecutionControl
    {
        /// <summary>
        /// A builder recording into a procedure.
        /// </summary>
        public BuilderExecutionControl(Procedure procedure) : base(procedure)
        {
        }

        /// <inheritdoc/>
        public void Go()
        {
            Add(new RunControlOperation(ERunControl.Go));
        }

        /// <inheritdoc/>
        public void Halt()
        {
            Add(new RunControlOperation(ERunControl.Halt));
        }

        /// <inheritdoc/>
        public void EnterProbeMode()
        {
            Add(new RunControlOperation(ERunControl.Halt));
        }

        /// <summary>
        /// Records nothing to do: the simulated threads enter probe mode without a pre-scan.
        /// </summary>
        public void EnterProbeModePreScan()
        {
        }

        /// <inheritdoc/>
        public void ExitProbeMode()
        {
            Add(new RunControlOperation(ERunControl.Resume));
        }

        /// <summary>
        /// Records nothing to do: a simulated thread keeps its whole state in probe mode.
        /// </summary>
        public void RestoreState()
        {
        }

        /// <inheritdoc/>
        public void Wait(uint ms)
        {
            Add(new WaitOperation(ms, false));
        }

        /// <inheritdoc/>
        public void Wait(uint haltTimeout, bool throwOnTimeout)
        {
            Add(new WaitOperation(haltTimeout, throwOnTimeout));
        }

        /// <inheritdoc/>
        public void Reset(bool stopAtResetVector)
        {
            Add(new ResetOperation(stopAtResetVector));
        }

        /// <inheritdoc/>
        public void GetExecutionPoint(object addressType)
        {
            Add(new ExecutionPointOperation(null, addressType is EAddressType && (EAddressType)addressType == EAddressType.LINEAR));
        }

        /// <inheritdoc/>
        public void SetExecutionPoint(TargAddr address)
        {
            Add(new ExecutionPointOperation(address, false));
        }

        /// <inheritdoc/>
        public void GetOperatingMode()
        {
            Add(new OperatingModeOperation());
        }

        /// <inheritdoc/>
        public void SaveMinState(string value)
        {
            Add(new SaveMinStateOperation(value));
        }

        /// <summary>
        /// The simulated threads an operation acts on: the node's thread, the threads related to
        /// the node, or every thread of the platform (uncore, debug port).
        /// </summary>
        internal static List<SimThread> ThreadsOf(OperationContext context)
        {
            if (context.Thread != null)
            {
                return new List<SimThread> { context.Thread };
            }
            List<SimThread> related = context.Node.FindRelatedLNodeThreads(EEnabledType.All).Select(t => t.SimThread).ToList();
            return related.Count > 0 ? related : context.Target.Threads.ToList();
        }

        /// <summary>
        /// The node's thread, halted; throws ProcessorNotHaltedException when it runs.
        /// </summary>
        internal static SimThread HaltedThread(OperationContext context)
        {
            SimThread thread = context.RequireThread();
            if (!thread.Halted)
            {
                throw new ProcessorNotHaltedException(String.Format("Thread '{0}' is running.", thread.Name));
            }
            return thread;
        }
    }

    /// <summary>
    /// A run-control request.
    /// </summary>
    internal enum ERunControl
    {
        /// <summary>Start the threads; fails when none is halted.</summary>
        Go,
        /// <summary>Start the halted threads, if any.</summary>
        Resume,
        /// <summary>Halt the running threads.</summary>
        Halt,
    }

    /// <summary>
    /// Starts or halts the threads of the node.
    /// </summary>
    [Serializable]
    internal class RunControlOperation : Operation
    {
        private readonly ERunControl _request;

        /// <summary>
        /// Records a request.
        /// </summary>
        public RunControlOperation(ERunControl request)
        {
            _request = request;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            List<SimThread> threads = BuilderExecutionControl.ThreadsOf(context).Where(t => t.Enabled).ToList();
            if (_request == ERunControl.Halt)
            {
                context.Target.Halt(threads);
            }
            else if (context.Target.Go(threads) == 0 && _request == ERunControl.Go)
            {
                if (threads.Count == 0)
                {
                    throw new BuilderException(String.Format("'{0}' has no enabled thread.", context.Node.Name));
                }
                throw new ExecutionControlProcAlreadyRunningException(String.Format("'{0}' is already running.", context.Node.Name));
            }
        }
    }

    /// <summary>
    /// Waits until the threads of the node are halted (or cannot run).
    /// </summary>
    [Serializable]
    internal class WaitOperation : Operation
    {
        private readonly uint _ms;
        private readonly bool _throwOnTimeout;

        /// <summary>
        /// Records a wait of at most ms milliseconds; throwOnTimeout makes a timeout an error.
        /// </summary>
        public WaitOperation(uint ms, bool throwOnTimeout)
        {
            _ms = ms;
            _throwOnTimeout = throwOnTimeout;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            List<SimThread> threads = BuilderExecutionControl.ThreadsOf(context);
            Stopwatch clock = Stopwatch.StartNew();
            while (threads.Any(t => t.RunState == SimRunState.Running))
            {
                if (clock.ElapsedMilliseconds >= _ms)
                {
                    if (_throwOnTimeout)
                    {
                        throw new BuilderException(String.Format("'{0}' did not halt within {1} ms.", context.Node.Name, _ms));
                    }
                    return;
                }
                context.ThrowIfCanceled();
                Thread.Sleep(1);
            }
        }
    }

    /// <summary>
    /// Resets the platform by pulsing the reset pin of its debug port.
    /// </summary>
    [Serializable]
    internal class ResetOperation : Operation
    {
        private readonly bool _stopAtResetVector;

        /// <summary>
        /// Records a reset; stopAtResetVector halts the threads at the reset vector.
        /// </summary>
        public ResetOperation(bool stopAtResetVector)
        {
            _stopAtResetVector = stopAtResetVector;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            lock (context.Target.Lock)
            {
                context.Target.StopAtNextReset = _stopAtResetVector;
            }
            context.Target.DebugPort.PulseReset();
        }
    }

    /// <summary>
    /// Reads the execution point into "ExecutionPoint" (cs:eip, or linear; null while the thread
    /// runs), or moves it to an address.
    /// </summary>
    [Serializable]
    internal class ExecutionPointOperation : Operation
    {
        private readonly TargAddr _address;
        private readonly bool _linear;

        /// <summary>
        /// Records a read (address null) or a move to an address.
        /// </summary>
        public ExecutionPointOperation(TargAddr address, bool linear)
        {
            _address = address;
            _linear = linear;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            lock (context.Target.Lock)
            {
                if (_address != null)
                {
                    SimThread halted = BuilderExecutionControl.HaltedThread(context);
                    if (_address is TargAddr2FldVirtual)
                    {
                        halted.Cs = (ushort)((TargAddr2FldVirtual)_address).SegSelector;
                        halted.Eip = (uint)_address.Offset;
                    }
                    else
                    {
                        halted.SetCodeLinearAddress(SimAddressing.Linear(halted, _address));
                    }
                    return;
                }
                SimThread thread = context.RequireThread();
                TargAddr point = null;
                if (thread.Halted)
                {
                    point = _linear ? (TargAddr)new TargAddrLinear(thread.CodeLinearAddress) : new TargAddr2FldVirtual(thread.Cs, (ulong)thread.Eip);
                }
                context.Add(StateNodeNames.ExecutionPoint, point);
            }
        }
    }

    /// <summary>
    /// Reads the operating mode flags into "OperatingMode" (32 bits).
    /// </summary>
    [Serializable]
    internal class OperatingModeOperation : Operation
    {
        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            lock (context.Target.Lock)
            {
                context.Add(StateNodeNames.OperatingMode, new BitData(32, (uint)OperatingModes.Of(context.RequireThread())));
            }
        }
    }

    /// <summary>
    /// Saves the state of a min-state level (name or alias) of a halted thread: the level becomes
    /// the current state of its EC_MinState pre-scan.
    /// </summary>
    [Serializable]
    internal class SaveMinStateOperation : Operation
    {
        private readonly string _level;

        /// <summary>
        /// Records the save of a level.
        /// </summary>
        public SaveMinStateOperation(string level)
        {
            _level = level;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            lock (context.Target.Lock)
            {
                try
                {
                    BuilderExecutionControl.HaltedThread(context).PreScans[PreScanService.MinStatePreScan].Force(_level);
                }
                catch (ArgumentException e)
                {
                    throw new ExecutionControlInternalException(e.Message);
                }
            }
        }
    }

    /// <summary>
    /// Records procedure flow markers.
    /// </summary>
    public class BuilderFlowControl : BuilderBase, IBuilderFlowControl
    {
        /// <summary>
        /// A builder recording into a procedure.
        /// </summary>
        public BuilderFlowControl(Procedure procedure) : base(procedure)
        {
        }

        /// <summary>
        /// Records nothing: the stand-in job service may stop a job before any operation.
        /// </summary>
        public void SafeCancelSectionStart()
        {
        }
    }
}
