// Stand-in for the host framework's register-bus builder. It is not the real host: the recorded
// operations read and write the register buses of the simulated TAP (stubs/Simulation) that
// reaches the device the job runs on, while the debug port's transport is enabled.
using System;
using System.Collections.Generic;
using System.Linq;

using Intel.DAL.Builders.Jtag;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.RegBus;
using Intel.DAL.Services.TargetTopology;
using Simulation;

namespace Intel.DAL.Builders.RegBus
{
    /// <summary>
    /// Records register-bus accesses.
    /// </summary>
    public class BuilderRegBus : BuilderBase, IBuilderRegBus
    {
        /// <summary>
        /// A builder recording into a procedure.
        /// </summary>
        public BuilderRegBus(Procedure procedure) : base(procedure)
        {
        }

        /// <inheritdoc/>
        public void Read(RegAddress regAddr)
        {
            Add(new RegBusOperation(regAddr, null));
        }

        /// <inheritdoc/>
        public void Write(RegAddress regAddr, BitData value)
        {
            Add(new RegBusOperation(regAddr, value));
        }

        /// <summary>
        /// The simulated TAP of a device: a TAP node itself, or the TAP its JTAG node sits at.
        /// </summary>
        internal static SimTap Tap(Node node)
        {
            PNodeTap tap = TargetTopologyService.FindTap(node);
            if (tap == null)
            {
                throw new TDefNavigationErrorException(String.Format("Wrong TDEF structure: '{0}' is not reached through a TAP", node.Name));
            }
            return tap.SimTap;
        }
    }

    /// <summary>
    /// Reads a register-bus address into "data" (64 bits) or writes a value to it.
    /// </summary>
    [Serializable]
    public class RegBusOperation : Operation
    {
        private readonly RegAddress _address;
        private readonly BitData _value;

        /// <summary>Records an access.</summary>
        public RegBusOperation(RegAddress address, BitData value)
        {
            _address = address;
            _value = value;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            ulong data;
            lock (context.Target.Lock)
            {
                JtagShiftOperation.Sim(() => JtagShiftOperation.Port(context).RequireTransport());
                SimRegBus bus = BuilderRegBus.Tap(context.Node).RegBus(_address.RegBusType);
                data = bus.Access(_address.Parameters.Select(p => new KeyValuePair<string, BitData>(p.Name, p.Value)), _value);
            }
            if (_value == null)
            {
                context.Add("data", new BitData(64, data));
            }
        }
    }
}
