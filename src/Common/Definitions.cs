using System;

namespace Intel.DAL.Services.CommandsLibrary.Common
{
    /// <summary>
    /// Describes a control variable: its name, the kinds of its plain and formatted values,
    /// whether it is read-only, the scopes it applies to, whether it is supported, and its help.
    /// Definitions sort by name, then scope.
    /// </summary>
    [Serializable]
    public class ControlVariableDefinition : IComparable<ControlVariableDefinition>
    {
        /// <summary>
        /// The kinds of value a control variable reads and takes.
        /// </summary>
        public enum ValueKind
        {
            /// <summary>No value of this form.</summary>
            NONE,
            /// <summary>A boolean.</summary>
            BOOL,
            /// <summary>A 32-bit number.</summary>
            UINT32,
            /// <summary>Text.</summary>
            STRING,
            /// <summary>An address.</summary>
            ADDRESS,
        }

        /// <summary>
        /// The scopes a control variable applies to.
        /// </summary>
        public enum ThreadOverride
        {
            /// <summary>Global only.</summary>
            NONE,
            /// <summary>Global, or per thread.</summary>
            ANY,
            /// <summary>Per thread only.</summary>
            THREADONLY,
            /// <summary>Per core group.</summary>
            COREGROUP,
        }

        /// <summary>
        /// Creates a definition.
        /// </summary>
        public ControlVariableDefinition(string name, ValueKind valueKind, ValueKind formattedKind, bool isReadOnly,
                                         ThreadOverride scope, bool supported, string help)
        {
            Name = name;
            Kind = valueKind;
            FormattedKind = formattedKind;
            IsReadOnly = isReadOnly;
            Scope = scope;
            Supported = supported;
            Help = help;
        }

        /// <summary>The variable name.</summary>
        public string Name { get; private set; }

        /// <summary>The kind of the plain value.</summary>
        public ValueKind Kind { get; private set; }

        /// <summary>The kind of the formatted value; NONE when it has none of its own.</summary>
        public ValueKind FormattedKind { get; private set; }

        /// <summary>Whether the variable can only be read.</summary>
        public bool IsReadOnly { get; private set; }

        /// <summary>The scopes the variable applies to.</summary>
        public ThreadOverride Scope { get; private set; }

        /// <summary>Whether the variable is supported.</summary>
        public bool Supported { get; private set; }

        /// <summary>The help text.</summary>
        public string Help { get; private set; }

        /// <summary>
        /// Orders by name (ordinal), then scope, so definitions of one name with several scopes
        /// keep a fixed order.
        /// </summary>
        public int CompareTo(ControlVariableDefinition other)
        {
            if (other == null)
            {
                return 1;
            }
            int byName = String.CompareOrdinal(Name, other.Name);
            return byName != 0 ? byName : Scope.CompareTo(other.Scope);
        }
    }

    /// <summary>
    /// Describes a register or a field of one: its name, size and start bit within its parent,
    /// and its own fields.
    /// </summary>
    public class RegisterDefinition
    {
        /// <summary>
        /// A register without fields.
        /// </summary>
        public RegisterDefinition(string name, uint bitSize, uint startBit)
            : this(name, bitSize, startBit, null)
        {
        }

        /// <summary>
        /// A register with fields; null means none.
        /// </summary>
        public RegisterDefinition(string name, uint bitSize, uint startBit, RegisterDefinition[] components)
        {
            Name = name;
            BitSize = bitSize;
            StartBit = startBit;
            Components = components ?? new RegisterDefinition[0];
        }

        /// <summary>The register name; empty for "no such register".</summary>
        public string Name { get; private set; }

        /// <summary>The size in bits.</summary>
        public uint BitSize { get; private set; }

        /// <summary>The start bit within the parent register.</summary>
        public uint StartBit { get; private set; }

        /// <summary>The fields; empty when there are none.</summary>
        public RegisterDefinition[] Components { get; private set; }
    }
}
