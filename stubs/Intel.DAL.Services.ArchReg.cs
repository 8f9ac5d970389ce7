// Stand-in for the host framework's architectural-register service: the register definitions of a
// thread. It is not the real host: definitions come from the simulated thread's state tree.
using System;
using System.Collections.Generic;
using System.Linq;

using Intel.DAL.Services.TargetTopology;
using Simulation;

namespace Intel.DAL.Services.ArchReg
{
    /// <summary>
    /// The definition of a register or of one of its fields.
    /// </summary>
    public class BaseArchRegDef
    {
        /// <summary>
        /// Creates the definition of a state node and, recursively, of its fields.
        /// </summary>
        public BaseArchRegDef(SimStateNode node)
        {
            Name = node.Name;
            Length = node.Width;
            StartLocation = Math.Max(0, node.Start);
            ArchRegChildren = new Dictionary<string, BaseArchRegDef>();
            foreach (SimStateNode child in node.Children)
            {
                ArchRegChildren[child.Name] = new BaseArchRegDef(child);
            }
        }

        /// <summary>Register or field name.</summary>
        public string Name { get; private set; }

        /// <summary>Width in bits.</summary>
        public int Length { get; private set; }

        /// <summary>Lowest bit in the parent register (0 for a register).</summary>
        public int StartLocation { get; private set; }

        /// <summary>Whether the register is shown to users; every simulated register is.</summary>
        public bool Visible { get; private set; } = true;

        /// <summary>The fields by name, in bit order of the definition.</summary>
        public IDictionary<string, BaseArchRegDef> ArchRegChildren { get; private set; }
    }

    /// <summary>
    /// The architectural registers of a thread.
    /// </summary>
    public interface IServiceArchReg
    {
        /// <summary>The definitions of the nodes a navigation query matches in the thread's state.</summary>
        List<BaseArchRegDef> QueryRegisterDefs(string stateQuery);
    }

    /// <summary>
    /// The stand-in register service of a thread.
    /// </summary>
    public class ServiceArchReg : IServiceArchReg
    {
        private readonly LNodeThread _thread;

        /// <summary>
        /// The service of a thread.
        /// </summary>
        public ServiceArchReg(LNodeThread thread)
        {
            _thread = thread;
        }

        /// <inheritdoc/>
        public List<BaseArchRegDef> QueryRegisterDefs(string stateQuery)
        {
            lock (_thread.SimThread.Target.Lock)
            {
                return SimStateQuery.Resolve(_thread.SimThread.BuildStateTree(), stateQuery).Select(n => new BaseArchRegDef(n)).ToList();
            }
        }
    }
}
