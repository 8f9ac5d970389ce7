// The simulated target's state seen as a tree, and the small navigation language the stand-in
// host uses on it. It is not a real target: each node reads and writes the plain state of the
// simulated parts (registers, MSRs, pins) when it is asked to.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using Intel.DAL.Builders;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.IState;

namespace Simulation
{
    /// <summary>
    /// A node of a simulated device's state tree: a name, an optional value bound to the simulated
    /// state, and children. Trees are built fresh for each access, so they always show the state.
    /// </summary>
    public class SimStateNode
    {
        /// <summary>
        /// Creates a node; a node without reader holds no value, one without writer is read-only.
        /// </summary>
        public SimStateNode(string name, int width = 0, Func<BitData> reader = null, Action<BitData> writer = null)
        {
            Name = name;
            Width = width;
            Reader = reader;
            Writer = writer;
        }

        /// <summary>Node name.</summary>
        public string Name { get; private set; }

        /// <summary>Width of the value in bits (0 for nodes without value).</summary>
        public int Width { get; private set; }

        /// <summary>For a bit field, its lowest bit in the parent's value; -1 otherwise.</summary>
        public int Start { get; set; } = -1;

        /// <summary>The address a node is selected by with _address(...), if it has one.</summary>
        public ulong? Address { get; set; }

        /// <summary>Reads the value from the simulated state.</summary>
        public Func<BitData> Reader { get; private set; }

        /// <summary>Writes a value of Width bits into the simulated state.</summary>
        public Action<BitData> Writer { get; private set; }

        /// <summary>The children in order.</summary>
        public List<SimStateNode> Children { get; } = new List<SimStateNode>();

        /// <summary>
        /// Appends a child and returns it.
        /// </summary>
        public SimStateNode Add(SimStateNode child)
        {
            Children.Add(child);
            return child;
        }

        /// <summary>
        /// Writes a value, cut or zero-extended to the node's width; a read-only node throws
        /// ShadowRegisterException.
        /// </summary>
        public void Write(BitData value)
        {
            if (Writer == null)
            {
                throw new ShadowRegisterException(String.Format("'{0}' is read-only and cannot be written", Name));
            }
            Writer(new BitData(Width, value));
        }

        /// <summary>
        /// Copies the subtree into a state tree under a name, with values when asked. When strict
        /// is false a value that cannot be read now (e.g. a register of a running thread) is left
        /// empty instead of failing.
        /// </summary>
        public StateTreeNode Snapshot(string name, bool withValues, bool strict)
        {
            object value = null;
            if (withValues && (Reader != null))
            {
                try
                {
                    value = Reader();
                }
                catch (BuilderException) when (!strict)
                {
                    value = null;
                }
            }
            string map = (Start >= 0) ? String.Format("{0}:{1}", Start + Width - 1, Start) : "";
            StateTreeNode copy = new StateTreeNode(name ?? Name, value, map);
            foreach (SimStateNode child in Children)
            {
                copy.Add(child.Snapshot(null, withValues, strict));
            }
            return copy;
        }

        /// <summary>
        /// A node over a named register of a register file, with its fields as children.
        /// </summary>
        public static SimStateNode Register(Dictionary<string, BitData> file, SimRegisterDefinition definition, Action check)
        {
            string key = definition.Name;
            SimStateNode register = new SimStateNode(key, definition.Width,
                () => { check(); return new BitData(definition.Width, file[key]); },
                v => { check(); file[key] = new BitData(definition.Width, v); });
            foreach (SimRegisterDefinition field in definition.Fields)
            {
                SimRegisterDefinition f = field;
                SimStateNode node = new SimStateNode(f.Name, f.Width,
                    () => { check(); return file[key].Copy(f.Start, f.Width); },
                    v => { check(); BitData whole = new BitData(definition.Width, file[key]); whole.Write(v, f.Start, f.Width); file[key] = whole; });
                node.Start = f.Start;
                register.Add(node);
            }
            return register;
        }

        /// <summary>
        /// The "Pins" node of a debug port: one read-only 1-bit child per pin, as the probe reports it.
        /// </summary>
        public static SimStateNode Pins(SimDebugPort port)
        {
            SimStateNode pins = new SimStateNode("Pins");
            foreach (string pin in SimDebugPort.PinNames)
            {
                string p = pin;
                pins.Add(new SimStateNode(p, 1, () => new BitData(1, port.ReportedLevel(p) ? 1 : 0)));
            }
            return pins;
        }
    }

    /// <summary>
    /// The navigation language over state trees: dotted segments, each a child name
    /// (case-insensitive) or a function: _children (all children), _finddown("name") (every
    /// descendant of that name), _address('0x1b') (the children at that address).
    /// </summary>
    public static class SimStateQuery
    {
        private static readonly Regex _function = new Regex(@"^_(\w+)(?:\((.*)\))?$");

        /// <summary>
        /// Splits a query at the dots that are outside parentheses and quotes.
        /// </summary>
        public static List<string> Split(string query)
        {
            List<string> segments = new List<string>();
            StringBuilder segment = new StringBuilder();
            int depth = 0;
            char quote = '\0';
            foreach (char c in query ?? "")
            {
                if (quote != '\0')
                {
                    quote = (c == quote) ? '\0' : quote;
                }
                else if ((c == '\'') || (c == '"'))
                {
                    quote = c;
                }
                else if (c == '(')
                {
                    depth++;
                }
                else if (c == ')')
                {
                    depth--;
                }
                else if ((c == '.') && (depth == 0))
                {
                    segments.Add(segment.ToString().Trim());
                    segment.Clear();
                    continue;
                }
                segment.Append(c);
            }
            segments.Add(segment.ToString().Trim());
            return segments.Where(s => s.Length > 0).ToList();
        }

        /// <summary>
        /// The last segment of a query that names a node (not a function); null when none does.
        /// </summary>
        public static string LastName(string query)
        {
            return Split(query).LastOrDefault(s => !s.StartsWith("_"));
        }

        /// <summary>
        /// The nodes a query selects below a start node, in tree order.
        /// </summary>
        public static List<SimStateNode> Resolve(SimStateNode start, string query)
        {
            List<SimStateNode> current = new List<SimStateNode> { start };
            foreach (string segment in Split(query))
            {
                current = current.SelectMany(node => _Step(node, segment)).Distinct().ToList();
            }
            return current;
        }

        /// <summary>
        /// The only node a query selects; throws StateNavigationException for none or several.
        /// </summary>
        public static SimStateNode ResolveOne(SimStateNode start, string query)
        {
            List<SimStateNode> found = Resolve(start, query);
            if (found.Count != 1)
            {
                throw new StateNavigationException(String.Format(found.Count == 0 ? "There are no nodes matching '{0}'" : "'{0}' matches more than one node", query));
            }
            return found[0];
        }

        private static IEnumerable<SimStateNode> _Step(SimStateNode node, string segment)
        {
            Match function = _function.Match(segment);
            if (!function.Success)
            {
                return node.Children.Where(c => String.Equals(c.Name, segment, StringComparison.OrdinalIgnoreCase));
            }
            string argument = function.Groups[2].Value.Trim().Trim('\'', '"');
            switch (function.Groups[1].Value.ToLowerInvariant())
            {
                case "children":
                    return node.Children;
                case "finddown":
                    return _Descendants(node).Where(c => String.Equals(c.Name, argument, StringComparison.OrdinalIgnoreCase));
                case "address":
                    ulong address = _Number(argument);
                    return node.Children.Where(c => c.Address == address);
                default:
                    throw new StateNavigationException(String.Format("Unsupported navigation function '{0}'", segment));
            }
        }

        private static IEnumerable<SimStateNode> _Descendants(SimStateNode node)
        {
            foreach (SimStateNode child in node.Children)
            {
                yield return child;
                foreach (SimStateNode below in _Descendants(child))
                {
                    yield return below;
                }
            }
        }

        private static ulong _Number(string text)
        {
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return UInt64.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return UInt64.Parse(text, CultureInfo.InvariantCulture);
        }
    }

    public partial class SimThread
    {
        /// <summary>
        /// The thread's state tree: "archreg" (registers with their fields), "msr" (the MSRs by
        /// name, selectable by address) and "Pins" (the debug port's pins).
        /// </summary>
        public SimStateNode BuildStateTree()
        {
            SimStateNode root = new SimStateNode(Name);
            SimStateNode archreg = root.Add(new SimStateNode("archreg"));
            foreach (SimRegisterDefinition definition in SimRegisterDefinition.All)
            {
                archreg.Add(SimStateNode.Register(Registers, definition, AssertProbeModeAccess));
            }
            SimStateNode msrs = root.Add(new SimStateNode("msr"));
            foreach (SimMsrDefinition msr in SimMsrDefinition.All)
            {
                uint address = msr.Address;
                SimStateNode node = new SimStateNode(msr.Name, 64, () => new BitData(64, ReadMsr(address)),
                    msr.ReadOnly ? (Action<BitData>)null : v => WriteMsr(address, v.ToUInt64()));
                node.Address = address;
                msrs.Add(node);
            }
            root.Add(SimStateNode.Pins(Target.DebugPort));
            return root;
        }
    }

    public partial class SimCore
    {
        /// <summary>
        /// The core's state tree: the trees of its threads and the debug port's pins.
        /// </summary>
        public SimStateNode BuildStateTree()
        {
            SimStateNode root = new SimStateNode(Name);
            foreach (SimThread thread in Threads)
            {
                root.Add(thread.BuildStateTree());
            }
            root.Add(SimStateNode.Pins(Target.DebugPort));
            return root;
        }
    }
}
