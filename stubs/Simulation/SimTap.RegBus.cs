// The simulated target's register buses, reached through a TAP. It is not a real target: each bus
// is one function with named address parameters; the store keeps a 64-bit value per address.
using System;
using System.Collections.Generic;
using System.Linq;

using Intel.DAL.Builders;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.IState;

namespace Simulation
{
    /// <summary>
    /// An address parameter of a register bus.
    /// </summary>
    public class SimRegBusParameter
    {
        /// <summary>Creates a parameter; defaultValue null makes it required.</summary>
        public SimRegBusParameter(string name, int bitLength, ulong? defaultValue, string description)
        {
            Name = name;
            BitLength = bitLength;
            DefaultValue = defaultValue;
            Description = description;
        }

        /// <summary>Parameter name.</summary>
        public string Name { get; private set; }

        /// <summary>Number of bits the parameter has.</summary>
        public int BitLength { get; private set; }

        /// <summary>Value used when the access does not give one; null when it must.</summary>
        public ulong? DefaultValue { get; private set; }

        /// <summary>What the parameter selects.</summary>
        public string Description { get; private set; }
    }

    /// <summary>
    /// A register bus of a TAP: its function (parameters, access, comments) and its store.
    /// </summary>
    public class SimRegBus
    {
        private readonly Dictionary<string, ulong> _store = new Dictionary<string, ulong>();

        /// <summary>Creates a bus.</summary>
        public SimRegBus(string name, bool writable, string summary, params SimRegBusParameter[] parameters)
        {
            Name = name;
            Writable = writable;
            Summary = summary;
            Parameters = parameters;
        }

        /// <summary>Bus (and function) name.</summary>
        public string Name { get; private set; }

        /// <summary>Whether the bus takes writes.</summary>
        public bool Writable { get; private set; }

        /// <summary>What the function does.</summary>
        public string Summary { get; private set; }

        /// <summary>The address parameters in order.</summary>
        public SimRegBusParameter[] Parameters { get; private set; }

        /// <summary>
        /// Reads (value null) or writes the 64-bit register at an address given as name/value
        /// pairs; returns the register's value after the access.
        /// </summary>
        public ulong Access(IEnumerable<KeyValuePair<string, BitData>> address, BitData value)
        {
            string key = _Key(address);
            if (value != null)
            {
                if (!Writable)
                {
                    throw new BuilderException(String.Format("Register bus '{0}' is read-only", Name));
                }
                _store[key] = value.ToUInt64();
            }
            ulong data;
            _store.TryGetValue(key, out data);
            return data;
        }

        // The address in definition order, each parameter given or defaulted and within its width.
        private string _Key(IEnumerable<KeyValuePair<string, BitData>> address)
        {
            Dictionary<string, ulong> given = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, BitData> pair in address)
            {
                if (!Parameters.Any(p => String.Equals(p.Name, pair.Key, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new TDefNavigationErrorException(String.Format("Wrong TDEF structure: bus '{0}' has no parameter '{1}'", Name, pair.Key));
                }
                given[pair.Key] = pair.Value.ToUInt64();
            }
            List<string> parts = new List<string>();
            foreach (SimRegBusParameter parameter in Parameters)
            {
                ulong v;
                if (!given.TryGetValue(parameter.Name, out v))
                {
                    v = parameter.DefaultValue ?? throw new ArgumentException(String.Format("Register bus '{0}' needs parameter '{1}'", Name, parameter.Name));
                }
                if ((parameter.BitLength < 64) && ((v >> parameter.BitLength) != 0))
                {
                    throw new ArgumentOutOfRangeException(parameter.Name, String.Format("0x{0:x} does not fit in {1} bits", v, parameter.BitLength));
                }
                parts.Add(String.Format("{0}=0x{1:x}", parameter.Name, v));
            }
            return String.Join(",", parts);
        }
    }

    public partial class SimTap
    {
        /// <summary>
        /// The TAP's register buses by name: "crb" (control registers, read/write) and "fuse"
        /// (read-only).
        /// </summary>
        public Dictionary<string, SimRegBus> RegBuses { get; } = new Dictionary<string, SimRegBus>(StringComparer.OrdinalIgnoreCase)
        {
            { "crb", new SimRegBus("crb", true, "Reads or writes a 64-bit control register.",
                new SimRegBusParameter("portid", 8, null, "Target port of the register."),
                new SimRegBusParameter("offset", 16, null, "Register offset in the port."),
                new SimRegBusParameter("bar", 3, 0, "Base address register; 0 when not given.")) },
            { "fuse", new SimRegBus("fuse", false, "Reads a 64-bit fuse word.",
                new SimRegBusParameter("index", 12, null, "Fuse word index.")) },
        };

        /// <summary>
        /// A register bus by name; an unknown bus throws the host's wrong-structure error.
        /// </summary>
        public SimRegBus RegBus(string name)
        {
            SimRegBus bus;
            if (!RegBuses.TryGetValue(name ?? "", out bus))
            {
                throw new TDefNavigationErrorException(String.Format("Wrong TDEF structure: {0} has no register bus '{1}'", Name, name));
            }
            return bus;
        }
    }
}
