/*
 * Runs one typed command line against the DAL command library by reflection. Execute splits the
 * line with _Split, resolves the first word to a target through _GetSet (DalControl itself, or a
 * command set fetched once and cached in _sets), and picks the public methods named by the second
 * word that fit the argument count. Each candidate's parameters are filled by _Convert in turn,
 * and the first candidate whose arguments all convert is invoked by _Invoke. _Invoke renders the
 * return value and any ref/out values with Format. _FindNode resolves node arguments from the same
 * _control's device trees.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

using Intel.DAL.Builders;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.CommandsLibrary;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.CommandsLibrary.Private.DalCommands;
using Intel.DAL.Services.TargetTopology;

namespace Example
{
    /// <summary>
    /// Runs typed commands, one a line: "&lt;set&gt; &lt;Method&gt; &lt;args...&gt;". The set names a command set
    /// ("general" for GetGeneralCommands(), ...) or "control" for DalControl itself; the method is
    /// called by reflection with each argument converted from its text by the parameter's type.
    /// </summary>
    public class CommandShell
    {
        private readonly DalControl _control;
        /// <summary>
        /// Keyed case-insensitively by the name as typed, so "general" and "GENERAL" share one
        /// cached set object; "control" is answered directly and never stored here.
        /// </summary>
        private readonly Dictionary<string, object> _sets = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A shell over a started library.
        /// </summary>
        public CommandShell(DalControl control)
        {
            _control = control;
        }

        /// <summary>
        /// Runs one command line and gives back what it printed: the result, the out values, or
        /// the error message.
        /// </summary>
        public string Execute(string line)
        {
            // Quoted text stays one word, so `general Foo "a b" c` gives four words with "a b" as
            // one argument.
            List<string> words = _Split(line);
            // A blank line prints nothing, and a lone word prints the usage.
            if (words.Count < 2)
            {
                return words.Count == 0 ? "" : "usage: <set> <Method> <args...>";
            }
            object target;
            try
            {
                // Both failures land in this catch: an unknown name throws ArgumentException
                // itself, while a throwing getter arrives wrapped by MethodInfo.Invoke, hence the
                // InnerException.
                target = _GetSet(words[0]);
            }
            catch (Exception e)
            {
                // GetGdxcCommands() throws; its own message, not the invocation's, is printed.
                return "error: " + (e.InnerException ?? e).Message;
            }
            // "\n" inside an argument stands for a newline (one control-variable value per thread).
            string[] args = words.Skip(2).Select(w => w.Replace("\\n", "\n")).ToArray();
            // Overloads with parameters that take any text (object, then Address, then string)
            // are tried last, so typed ones (nodes, numbers, message handles) get the first try.
            List<MethodInfo> methods = _PublicMethods(target.GetType())
                .Where(m => String.Equals(m.Name, words[1], StringComparison.OrdinalIgnoreCase) || String.Equals(m.Name, "get_" + words[1], StringComparison.OrdinalIgnoreCase))
                .Where(m => _Takes(m, args.Length))
                .OrderBy(m => _CountOf(m, typeof(object), typeof(object[])))
                .ThenBy(m => _CountOf(m, typeof(Address)))
                .ThenBy(m => _CountOf(m, typeof(string)))
                .ToList();
            // Names match ignoring case, and a property matches through its get_ accessor, so
            // "configure Devicelist" calls the getter; if no method fits by both name and argument
            // count, the command stops here.
            if (methods.Count == 0)
            {
                return String.Format("error: {0} has no method {1} taking {2} argument(s)", words[0], words[1], args.Length);
            }
            // Holds only the latest failure, so when every overload fails, the message printed
            // comes from the last one tried, which is the one with the most text-taking
            // parameters.
            string conversionError = null;
            foreach (MethodInfo method in methods)
            {
                ParameterInfo[] parameters = method.GetParameters();
                object[] values = new object[parameters.Length];
                // Indexes the next unused argument; out parameters consume none. For "execution
                // Brremove 3", parameter 0 takes "3" as a uint, and the params array finds next ==
                // 1 == args.Length, so it gets an empty object[].
                int next = 0;
                try
                {
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        // An omitted params array is empty.
                        values[i] = parameters[i].IsOut ? null : next == args.Length ? Array.CreateInstance(parameters[i].ParameterType.GetElementType(), 0) : _Convert(args[next++], parameters[i].ParameterType);
                    }
                }
                catch (Exception e)
                {
                    // A conversion failure moves on to the next overload; only conversion errors
                    // do this.
                    conversionError = e.Message;
                    continue;
                }
                // The first overload whose arguments all convert is the one run; if the command
                // itself then fails, no later overload is tried.
                return _Invoke(target, method, values);
            }
            return "error: " + conversionError;
        }

        // Converts an argument's text to a parameter type; "null" is null for any type that takes it,
        // and an object (or object[] item) typed as 0x and hex digits only is bit data.
        private object _Convert(string text, Type type)
        {
            // Ref and out parameter types are by-ref types, so a ref uint converts as uint.
            if (type.IsByRef)
            {
                type = type.GetElementType();
            }
            Type underlying = Nullable.GetUnderlyingType(type);
            // For a plain value type "null" falls through and later fails to parse (uint "null"
            // throws FormatException), which skips that overload.
            if (text == "null" && (underlying != null || !type.IsValueType))
            {
                return null;
            }
            if (underlying != null)
            {
                // A uint? given "5" converts as uint and is boxed as 5.
                return _Convert(text, underlying);
            }
            if (type == typeof(object) && text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && text.Skip(2).All(Uri.IsHexDigit))
            {
                return _Convert(text, typeof(BitData));
            }
            // Any other text stays a string, so an item "3" in a params object[] reaches the
            // command as the string "3".
            if (type == typeof(string) || type == typeof(object))
            {
                return text;
            }
            if (typeof(Node).IsAssignableFrom(type))
            {
                return _FindNode(text, type);
            }
            if (type == typeof(ManualTap))
            {
                // name:irLength:idcode, the IDCODE "none" for a bypass-only TAP
                string[] parts = text.Split(':');
                // "core0:8:0x1234" gives IR length 8 and IDCODE 0x1234; with fewer than three
                // parts the indexing throws, which Execute treats as a failed conversion.
                return new ManualTap(parts[0], (uint)_Convert(parts[1], typeof(uint)), parts[2] == "none" ? null : (uint?)_Convert(parts[2], typeof(uint)));
            }
            // An enum takes names only, so a number goes to the overload taking a number (general Wait 2).
            if (type.IsEnum && text.Length > 0 && Char.IsLetter(text, 0))
            {
                // Parsing ignores case, and '|' becomes ',' so "A|B" combines flag names the way
                // Enum.Parse reads comma lists.
                return Enum.Parse(type, text.Replace('|', ','), true);
            }
            if (type == typeof(bool))
            {
                // Accepts "true" or "false" in any case; "1" throws.
                return Boolean.Parse(text);
            }
            if (type == typeof(BitData))
            {
                string digits = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text.Substring(2) : text;
                // The width is four bits per digit including leading zeros: "0x00FF" gives 16 bits
                // and "FF" gives 8.
                return new BitData(digits.Length * 4, "0x" + digits);
            }
            if (type == typeof(Address))
            {
                return new Address(text);
            }
            if (typeof(TargAddr).IsAssignableFrom(type))
            {
                return TargAddr.FromString(text);
            }
            if (type == typeof(MsgHandle))
            {
                // The number is wrapped in a TypedMsgHandle, whose IsValid is always true.
                return new TypedMsgHandle((int)_Convert(text, typeof(int)));
            }
            if (type.IsArray)
            {
                // ';' separates the items when one holds commas ("mov eax, 1;ret").
                string[] items = text.Length == 0 ? new string[0] : text.Split(text.Contains(';') ? ';' : ',');
                // Each item converts by the element type, so a uint[] given "1,0x2" becomes {1,
                // 2}; an empty argument gives an empty array.
                Array array = Array.CreateInstance(type.GetElementType(), items.Length);
                for (int i = 0; i < items.Length; i++)
                {
                    array.SetValue(_Convert(items[i], type.GetElementType()), i);
                }
                return array;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                // Goes through the array path, so a List<long> given "1,2" holds two longs and the
                // ';' rule applies.
                foreach (object item in (Array)_Convert(text, type.GetGenericArguments()[0].MakeArrayType()))
                {
                    list.Add(item);
                }
                return list;
            }
            if (type.IsPrimitive || type == typeof(decimal))
            {
                // The 0x prefix is read only for integer types; floating types parse the text as
                // decimal digits.
                bool hex = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
                if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
                {
                    return Convert.ChangeType(Double.Parse(text, CultureInfo.InvariantCulture), type);
                }
                if (text.StartsWith("-"))
                {
                    // Negative text is parsed as Int64 and then narrowed, so "-1" for a uint
                    // overflows and that overload is skipped.
                    return Convert.ChangeType(Int64.Parse(text, CultureInfo.InvariantCulture), type);
                }
                // "0xFF" gives 255 before narrowing; "300" for a byte overflows in ChangeType.
                ulong number = hex ? UInt64.Parse(text.Substring(2), NumberStyles.HexNumber) : UInt64.Parse(text, CultureInfo.InvariantCulture);
                return Convert.ChangeType(number, type);
            }
            // Any unhandled parameter type fails here, so overloads using it are skipped.
            throw new ArgumentException(String.Format("cannot convert '{0}' to {1}", text, type.Name));
        }

        /// <summary>
        /// A value as the shell prints it.
        /// </summary>
        public static string Format(object value)
        {
            if (value == null)
            {
                return "(null)";
            }
            if (value is string)
            {
                return (string)value;
            }
            if (value is MsgHandle)
            {
                return ((MsgHandle)value).Handle.ToString(CultureInfo.InvariantCulture);
            }
            if (value is IStateNav)
            {
                // The __repr__ text is printed with its trailing whitespace trimmed.
                return ((IStateNav)value).__repr__().TrimEnd();
            }
            // Strings are handled above, so they are never split into characters; each item of a
            // collection is formatted recursively onto its own line.
            if (value is IEnumerable)
            {
                return String.Join(Environment.NewLine, ((IEnumerable)value).Cast<object>().Select(Format));
            }
            // When a type keeps the default ToString, its public fields are listed as name=value,
            // followed by its unindexed properties of value type, string or Address; other
            // reference-typed properties are left out.
            Type declaring = value.GetType().GetMethod("ToString", Type.EmptyTypes).DeclaringType;
            if (declaring == typeof(object) || declaring == typeof(ValueType))
            {
                return String.Join(", ", value.GetType().GetFields().Select(f => f.Name + "=" + f.GetValue(value))
                    .Concat(value.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0 && (p.PropertyType.IsValueType || p.PropertyType == typeof(string) || p.PropertyType == typeof(Address)))
                    .Select(p => p.Name + "=" + p.GetValue(value))));
            }
            return value.ToString();
        }

        private string _Invoke(object target, MethodInfo method, object[] values)
        {
            object result;
            try
            {
                result = method.Invoke(target, values);
            }
            catch (TargetInvocationException e)
            {
                // An exception thrown by the command is reported by its own message.
                return "error: " + e.InnerException.Message;
            }
            StringBuilder output = new StringBuilder();
            ParameterInfo[] parameters = method.GetParameters();
            if (method.ReturnType != typeof(void))
            {
                // A void method whose first parameter is BitData prints that argument after the
                // call.
                output.Append(Format(result));
            }
            else if (parameters.Length > 0 && parameters[0].ParameterType == typeof(BitData))
            {
                // Bits(BitData value, ...) changes its value in place.
                output.Append(Format(values[0]));
            }
            // After the result, each ref/out parameter goes on its own line: a string result plus
            // an out uint count prints "result", then "count = 3".
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].ParameterType.IsByRef)
                {
                    if (output.Length > 0)
                    {
                        output.AppendLine();
                    }
                    output.AppendFormat("{0} = {1}", parameters[i].Name, Format(values[i]));
                }
            }
            // A void call with no by-ref values prints "ok".
            return output.Length == 0 ? "ok" : output.ToString();
        }

        private object _GetSet(string name)
        {
            if (String.Equals(name, "control", StringComparison.OrdinalIgnoreCase))
            {
                return _control;
            }
            object set;
            if (!_sets.TryGetValue(name, out set))
            {
                // The getter is found by name ignoring case: "asmdasm" finds GetAsmDasmCommands
                // and "se" finds GetSECommands.
                MethodInfo getter = typeof(ICommandSets).GetMethods().FirstOrDefault(m => String.Equals(m.Name, "Get" + name + "Commands", StringComparison.OrdinalIgnoreCase));
                if (getter == null)
                {
                    throw new ArgumentException(String.Format("no command set '{0}'", name));
                }
                // Only a successful getter is cached, so a getter that throws (GDXC) throws again
                // on every use.
                _sets[name] = set = getter.Invoke(_control.CommandSets, null);
            }
            return set;
        }

        // Whether a method takes this many arguments: one for each parameter but the out ones, of
        // which a params array may be left out.
        private static bool _Takes(MethodInfo method, int count)
        {
            ParameterInfo[] parameters = method.GetParameters();
            int inputs = parameters.Count(p => !p.IsOut);
            bool hasParams = parameters.Length > 0 && parameters[parameters.Length - 1].IsDefined(typeof(ParamArrayAttribute), false);
            // Brenable(uint, params object[]) has two inputs and a params array, so it takes one
            // or two arguments; Foo(int a, out int b) takes exactly one.
            return inputs - (hasParams ? 1 : 0) <= count && count <= inputs;
        }

        private static int _CountOf(MethodInfo method, params Type[] types)
        {
            // Counts parameters whose declared type is exactly one of the given types.
            return method.GetParameters().Count(p => types.Contains(p.ParameterType));
        }

        private static IEnumerable<MethodInfo> _PublicMethods(Type type)
        {
            // Compiler-named members such as operators and event accessors are dropped, while
            // property accessors stay. A setter can only be reached by typing its set_ name.
            return type.GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => !m.IsSpecialName || m.Name.StartsWith("get_") || m.Name.StartsWith("set_"));
        }

        private Node _FindNode(string name, Type type)
        {
            // Searched in logical, physical, then group order. Each root comes before its
            // descendants, which are found with EEnabledType.All. The first node of the wanted
            // type whose name matches ignoring case wins, so an earlier tree shadows a later one.
            IEnumerable<Node> roots = new Node[] { _control.GetLogicalDeviceTree(), _control.GetPhysicalDeviceTree(), _control.GetGroupDeviceTree() };
            Node node = roots.SelectMany(r => new[] { r }.Concat(r.FindDescendants<Node>(EEnabledType.All)))
                .FirstOrDefault(n => type.IsInstanceOfType(n) && String.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
            if (node == null)
            {
                throw new ArgumentException(String.Format("no {0} named '{1}'", type.Name, name));
            }
            return node;
        }

        // A scan message handle typed by its number; the scan commands refuse numbers they did not hand out.
        private sealed class TypedMsgHandle : MsgHandle
        {
            /// <summary>
            /// The number exactly as typed, with no check.
            /// </summary>
            private readonly int _handle;

            public TypedMsgHandle(int handle)
            {
                _handle = handle;
            }

            public override int Handle
            {
                get { return _handle; }
            }

            public override bool IsValid
            {
                get { return true; }
            }
        }

        private static List<string> _Split(string line)
        {
            List<string> words = new List<string>();
            StringBuilder word = null;
            bool quoted = false;
            // A null line reads as empty and yields no words.
            foreach (char c in line ?? "")
            {
                // A quote toggles quoting and is dropped, but it still opens a word, so `""`
                // yields one empty argument. An unclosed quote runs to the end of the line.
                if (c == '"')
                {
                    quoted = !quoted;
                    word = word ?? new StringBuilder();
                }
                else if (Char.IsWhiteSpace(c) && !quoted)
                {
                    if (word != null)
                    {
                        words.Add(word.ToString());
                        word = null;
                    }
                }
                else
                {
                    word = (word ?? new StringBuilder()).Append(c);
                }
            }
            if (word != null)
            {
                words.Add(word.ToString());
            }
            return words;
        }
    }
}
