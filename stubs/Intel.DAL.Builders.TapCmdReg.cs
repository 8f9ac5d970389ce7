// Stand-in for the host framework's TAP command-register builder. It is not the real host: the
// recorded operation reads the command registers of the simulated TAP (stubs/Simulation) that
// reaches the device the job runs on.
using System;

using Intel.DAL.Builders.RegBus;
using Intel.DAL.Common.BinaryUtilities;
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
    /// Reads a command register into a node of its name: "idcode" (32 bits; no value for a TAP
    /// without IDCODE) or "bypass" (1 bit, 0).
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
            switch ((_register ?? "").ToLowerInvariant())
            {
                case "idcode":
                    context.Add(_register, tap.IdCode.HasValue ? new BitData(32, tap.IdCode.Value) : null);
                    break;
                case "bypass":
                    context.Add(_register, new BitData(1));
                    break;
                default:
                    throw new BuilderException(String.Format("{0} has no command register '{1}'", tap.Name, _register));
            }
        }
    }
}
