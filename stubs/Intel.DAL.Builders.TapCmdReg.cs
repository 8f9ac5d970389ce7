// Stand-in for the host framework's TAP command-register builder. It is not the real host: the
// recorded operation reads the command registers of the simulated TAP (stubs/Simulation) that
// reaches the device the job runs on; IDCODE is scanned out of the TAP after a test-logic reset.
using System;

using Intel.DAL.Builders.Jtag;
using Intel.DAL.Builders.RegBus;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.TargetTopology;
using Simulation;

namespace Intel.DAL.Builders.TapCmdReg
{
    /// <summary>
    /// Records TAP command-register reads.
    /// </summary>
    public class BuilderTapCmdReg : BuilderBase, IBuilderTapCmdReg
    {
        /// <summary>
        /// A builder recording into a procedure.
        /// </summary>
        public BuilderTapCmdReg(Procedure procedure) : base(procedure)
        {
        }

        /// <inheritdoc/>
        public void RegRead(string register)
        {
            Add(new TapCmdRegReadOperation(register));
        }
    }

    /// <summary>
    /// Reads the command register "idcode" into a node of its name (32 bits; no value for a TAP
    /// without IDCODE).
    /// </summary>
    [Serializable]
    public class TapCmdRegReadOperation : Operation
    {
        private readonly string _register;

        /// <summary>Records a read.</summary>
        public TapCmdRegReadOperation(string register)
        {
            _register = register;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            SimTap tap = BuilderRegBus.Tap(context.Node);
            if (!String.Equals(_register, "idcode", StringComparison.OrdinalIgnoreCase))
            {
                throw new BuilderException(String.Format("{0} has no command register '{1}'", tap.Name, _register));
            }
            // After a test-logic reset the TAP holds IDCODE (bit 0 set) or BYPASS (one 0 bit).
            context.Node.Topology.CheckScanPower(TargetTopologyService.FindDebugPort(context.Node));
            BitData captured = JtagShiftOperation.Sim(() =>
            {
                tap.Target.GoToJtagState("RESET");
                return tap.Target.ShiftDr(tap, new BitData(32));
            });
            context.Add(_register, captured.IsBitOn(0) ? captured : null);
        }
    }
}
