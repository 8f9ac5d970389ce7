// Stand-in for the host framework's pod-hooks builder; it is not the real host. Each call records
// a serializable operation that, when the job runs, drives a hook or OBS output of the node's
// simulated debug port, waits, or reads the port's pins into the result node "Pins" (one child per
// pin as the probe reports it, and "HooksIn", the hook input lines, bit n high unless hook n is
// driven).
using System;
using System.Threading;

using Intel.DAL.Builders.Jtag;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.TargetTopology;
using Simulation;

namespace Intel.DAL.Builders.PodHooks
{
    /// <summary>
    /// The stand-in pod-hooks builder.
    /// </summary>
    public class BuilderPodHooks : BuilderBase, IBuilderPodHooks
    {
        /// <summary>
        /// A builder recording into a procedure.
        /// </summary>
        public BuilderPodHooks(Procedure procedure) : base(procedure)
        {
        }

        /// <inheritdoc/>
        public void HooksWait(uint count)
        {
            Add(new HooksWaitOperation(count));
        }

        /// <inheritdoc/>
        public void HooksWrite(string hookName, BitData value)
        {
            Add(new HooksWriteOperation(hookName, value));
        }

        /// <inheritdoc/>
        public void PinsRead()
        {
            Add(new PinsReadOperation());
        }
    }

    /// <summary>
    /// Waits count units of 10 µs.
    /// </summary>
    [Serializable]
    public class HooksWaitOperation : Operation
    {
        private readonly uint _count;

        /// <summary>
        /// Records a wait.
        /// </summary>
        public HooksWaitOperation(uint count)
        {
            _count = count;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            context.ThrowIfCanceled();
            Thread.Sleep(TimeSpan.FromTicks(_count * 100L));
        }
    }

    /// <summary>
    /// Drives a pod output (DRIVE_HOOKn, an OBS pin, SYNC_TRIGGER_EN, SYNC_TRIGGER_PARTICIPATE).
    /// </summary>
    [Serializable]
    public class HooksWriteOperation : Operation
    {
        private readonly string _hookName;
        private readonly BitData _value;

        /// <summary>
        /// Records a write of a value to an output.
        /// </summary>
        public HooksWriteOperation(string hookName, BitData value)
        {
            _hookName = hookName;
            _value = value == null ? null : value.Copy(0, value.BitSize);
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            SimDebugPort port = JtagShiftOperation.Port(context);
            JtagShiftOperation.Sim(() => port.WriteHook(_hookName, _value));
        }
    }

    /// <summary>
    /// Reads the pins of the node's debug port into "Pins".
    /// </summary>
    [Serializable]
    public class PinsReadOperation : Operation
    {
        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            PNodeDebugPort debugPort = TargetTopologyService.FindDebugPort(context.Node);
            SimDebugPort port = JtagShiftOperation.Port(context);
            JtagShiftOperation.Sim(() => port.RequireTransport());
            StateTreeNode pins = context.Add("Pins");
            foreach (string pin in SimDebugPort.PinNames)
            {
                pins.Add(pin, new BitData(1, context.Node.Topology.QueryPinAsserted(debugPort, pin) ? 1 : 0));
            }
            pins.Add("HooksIn", port.HooksIn);
        }
    }
}
