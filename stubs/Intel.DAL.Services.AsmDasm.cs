// Stand-in for the host framework's assembler/disassembler service. It is not the real host: it
// hands bytes and instruction text to the Iced x86 package (decoder, formatter and assembler).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

using Iced.Intel;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.AsmDasm
{
    /// <summary>
    /// The instruction set that bytes are decoded or encoded in. The two spellings the library
    /// uses for one width are aliases; the default value (0) is 16-bit code, the mode a
    /// simulated thread starts in after reset.
    /// </summary>
    public enum EInstrType
    {
        /// <summary>16-bit code.</summary>
        Type16bit = 0,
        eLEGACY16 = Type16bit,
        /// <summary>32-bit code.</summary>
        Type32bit = 1,
        eLEGACY32 = Type32bit,
        /// <summary>64-bit code.</summary>
        Type64bit = 2,
        eBIT64 = Type64bit,
        /// <summary>System management mode; handled as 16-bit code, the mode SMM is entered in.</summary>
        eSMM = 3,
    }

    /// <summary>
    /// Assembles instruction text into bytes and disassembles bytes into text.
    /// </summary>
    public interface IServiceAsmDasm
    {
        /// <summary>
        /// Encodes the instructions one after the other; branch targets count from the start of
        /// the block; text without instructions gives an empty value (BitSize 0). Text that does
        /// not assemble throws, with the assembler's message.
        /// </summary>
        BitData Assemble(EInstrType instrType, List<string> instructionsList);

        /// <summary>
        /// Decodes the instruction at byte bytePos of data, placed at address; advances bytePos by
        /// its length and returns its text, or returns null when the bytes end inside it.
        /// </summary>
        string Disassemble(EInstrType instrType, BitData data, ref uint bytePos, long address);
    }

    /// <summary>
    /// The stand-in service of a thread, over Iced.
    /// </summary>
    public class AsmDasmService : IServiceAsmDasm
    {
        private const int _maxInstructionLength = 15;

        private static readonly Regex _memoryOperand = new Regex(
            @"^(?:(?<size>byte|word|dword|qword|tbyte|tword|fword|oword|mmword|xmmword|ymmword|zmmword)\s+ptr\s+)?(?:(?<seg>[c-gs]s)\s*:\s*)?\[(?<inner>[^\]]*)\]$",
            RegexOptions.IgnoreCase);

        private static readonly string[] _prefixes = { "lock", "rep", "repe", "repz", "repne", "repnz", "xacquire", "xrelease", "bnd", "notrack" };

        /// <summary>
        /// The service of a thread; it keeps no state.
        /// </summary>
        public AsmDasmService(LNodeThread thread)
        {
        }

        /// <inheritdoc/>
        public string Disassemble(EInstrType instrType, BitData data, ref uint bytePos, long address)
        {
            long available = (data.BitSize / 8) - (long)bytePos;
            if (available <= 0)
            {
                return null;
            }
            byte[] bytes = data.ReadByteArray((int)bytePos * 8, (int)Math.Min(available, _maxInstructionLength));
            Decoder decoder = Decoder.Create(_Bitness(instrType), new ByteArrayCodeReader(bytes), (ulong)address);
            Instruction instruction;
            decoder.Decode(out instruction);
            if (decoder.LastError == DecoderError.NoMoreBytes)
            {
                return null;
            }
            MasmFormatter formatter = new MasmFormatter();
            formatter.Options.SpaceAfterOperandSeparator = true;
            StringOutput output = new StringOutput();
            formatter.Format(instruction, output);
            bytePos += (uint)instruction.Length;
            return output.ToStringAndReset();
        }

        /// <inheritdoc/>
        public BitData Assemble(EInstrType instrType, List<string> instructionsList)
        {
            Assembler assembler = new Assembler(_Bitness(instrType));
            foreach (string line in instructionsList)
            {
                _Emit(assembler, line);
            }
            if (assembler.Instructions.Count == 0)
            {
                return new BitData();
            }
            MemoryStream stream = new MemoryStream();
            assembler.Assemble(new StreamCodeWriter(stream), 0);
            byte[] bytes = stream.ToArray();
            return new BitData(bytes.Length * 8, bytes);
        }

        private static int _Bitness(EInstrType instrType)
        {
            switch (instrType)
            {
                case EInstrType.Type32bit:
                    return 32;
                case EInstrType.Type64bit:
                    return 64;
                default:
                    return 16;
            }
        }

        // One line: optional prefixes, a mnemonic, operands separated by commas; ';' starts a comment.
        private static void _Emit(Assembler assembler, string line)
        {
            string text = (line ?? "").Split(';')[0].Trim();
            if (text.Length == 0)
            {
                return;
            }
            string mnemonic = null;
            string rest = text;
            do
            {
                if (mnemonic != null)
                {
                    // A prefix is an Assembler property that applies to the next instruction.
                    typeof(Assembler).GetProperty(mnemonic).GetValue(assembler);
                }
                string[] words = rest.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                mnemonic = words[0].ToLowerInvariant();
                rest = words.Length > 1 ? words[1].Trim() : "";
            }
            while (_prefixes.Contains(mnemonic) && rest.Length > 0);
            List<object> operands = rest.Length == 0
                ? new List<object>()
                : rest.Split(',').Select(o => _Operand(o.Trim())).ToList();
            foreach (MethodInfo method in typeof(Assembler).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.Name == mnemonic && m.GetParameters().Length == operands.Count))
            {
                object[] arguments = _Arguments(method.GetParameters(), operands);
                if (arguments != null)
                {
                    method.Invoke(assembler, BindingFlags.DoNotWrapExceptions, null, arguments, null);
                    return;
                }
            }
            throw new FormatException(String.Format("Cannot assemble '{0}'", line));
        }

        // The arguments for a method's parameters, or null when the operands do not fit them.
        private static object[] _Arguments(ParameterInfo[] parameters, List<object> operands)
        {
            object[] arguments = new object[operands.Count];
            for (int i = 0; i < operands.Count; i++)
            {
                Type type = parameters[i].ParameterType;
                if (operands[i] is decimal)
                {
                    decimal value = (decimal)operands[i];
                    if (!type.IsPrimitive || type == typeof(bool) || type == typeof(char) || decimal.Truncate(value) != value)
                    {
                        return null;
                    }
                    try
                    {
                        arguments[i] = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                    }
                    catch (OverflowException)
                    {
                        return null;
                    }
                }
                else if (operands[i].GetType() == type)
                {
                    arguments[i] = operands[i];
                }
                else
                {
                    return null;
                }
            }
            return arguments;
        }

        // A register (Iced's AssemblerRegister*), a memory operand or a number (as decimal).
        private static object _Operand(string text)
        {
            text = Regex.Replace(text, @"^(short|near)\s+", "", RegexOptions.IgnoreCase);
            Match memory = _memoryOperand.Match(text);
            if (memory.Success)
            {
                return _Memory(memory);
            }
            object register = _Register(text);
            if (register != null)
            {
                return register;
            }
            return _Number(text);
        }

        private static object _Register(string name)
        {
            FieldInfo field = typeof(AssemblerRegisters).GetField(name.ToLowerInvariant(), BindingFlags.Public | BindingFlags.Static);
            return field != null && field.FieldType.Name.StartsWith("AssemblerRegister") ? field.GetValue(null) : null;
        }

        // [base + index*scale + displacement], built with Iced's operators on its register types.
        private static AssemblerMemoryOperand _Memory(Match match)
        {
            string size = match.Groups["size"].Success ? match.Groups["size"].Value.ToLowerInvariant() : null;
            object factory = typeof(AssemblerRegisters).GetField(size == null ? "__" : "__" + size + "_ptr").GetValue(null);
            if (match.Groups["seg"].Success)
            {
                factory = typeof(AssemblerMemoryOperandFactory).GetProperty(match.Groups["seg"].Value.ToLowerInvariant()).GetValue(factory);
            }
            object baseRegister = null;
            object scaledIndex = null;
            long displacement = 0;
            foreach (Match term in Regex.Matches(match.Groups["inner"].Value.Replace(" ", ""), @"([+-]?)([^+-]+)"))
            {
                bool negative = term.Groups[1].Value == "-";
                string[] factors = term.Groups[2].Value.Split('*');
                object register = _Register(factors[0]) ?? (factors.Length == 2 ? _Register(factors[1]) : null);
                if (register == null)
                {
                    long value = (long)_Number(term.Groups[2].Value);
                    displacement += negative ? -value : value;
                }
                else if (factors.Length == 2)
                {
                    int scale = (int)_Number(_Register(factors[0]) != null ? factors[1] : factors[0]);
                    scaledIndex = _Operator("op_Multiply", register, scale);
                }
                else if (baseRegister == null)
                {
                    baseRegister = register;
                }
                else
                {
                    scaledIndex = _Operator("op_Multiply", register, 1);
                }
            }
            object operand;
            if (baseRegister != null && scaledIndex != null)
            {
                operand = _Operator("op_Addition", _Operator("op_Addition", baseRegister, scaledIndex), displacement);
            }
            else if (baseRegister != null || scaledIndex != null)
            {
                operand = _Operator("op_Addition", baseRegister ?? scaledIndex, displacement);
            }
            else
            {
                return ((AssemblerMemoryOperandFactory)factory)[displacement];
            }
            return ((AssemblerMemoryOperandFactory)factory)[(AssemblerMemoryOperand)operand];
        }

        private static object _Operator(string name, object left, object right)
        {
            Type[] types = { left.GetType(), right.GetType() };
            MethodInfo method = types.Select(t => t.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, types, null)).FirstOrDefault(m => m != null);
            if (method == null)
            {
                throw new FormatException("Unsupported memory operand");
            }
            return method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, new[] { left, right }, null);
        }

        // "0x1f", "1fh" (hex) or "31" (decimal), with an optional sign.
        private static decimal _Number(string text)
        {
            string s = text.Trim().ToLowerInvariant();
            bool negative = s.StartsWith("-");
            s = s.TrimStart('-', '+');
            ulong value;
            bool ok;
            if (s.StartsWith("0x"))
            {
                ok = UInt64.TryParse(s.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
            }
            else if (s.EndsWith("h"))
            {
                ok = UInt64.TryParse(s.Substring(0, s.Length - 1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
            }
            else
            {
                ok = UInt64.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value);
            }
            if (!ok)
            {
                throw new FormatException(String.Format("'{0}' is not an operand", text));
            }
            return negative ? -(decimal)value : value;
        }
    }
}
