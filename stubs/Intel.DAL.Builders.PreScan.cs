// Stand-in for the host framework's pre-scan builder. It is not the real host: each call records
// an operation that, when its job runs, changes the current state of a simulated pre-scan.
using System;

using Intel.DAL.Services.PreScan;
using Simulation;

namespace Intel.DAL.Builders.PreScan
{
    /// <summary>
    /// Records pre-scan state changes.
    /// </summary>
    public class BuilderPreScan : BuilderBase, IBuilderPreScan
    {
        /// <summary>Pre-scan that tells whether scans reach a TAP.</summary>
        public const string TapAccessPreScan = "TapAccess";

        /// <summary>
        /// A builder recording into a procedure.
        /// </summary>
        public BuilderPreScan(Procedure procedure) : base(procedure)
        {
        }

        /// <inheritdoc/>
        public void ForceState(object name, string state)
        {
            Add(new ForceStateOperation(Convert.ToString(name), state));
        }

        /// <inheritdoc/>
        public void MakeTapAccessible()
        {
            Add(new ForceStateOperation(TapAccessPreScan, "Accessible"));
        }
    }

    /// <summary>
    /// Makes a state (name or alias) current in a pre-scan the job's node reaches.
    /// </summary>
    [Serializable]
    internal class ForceStateOperation : Operation
    {
        private readonly string _preScan;
        private readonly string _state;

        /// <summary>
        /// Records the change of a pre-scan's state.
        /// </summary>
        public ForceStateOperation(string preScan, string state)
        {
            _preScan = preScan;
            _state = state;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            lock (context.Target.Lock)
            {
                SimPreScan preScan = PreScanService.Find(context.Node, _preScan);
                if (preScan == null)
                {
                    throw new BuilderException(String.Format("'{0}' has no pre-scan '{1}'.", context.Node.Name, _preScan));
                }
                try
                {
                    preScan.Force(_state);
                }
                catch (ArgumentException e)
                {
                    throw new BuilderException(e.Message);
                }
            }
        }
    }
}
