// Stand-in for the host framework's target-state builder. It is not the real host: the recorded
// operations query, read and write the state tree of the device the job runs on, a view over the
// simulated target (stubs/Simulation). Queries are relative to the device root ("archreg.eax").
using System;
using System.Collections.Generic;
using System.Linq;

using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.TargetState;
using Simulation;

namespace Intel.DAL.Builders.State
{
    /// <summary>
    /// Records target-state queries, reads and writes.
    /// </summary>
    public class BuilderState : BuilderBase, IBuilderState
    {
        /// <summary>
        /// A builder recording into a procedure.
        /// </summary>
        public BuilderState(Procedure procedure) : base(procedure)
        {
        }

        /// <inheritdoc/>
        public void QueryTargetState(string stateQuery)
        {
            Add(new StateReadOperation(stateQuery, false));
        }

        /// <inheritdoc/>
        public void Read(string stateQuery)
        {
            Add(new StateReadOperation(stateQuery, true));
        }

        /// <inheritdoc/>
        public void Write(string stateQuery, IStateNav stateNav)
        {
            StateWriteOperation operation = new StateWriteOperation(stateQuery);
            _Collect(stateNav, "", operation);
            Add(operation);
        }

        /// <inheritdoc/>
        public void Write(string stateQuery, BitData value)
        {
            StateWriteOperation operation = new StateWriteOperation(stateQuery);
            operation.Values.Add(Tuple.Create("", value));
            Add(operation);
        }

        // Takes the bit values of a subtree, parents before children, by path below its top.
        private static void _Collect(IStateNav nav, string path, StateWriteOperation operation)
        {
            BitData value = nav.Read() as BitData;
            if (value != null)
            {
                operation.Values.Add(Tuple.Create(path, value));
            }
            foreach (IStateNav child in nav.GetNextGenNodes())
            {
                _Collect(child, path.Length == 0 ? child.Name : path + "." + child.Name, operation);
            }
        }
    }

    /// <summary>
    /// Reads the nodes a query matches: with values, a copy of each as a child of the result; for
    /// a query, one "matches" child whose value iterates over value-less copies.
    /// </summary>
    [Serializable]
    public class StateReadOperation : Operation
    {
        private readonly string _stateQuery;
        private readonly bool _withValues;

        /// <summary>Records a read or a query.</summary>
        public StateReadOperation(string stateQuery, bool withValues)
        {
            _stateQuery = stateQuery;
            _withValues = withValues;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            List<StateTreeNode> copies;
            lock (context.Target.Lock)
            {
                List<SimStateNode> found = SimStateQuery.Resolve(TargetStateTrees.Build(context.Node), _stateQuery);
                if (_withValues && (found.Count == 0))
                {
                    throw new StateNavigationException(String.Format("There are no nodes matching '{0}'", _stateQuery));
                }
                copies = found.Select(n => n.Snapshot(null, _withValues, true)).ToList();
            }
            if (_withValues)
            {
                copies.ForEach(c => context.Result.Add(c));
            }
            else
            {
                context.Add("matches", new StateNavIterator(copies.Select(c => (IStateNav)new StateNav(c)).ToList()));
            }
        }
    }

    /// <summary>
    /// Writes values into the node a query selects: one value for the node itself (path "") or
    /// the values of a whole subtree by path; unchanged read-only nodes are passed over.
    /// </summary>
    [Serializable]
    public class StateWriteOperation : Operation
    {
        private readonly string _stateQuery;

        /// <summary>Records a write.</summary>
        public StateWriteOperation(string stateQuery)
        {
            _stateQuery = stateQuery;
        }

        /// <summary>The values by path below the selected node, parents first.</summary>
        public List<Tuple<string, BitData>> Values { get; } = new List<Tuple<string, BitData>>();

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            lock (context.Target.Lock)
            {
                SimStateNode target = SimStateQuery.ResolveOne(TargetStateTrees.Build(context.Node), _stateQuery);
                foreach (Tuple<string, BitData> value in Values)
                {
                    SimStateNode node = (value.Item1.Length == 0) ? target : SimStateQuery.ResolveOne(target, value.Item1);
                    bool unchanged = (node.Writer == null) && (Values.Count > 1) && (node.Reader != null) && value.Item2.Equals(node.Reader());
                    if (!unchanged)
                    {
                        node.Write(value.Item2);
                    }
                }
            }
        }
    }
}
