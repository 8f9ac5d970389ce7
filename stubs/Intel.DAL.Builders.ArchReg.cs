// Stand-in for the host framework's architectural-register builder. It is not the real host: the
// recorded operations read and write the registers and MSRs of the simulated thread through its
// state tree (stubs/Simulation).
using System;
using System.Collections.Generic;

using Intel.DAL.Common.BinaryUtilities;
using Simulation;

namespace Intel.DAL.Builders.ArchReg
{
    /// <summary>
    /// Records register reads and writes. Names are navigation queries from the thread's
    /// "archreg" node ("eax", "eflags.zf") or from its root ("archreg.eax",
    /// "msr._address('0x1b')").
    /// </summary>
    public class BuilderArchReg : BuilderBase, IBuilderArchReg
    {
        /// <summary>
        /// A builder recording into a procedure.
        /// </summary>
        public BuilderArchReg(Procedure procedure) : base(procedure)
        {
        }

        /// <inheritdoc/>
        public void Read(string registerName)
        {
            Add(new ArchRegReadOperation(registerName));
        }

        /// <inheritdoc/>
        public void Write(string registerName, BitData newValue)
        {
            Add(new ArchRegWriteOperation(registerName, newValue));
        }

        /// <summary>
        /// The one state node a register name selects on a thread.
        /// </summary>
        internal static SimStateNode Find(SimThread thread, string registerName)
        {
            SimStateNode root = thread.BuildStateTree();
            List<string> segments = SimStateQuery.Split(registerName);
            bool fromRoot = (segments.Count > 0) && root.Children.Exists(c => String.Equals(c.Name, segments[0], StringComparison.OrdinalIgnoreCase));
            return SimStateQuery.ResolveOne(fromRoot ? root : root.Children.Find(c => c.Name == "archreg"), registerName);
        }
    }

    /// <summary>
    /// Reads a register into a result node named after the last name segment ("msr" for an MSR).
    /// </summary>
    [Serializable]
    public class ArchRegReadOperation : Operation
    {
        private readonly string _registerName;

        /// <summary>Records a read.</summary>
        public ArchRegReadOperation(string registerName)
        {
            _registerName = registerName;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            SimThread thread = context.RequireThread();
            lock (context.Target.Lock)
            {
                thread.AssertProbeModeAccess();
                SimStateNode node = BuilderArchReg.Find(thread, _registerName);
                context.Result.Add(node.Snapshot(SimStateQuery.LastName(_registerName), true, true));
            }
        }
    }

    /// <summary>
    /// Writes a register; a read-only one throws ShadowRegisterException.
    /// </summary>
    [Serializable]
    public class ArchRegWriteOperation : Operation
    {
        private readonly string _registerName;
        private readonly BitData _value;

        /// <summary>Records a write.</summary>
        public ArchRegWriteOperation(string registerName, BitData value)
        {
            _registerName = registerName;
            _value = value;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            SimThread thread = context.RequireThread();
            lock (context.Target.Lock)
            {
                thread.AssertProbeModeAccess();
                BuilderArchReg.Find(thread, _registerName).Write(_value);
            }
        }
    }
}
