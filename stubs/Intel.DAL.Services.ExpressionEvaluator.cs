// Stand-in for the host framework's expression evaluator: the evaluator service, the reader
// interfaces the commands library implements for it, the symbol value types and the exceptions.
// It is not the real host: a small evaluator of numbers, address literals, registers, memory,
// symbols, struct fields and + - * / with parentheses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using Intel.Composite.Interface;
using Intel.DAL.Builders;
using Intel.DAL.Builders.MemAddr;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.ExpressionEvaluator
{
    #region exceptions

    /// <summary>
    /// Base of the evaluator's exceptions; also thrown for text the evaluator cannot read.
    /// </summary>
    public class ExpressionEvaluatorBaseException : Exception
    {
        /// <summary>Creates the exception with its message.</summary>
        public ExpressionEvaluatorBaseException(string message) : base(message) { }

        /// <summary>Creates the exception with its message and cause.</summary>
        public ExpressionEvaluatorBaseException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>Thrown when a symbol is unknown or cannot be read.</summary>
    public class EvaluatorBadSymbolException : ExpressionEvaluatorBaseException
    {
        /// <summary>Creates the exception; the text names the symbol or tells what failed.</summary>
        public EvaluatorBadSymbolException(string message) : base(message) { }
    }

    /// <summary>Thrown when the evaluator lacks what it needs (a reader, loaded symbols).</summary>
    public class EvaluatorNotInitializedException : ExpressionEvaluatorBaseException
    {
        /// <summary>Creates the exception with its message.</summary>
        public EvaluatorNotInitializedException(string message) : base(message) { }
    }

    /// <summary>Thrown when an address cannot be converted to the type asked for.</summary>
    public class EvaluatorSpecifiedConversionNotSupportedException : ExpressionEvaluatorBaseException
    {
        /// <summary>Creates the exception for a conversion to a type.</summary>
        public EvaluatorSpecifiedConversionNotSupportedException(string sourceType, string convertToType, Exception e)
            : base(String.Format("Cannot convert a {0} address to {1}: {2}", sourceType, convertToType, e.Message), e) { }

        /// <summary>Creates the exception for a conversion to a type and sub-type.</summary>
        public EvaluatorSpecifiedConversionNotSupportedException(string sourceType, string convertToType, string convertToSubtype, Exception e)
            : base(String.Format("Cannot convert a {0} address to {1} {2}: {3}", sourceType, convertToType, convertToSubtype, e.Message), e) { }
    }

    #endregion

    #region readers

    /// <summary>Reads target memory for the evaluator.</summary>
    public interface IMemoryReader
    {
        /// <summary>Reads dataSize bytes at address + dataOffset.</summary>
        ulong ReadMemory(LNodeThread thread, TargAddr address, int dataOffset, int dataSize);
    }

    /// <summary>Reads registers for the evaluator.</summary>
    public interface IRegisterReader
    {
        /// <summary>The value of a register (an unsigned integer), or null when there is none of that name.</summary>
        object ReadRegister(LNodeThread thread, string registerName);

        /// <summary>The address the thread executes at.</summary>
        TargAddr GetExecutionAddress(LNodeThread thread);
    }

    /// <summary>Looks symbols up for the evaluator.</summary>
    public interface ISymbolReader
    {
        /// <summary>A symbol by name; throws when there is none.</summary>
        Symbol LookupSymbol(LNodeThread thread, string symbolName);

        /// <summary>A module by name; throws when there is none.</summary>
        Symbol LookupModule(LNodeThread thread, string moduleName);

        /// <summary>The address of a source line; throws when there is none.</summary>
        SymbolAddress LookupLineNumber(LNodeThread thread, ulong lineNumber);

        /// <summary>A type by name; null when there is none.</summary>
        SymbolType LookupType(string typeName);
    }

    #endregion

    #region symbol values

    /// <summary>Kinds of symbol types.</summary>
    public enum SymbolTypes
    {
        SYM_UNKNOWN,
        SYM_M,
        SYMBOL_TYPE_CHAR,
        SYM_UCHAR,
        SYM_US,
        SYM_L,
        SYM_UL,
        SYM_LL,
        SYM_Q,
        POINTER,
        STRUCT,
    }

    /// <summary>
    /// A type of symbol values: a base type with its size, a pointer, or a struct of fields.
    /// </summary>
    public class SymbolType
    {
        /// <summary>Creates a type of a kind.</summary>
        public SymbolType(string name, SymbolTypes symbolTypes)
        {
            this.name = name;
            Kind = symbolTypes;
        }

        /// <summary>Creates a copy of a type (its fields are shared).</summary>
        public SymbolType(ref SymbolType arrayType)
        {
            name = arrayType.name;
            Kind = arrayType.Kind;
            fields.AddRange(arrayType.fields);
        }

        /// <summary>Type name (for a field: the field name).</summary>
        public string name { get; set; }

        /// <summary>Kind of the type.</summary>
        public SymbolTypes Kind { get; private set; }

        /// <summary>The fields of a struct, in order.</summary>
        public List<SymbolType> fields { get; } = new List<SymbolType>();

        /// <summary>Byte offset inside the enclosing struct, set by its ComputeOffsets.</summary>
        public int Offset { get; private set; }

        /// <summary>Size in bytes: base types by kind, a pointer 4, a struct the sum of its fields.</summary>
        public int Size()
        {
            switch (Kind)
            {
                case SymbolTypes.SYMBOL_TYPE_CHAR:
                case SymbolTypes.SYM_UCHAR:
                    return 1;
                case SymbolTypes.SYM_US:
                    return 2;
                case SymbolTypes.SYM_L:
                case SymbolTypes.SYM_UL:
                case SymbolTypes.POINTER:
                    return 4;
                case SymbolTypes.SYM_LL:
                case SymbolTypes.SYM_Q:
                    return 8;
                case SymbolTypes.STRUCT:
                    return fields.Sum(f => f.Size());
                default:
                    return 0;
            }
        }

        /// <summary>Places the fields one after the other, without padding.</summary>
        public void ComputeOffsets()
        {
            int offset = 0;
            foreach (SymbolType field in fields)
            {
                field.Offset = offset;
                offset += field.Size();
            }
        }
    }

    /// <summary>A segment:offset address of a symbol.</summary>
    public class SymbolAddress
    {
        /// <summary>Creates the address; the offset is any integral value.</summary>
        public SymbolAddress(uint segSelector, object offset)
        {
            SegSelector = segSelector;
            Offset = Convert.ToUInt64(offset, CultureInfo.InvariantCulture);
        }

        /// <summary>Segment selector.</summary>
        public uint SegSelector { get; private set; }

        /// <summary>Offset in the segment.</summary>
        public ulong Offset { get; private set; }

        /// <summary>The address as a target address.</summary>
        public TargAddr ToTargAddr()
        {
            return new TargAddr2FldVirtual(SegSelector, Offset);
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return ToTargAddr().ToString();
        }
    }

    /// <summary>The elements of one array dimension.</summary>
    public class SymbolArrayDimension
    {
        /// <summary>Creates a dimension; the evaluator shows only its values.</summary>
        public SymbolArrayDimension(int lowerBound, int upperBound, object[] values)
        {
            Values = values;
        }

        /// <summary>Element values (numbers or inner dimensions).</summary>
        public object[] Values { get; private set; }
    }

    /// <summary>The value of a symbol: a number, an address or the values of a struct's fields.</summary>
    public class SymbolValue
    {
        /// <summary>A code address.</summary>
        public SymbolValue(TargAddr address) { Value = address; }

        /// <summary>Field values.</summary>
        public SymbolValue(object[] values) { Value = values; }

        /// <summary>A number.</summary>
        public SymbolValue(ulong value) { Value = value; }

        /// <summary>An address.</summary>
        public SymbolValue(SymbolAddress address) { Value = address; }

        /// <summary>The value: ulong, TargAddr, SymbolAddress or object[].</summary>
        public object Value { get; private set; }
    }

    /// <summary>A symbol as the evaluator sees it.</summary>
    public class Symbol
    {
        /// <summary>Creates a symbol with a value.</summary>
        public Symbol(string name, string typeName, SymbolValue value)
        {
            Name = name;
            TypeName = typeName;
            this.value = value;
        }

        /// <summary>Creates a symbol with a value and its address.</summary>
        public Symbol(string name, string typeName, SymbolValue value, SymbolAddress address) : this(name, typeName, value)
        {
            this.address = address;
        }

        /// <summary>Creates an array symbol; the evaluator reads an array as its address.</summary>
        public Symbol(string name, string baseType, SymbolArrayDimension dimension) : this(name, baseType, (SymbolValue)null)
        {
        }

        /// <summary>Symbol name.</summary>
        public string Name { get; private set; }

        /// <summary>Name of its type (an array's element type).</summary>
        public string TypeName { get; private set; }

        /// <summary>Where the symbol is.</summary>
        public SymbolAddress address { get; set; }

        /// <summary>Its value.</summary>
        public SymbolValue value { get; set; }
    }

    #endregion

    /// <summary>
    /// What an expression evaluates to: a number, an address, or a value that is neither (a
    /// struct or array read through a symbol).
    /// </summary>
    public class ExpressionEvaluatorResult
    {
        private readonly bool _isNumber;
        private readonly ulong _number;
        private readonly string _text;

        /// <summary>An address result.</summary>
        public ExpressionEvaluatorResult(TargAddr address)
        {
            AddressResult = address;
            OkToUseAsAddress = address != null;
        }

        /// <summary>A number; used as an address it is linear.</summary>
        public ExpressionEvaluatorResult(ulong number)
        {
            _isNumber = true;
            _number = number;
            AddressResult = new TargAddrLinear(number);
            OkToUseAsAddress = true;
        }

        /// <summary>A value that cannot be used as an address, with its text.</summary>
        public ExpressionEvaluatorResult(string text)
        {
            _text = text;
        }

        /// <summary>The result as an address.</summary>
        public TargAddr AddressResult { get; private set; }

        /// <summary>Whether the result can be used as an address.</summary>
        public bool OkToUseAsAddress { get; private set; }

        /// <summary>The address text, "0x" and the hex digits of a number, or the value's text.</summary>
        public override string ToString()
        {
            if (_text != null)
            {
                return _text;
            }
            return _isNumber ? String.Format("0x{0:X}", _number) : AddressResult.ToString();
        }
    }

    /// <summary>The host's expression evaluator.</summary>
    public interface IServiceExpressionEvaluator
    {
        /// <summary>
        /// Evaluates an expression on a thread: numbers ("0x1f", "1fh", decimal "31"), address
        /// literals ("1000L", "1000P", "1000GP", "seg:offset"), registers, "$" (the execution
        /// address), symbols, struct fields "symbol.field", "&amp;symbol", "#line", memory "[expr]"
        /// (4 bytes; "byte", "word", "dword", "qword" [ptr] before it set the size), + - * / and
        /// parentheses. A trailing "L" or "P" after a whole expression makes its value a linear or
        /// physical address.
        /// </summary>
        ExpressionEvaluatorResult Evaluate(LNodeThread thread, string address);

        /// <summary>Sets the memory reader.</summary>
        void SetMemoryReader(IMemoryReader memoryReader);

        /// <summary>Sets the register reader.</summary>
        void SetRegisterReader(IRegisterReader registerReader);

        /// <summary>Sets the symbol reader.</summary>
        void SetSymbolReader(ISymbolReader symbolReader);
    }

    /// <summary>
    /// The stand-in evaluator: a recursive-descent reader over the readers last set.
    /// </summary>
    public class ExpressionEvaluatorService : IServiceExpressionEvaluator
    {
        private IMemoryReader _memoryReader;
        private IRegisterReader _registerReader;
        private ISymbolReader _symbolReader;

        /// <summary>Built by the registry.</summary>
        public ExpressionEvaluatorService(IServiceRegistry registry)
        {
        }

        /// <inheritdoc/>
        public void SetMemoryReader(IMemoryReader memoryReader)
        {
            _memoryReader = memoryReader;
        }

        /// <inheritdoc/>
        public void SetRegisterReader(IRegisterReader registerReader)
        {
            _registerReader = registerReader;
        }

        /// <inheritdoc/>
        public void SetSymbolReader(ISymbolReader symbolReader)
        {
            _symbolReader = symbolReader;
        }

        /// <inheritdoc/>
        public ExpressionEvaluatorResult Evaluate(LNodeThread thread, string address)
        {
            string text = (address ?? "").Trim();
            Value value;
            ExpressionEvaluatorBaseException error = _TryParse(thread, text, out value);
            if (error == null)
            {
                return _ToResult(value);
            }
            char suffix = text.Length > 1 ? Char.ToUpperInvariant(text[text.Length - 1]) : ' ';
            if ((suffix == 'L' || suffix == 'P') && _TryParse(thread, text.Substring(0, text.Length - 1), out value) == null)
            {
                ulong offset = value.Offset();
                return new ExpressionEvaluatorResult(suffix == 'L' ? (TargAddr)new TargAddrLinear(offset) : new TargAddrPhysical(offset));
            }
            throw error;
        }

        private ExpressionEvaluatorBaseException _TryParse(LNodeThread thread, string text, out Value value)
        {
            value = null;
            try
            {
                value = new Parser(this, thread, text).Parse();
                return null;
            }
            catch (ExpressionEvaluatorBaseException e)
            {
                return e;
            }
        }

        private static ExpressionEvaluatorResult _ToResult(Value value)
        {
            if (value.Text != null)
            {
                return new ExpressionEvaluatorResult(value.Text);
            }
            return value.Address != null ? new ExpressionEvaluatorResult(value.Address) : new ExpressionEvaluatorResult(value.Number);
        }

        // A number, an address, or (Text set) a value that is neither.
        private class Value
        {
            public ulong Number;
            public TargAddr Address;
            public string Text;

            public ulong Offset()
            {
                if (Text != null)
                {
                    throw new ExpressionEvaluatorBaseException(String.Format("'{0}' is not a number", Text));
                }
                return Address != null ? Address.Offset : Number;
            }
        }

        private class Parser
        {
            private static readonly Dictionary<string, int> _sizes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                { "byte", 1 }, { "word", 2 }, { "dword", 4 }, { "qword", 8 },
            };

            private readonly ExpressionEvaluatorService _evaluator;
            private readonly LNodeThread _thread;
            private readonly string _text;
            private readonly List<string> _tokens;
            private int _next;

            public Parser(ExpressionEvaluatorService evaluator, LNodeThread thread, string text)
            {
                _evaluator = evaluator;
                _thread = thread;
                _text = text;
                _tokens = _Tokenize(text);
            }

            public Value Parse()
            {
                if (_tokens.Count == 0)
                {
                    throw new ExpressionEvaluatorBaseException("Empty expression");
                }
                Value value = _Sum();
                if (_next < _tokens.Count)
                {
                    throw _Syntax();
                }
                return value;
            }

            private ExpressionEvaluatorBaseException _Syntax()
            {
                string at = _next < _tokens.Count ? "'" + _tokens[_next] + "'" : "the end";
                return new ExpressionEvaluatorBaseException(String.Format("Syntax error at {0} in '{1}'", at, _text));
            }

            private string _Peek()
            {
                return _next < _tokens.Count ? _tokens[_next] : null;
            }

            private void _Expect(string token)
            {
                if (_Peek() != token)
                {
                    throw _Syntax();
                }
                _next++;
            }

            private Value _Sum()
            {
                Value left = _Product();
                while (_Peek() == "+" || _Peek() == "-")
                {
                    bool add = _tokens[_next++] == "+";
                    Value right = _Product();
                    left = add ? _Add(left, right) : _Subtract(left, right);
                }
                return left;
            }

            private Value _Product()
            {
                Value left = _Unary();
                while (_Peek() == "*" || _Peek() == "/")
                {
                    bool multiply = _tokens[_next++] == "*";
                    ulong a = left.Offset();
                    ulong b = _Unary().Offset();
                    if (!multiply && b == 0)
                    {
                        throw new ExpressionEvaluatorBaseException("Division by zero in '" + _text + "'");
                    }
                    left = new Value { Number = multiply ? a * b : a / b };
                }
                return left;
            }

            private Value _Unary()
            {
                if (_Peek() == "-")
                {
                    _next++;
                    return new Value { Number = 0 - _Unary().Offset() };
                }
                if (_Peek() == "&")
                {
                    _next++;
                    Symbol symbol = _Symbol(_Identifier());
                    if (symbol.address == null)
                    {
                        throw new EvaluatorBadSymbolException(String.Format("'{0}' has no address", symbol.Name));
                    }
                    return new Value { Address = symbol.address.ToTargAddr() };
                }
                return _Primary();
            }

            private Value _Primary()
            {
                string token = _Peek();
                if (token == null)
                {
                    throw _Syntax();
                }
                if (token == "(")
                {
                    _next++;
                    Value inner = _Sum();
                    _Expect(")");
                    return inner;
                }
                if (token == "[" || _sizes.ContainsKey(token))
                {
                    return _Memory();
                }
                if (token.StartsWith("#"))
                {
                    _next++;
                    ulong line = UInt64.Parse(token.Substring(1), CultureInfo.InvariantCulture);
                    return new Value { Address = _Reader(_evaluator._symbolReader, "symbol").LookupLineNumber(_thread, line).ToTargAddr() };
                }
                if (Char.IsDigit(token[0]) || token.Contains(":"))
                {
                    _next++;
                    return _Literal(token);
                }
                return _Name(_Identifier());
            }

            private string _Identifier()
            {
                string token = _Peek();
                if (token == null || !(Char.IsLetter(token[0]) || token[0] == '_' || token[0] == '$'))
                {
                    throw _Syntax();
                }
                _next++;
                return token;
            }

            // [expr], optionally after a size: byte, word, dword or qword, then "ptr".
            private Value _Memory()
            {
                int size = 4;
                if (_Peek() != "[")
                {
                    size = _sizes[_tokens[_next++]];
                    if (String.Equals(_Peek(), "ptr", StringComparison.OrdinalIgnoreCase))
                    {
                        _next++;
                    }
                }
                _Expect("[");
                Value address = _Sum();
                _Expect("]");
                TargAddr target = address.Address ?? new TargAddrLinear(address.Offset());
                return new Value { Number = _Reader(_evaluator._memoryReader, "memory").ReadMemory(_thread, target, 0, size) };
            }

            private Value _Name(string name)
            {
                if (name == "$")
                {
                    return new Value { Address = _Reader(_evaluator._registerReader, "register").GetExecutionAddress(_thread) };
                }
                object register = _evaluator._registerReader == null ? null : _evaluator._registerReader.ReadRegister(_thread, name);
                if (register != null)
                {
                    return new Value { Number = Convert.ToUInt64(register, CultureInfo.InvariantCulture) };
                }
                if (name.Contains("."))
                {
                    return _Member(name.Split('.'));
                }
                Symbol symbol = _Symbol(name);
                object value = symbol.value == null ? null : symbol.value.Value;
                if (value is ulong)
                {
                    return new Value { Number = (ulong)value };
                }
                if (value is TargAddr)
                {
                    return new Value { Address = (TargAddr)value };
                }
                if (value is SymbolAddress)
                {
                    return new Value { Address = ((SymbolAddress)value).ToTargAddr() };
                }
                if (value is object[])
                {
                    return new Value { Text = _Format(value) };
                }
                if (symbol.address != null)
                {
                    // An array stands for its address.
                    return new Value { Address = symbol.address.ToTargAddr() };
                }
                throw new EvaluatorBadSymbolException(String.Format("'{0}' has no value", name));
            }

            // symbol.field[.field...]: the fields of the struct type the symbol reader registered
            // under the symbol's type name; a struct field stands for its address.
            private Value _Member(string[] names)
            {
                Symbol symbol = _Symbol(names[0]);
                SymbolAddress at = symbol.address ?? (symbol.value == null ? null : symbol.value.Value as SymbolAddress);
                SymbolType type = at == null ? null : _evaluator._symbolReader.LookupType(symbol.TypeName.TrimStart('*'));
                ulong offset = at == null ? 0 : at.Offset;
                foreach (string name in names.Skip(1))
                {
                    type = type == null ? null : type.fields.FirstOrDefault(f => f.name == name);
                    if (type == null)
                    {
                        throw new EvaluatorBadSymbolException(String.Format("'{0}' has no field '{1}'", names[0], name));
                    }
                    offset += (ulong)type.Offset;
                }
                TargAddr address = SimAddressing.WithOffset(at.ToTargAddr(), offset);
                if (type.Kind == SymbolTypes.STRUCT)
                {
                    return new Value { Address = address };
                }
                return new Value { Number = _Reader(_evaluator._memoryReader, "memory").ReadMemory(_thread, address, 0, type.Size()) };
            }

            private Symbol _Symbol(string name)
            {
                Symbol symbol = _Reader(_evaluator._symbolReader, "symbol").LookupSymbol(_thread, name);
                if (symbol == null)
                {
                    throw new EvaluatorBadSymbolException(String.Format("'{0}' is not a register or symbol", name));
                }
                return symbol;
            }

            private static T _Reader<T>(T reader, string kind) where T : class
            {
                if (reader == null)
                {
                    throw new EvaluatorNotInitializedException(String.Format("No {0} reader is set", kind));
                }
                return reader;
            }

            private static string _Format(object value)
            {
                object[] values = value as object[];
                if (values != null)
                {
                    return "{" + String.Join(", ", values.Select(_Format)) + "}";
                }
                SymbolArrayDimension dimension = value as SymbolArrayDimension;
                if (dimension != null)
                {
                    return _Format(dimension.Values);
                }
                return value is ulong ? String.Format("0x{0:X}", value) : Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            // "0x1f", "1fh", "31", or an address literal that TargAddr reads ("1000L", "0x10:0x20").
            private Value _Literal(string token)
            {
                string lower = token.ToLowerInvariant();
                ulong number;
                if (lower.StartsWith("0x") && _ParseHex(lower.Substring(2), out number))
                {
                    return new Value { Number = number };
                }
                if (lower.EndsWith("h") && _ParseHex(lower.Substring(0, lower.Length - 1), out number))
                {
                    return new Value { Number = number };
                }
                if (UInt64.TryParse(lower, NumberStyles.None, CultureInfo.InvariantCulture, out number))
                {
                    return new Value { Number = number };
                }
                try
                {
                    return new Value { Address = TargAddr.FromString(token) };
                }
                catch (Exception e)
                {
                    throw new ExpressionEvaluatorBaseException(String.Format("'{0}' is not a number or address: {1}", token, e.Message), e);
                }
            }

            private static bool _ParseHex(string digits, out ulong value)
            {
                return UInt64.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
            }

            private static Value _Add(Value left, Value right)
            {
                if (left.Address != null && right.Address == null)
                {
                    return new Value { Address = SimAddressing.WithOffset(left.Address, left.Address.Offset + right.Offset()) };
                }
                if (right.Address != null && left.Address == null)
                {
                    return new Value { Address = SimAddressing.WithOffset(right.Address, right.Address.Offset + left.Offset()) };
                }
                return new Value { Number = left.Offset() + right.Offset() };
            }

            private static Value _Subtract(Value left, Value right)
            {
                if (left.Address != null && right.Address == null)
                {
                    return new Value { Address = SimAddressing.WithOffset(left.Address, left.Address.Offset - right.Offset()) };
                }
                return new Value { Number = left.Offset() - right.Offset() };
            }

            private static List<string> _Tokenize(string text)
            {
                List<string> tokens = new List<string>();
                int i = 0;
                while (i < text.Length)
                {
                    char c = text[i];
                    if (Char.IsWhiteSpace(c))
                    {
                        i++;
                    }
                    else if ("+-*/()[]&".IndexOf(c) >= 0)
                    {
                        tokens.Add(c.ToString());
                        i++;
                    }
                    else if (c == '#' || _IsWordChar(c))
                    {
                        // A word, a "#line", or words joined by ':' (an address literal).
                        int start = i++;
                        while (i < text.Length && (_IsWordChar(text[i]) || (text[i] == ':' && i + 1 < text.Length && _IsWordChar(text[i + 1]))))
                        {
                            i++;
                        }
                        tokens.Add(text.Substring(start, i - start));
                    }
                    else
                    {
                        throw new ExpressionEvaluatorBaseException(String.Format("Unexpected '{0}' in '{1}'", c, text));
                    }
                }
                return tokens;
            }

            private static bool _IsWordChar(char c)
            {
                return Char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '$';
            }
        }
    }
}
