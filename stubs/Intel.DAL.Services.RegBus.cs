// Stand-in for the host framework's register-bus service. It is not the real host.
using System;
using System.Collections.Generic;

using Intel.DAL.Common.BinaryUtilities;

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
}
