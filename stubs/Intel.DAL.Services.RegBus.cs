// Stand-in for the host framework's register-bus service. It is not the real host: the buses and
// their function definitions are those of the simulated TAP (stubs/Simulation).
using System;
using System.Collections.Generic;
using System.Linq;

using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.TargetTopology;
using Simulation;

namespace Intel.DAL.Services.RegBus
{
    /// <summary>
    /// A named parameter of a register-bus access.
    /// </summary>
    [Serializable]
    public class RegParameter
    {
        /// <summary>
        /// Creates a parameter.
        /// </summary>
        public RegParameter(string name, BitData value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>
        /// Parameter name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Parameter value.
        /// </summary>
        public BitData Value { get; private set; }
    }

    /// <summary>
    /// The address of a register-bus access: a bus function and its parameters.
    /// </summary>
    [Serializable]
    public class RegAddress
    {
        /// <summary>
        /// An address on a bus function.
        /// </summary>
        public RegAddress(string regbusType)
        {
            RegBusType = regbusType;
        }

        /// <summary>
        /// The bus function.
        /// </summary>
        public string RegBusType { get; private set; }

        /// <summary>
        /// The parameters in order.
        /// </summary>
        public List<RegParameter> Parameters { get; } = new List<RegParameter>();

        /// <summary>
        /// Adds a parameter.
        /// </summary>
        public void AddParameter(RegParameter parameter)
        {
            Parameters.Add(parameter);
        }
    }

    /// <summary>
    /// What a register-bus function allows.
    /// </summary>
    public enum ERegBusAccess
    {
        ReadOnly,
        ReadWrite,
    }

    /// <summary>
    /// The comments of a register-bus function.
    /// </summary>
    public class FunctionComments
    {
        /// <summary>One-line summary.</summary>
        public string Summary { get; set; }

        /// <summary>What the function returns.</summary>
        public string Returns { get; set; }

        /// <summary>Longer description.</summary>
        public string Description { get; set; }
    }

    /// <summary>
    /// A parameter of a register-bus function.
    /// </summary>
    public class ParameterDefinition
    {
        /// <summary>Parameter name.</summary>
        public string Name { get; set; }

        /// <summary>Number of bits.</summary>
        public int BitLength { get; set; }

        /// <summary>Value used when none is given; null when the parameter is required.</summary>
        public ulong? DefaultValue { get; set; }

        /// <summary>What the parameter selects.</summary>
        public string Description { get; set; }
    }

    /// <summary>
    /// The function of a register bus: its name, parameters, access and comments.
    /// </summary>
    public class FunctionDefinition
    {
        /// <summary>Function name.</summary>
        public string Name { get; set; }

        /// <summary>What the function allows.</summary>
        public ERegBusAccess Access { get; set; }

        /// <summary>The parameters in order.</summary>
        public List<ParameterDefinition> Parameters { get; } = new List<ParameterDefinition>();

        /// <summary>The comments.</summary>
        public FunctionComments Comments { get; } = new FunctionComments();
    }

    /// <summary>
    /// What one register bus offers.
    /// </summary>
    public interface IRegBusInfoQuery
    {
        /// <summary>What the bus allows.</summary>
        ERegBusAccess eAccessability { get; }

        /// <summary>The bus's function.</summary>
        FunctionDefinition GetFunctionDefinitions();
    }

    /// <summary>
    /// The register buses of a TAP.
    /// </summary>
    public interface IServiceRegBus
    {
        /// <summary>Names of the buses.</summary>
        string[] RegBusesList();

        /// <summary>What a bus offers.</summary>
        IRegBusInfoQuery RegBusInfoQuery(string busName);
    }

    /// <summary>
    /// The stand-in register-bus service of a TAP.
    /// </summary>
    public class ServiceRegBus : IServiceRegBus
    {
        private readonly SimTap _tap;

        /// <summary>
        /// The service of a TAP.
        /// </summary>
        public ServiceRegBus(PNodeTap tap)
        {
            _tap = tap.SimTap;
        }

        /// <inheritdoc/>
        public string[] RegBusesList()
        {
            return _tap.RegBuses.Keys.ToArray();
        }

        /// <inheritdoc/>
        public IRegBusInfoQuery RegBusInfoQuery(string busName)
        {
            return new RegBusInfo(_tap.RegBus(busName));
        }

        private class RegBusInfo : IRegBusInfoQuery
        {
            private readonly SimRegBus _bus;

            /// <summary>The view of a simulated bus.</summary>
            public RegBusInfo(SimRegBus bus)
            {
                _bus = bus;
            }

            /// <inheritdoc/>
            public ERegBusAccess eAccessability
            {
                get { return _bus.Writable ? ERegBusAccess.ReadWrite : ERegBusAccess.ReadOnly; }
            }

            /// <inheritdoc/>
            public FunctionDefinition GetFunctionDefinitions()
            {
                FunctionDefinition definition = new FunctionDefinition { Name = _bus.Name, Access = eAccessability };
                definition.Comments.Summary = _bus.Summary;
                definition.Comments.Returns = "The 64-bit register value (reads).";
                definition.Comments.Description = String.Format("Register bus '{0}', addressed by {1}.", _bus.Name, String.Join(", ", _bus.Parameters.Select(p => p.Name)));
                definition.Parameters.AddRange(_bus.Parameters.Select(p => new ParameterDefinition { Name = p.Name, BitLength = p.BitLength, DefaultValue = p.DefaultValue, Description = p.Description }));
                return definition;
            }
        }
    }
}
