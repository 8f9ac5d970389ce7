/*
 * Turns the text a user gives for debugger control variables into typed values and back: booleans,
 * instruction modes, reset break actions, power-management entry methods, break detection methods,
 * transports, trace flags, VM-exit break masks and sticky pre-scan groups. Each kind has a private
 * static table that ties an enum value to a number string and text aliases. The ByAlias methods
 * scan a table from text to value, and the ByType methods scan it back to the number or the first
 * alias. Trace flags and VM-exit masks combine several rows by OR. Per-thread helpers write one
 * "[name] value" line per thread, read such text back, and validate every thread's part before any
 * part is applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using log4net;
using Intel.DAL.Builders;
using Intel.DAL.Services.DfxHooks;
using Intel.DAL.Services.SoftwareDebug;
using Intel.DAL.Services.TargetState;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.TapCmdReg;
using Intel.DAL.Services.SoftwareDebug.Common;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.ExpressionEvaluator;
using Intel.DAL.Services.ExecutionControl;
using Intel.DAL.Services.RegBus;
using Intel.DAL.Services.Calibration;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    /// <summary>
    /// The lookup tables near the end of the class are only read here. Every reverse lookup takes
    /// the first row whose enum value matches, so a second row for the same enum value would never
    /// be returned.
    /// </summary>
    public static class ControlVariableHelpers
    {
        #region GetValue from Input
        /// <summary>
        /// Null or empty gives false rather than an error. Otherwise the six keywords are checked
        /// first, ignoring case, and any other text must parse as a 32-bit integer. For example,
        /// "5" gives true, "0" and "-3" give false, and "yes" throws CommandsErrorException.
        /// </summary>
        public static bool _GetBooleanFromValue(string value)
        {
            bool val = false;
            if (!string.IsNullOrEmpty(value))
            {
                if (string.Compare(value, "true", true) == 0 || string.Compare(value, "on", true) == 0
                    || string.Compare(value, "enable", true) == 0)
                {
                    val = true;
                }
                else if (string.Compare(value, "false", true) == 0 || string.Compare(value, "off", true) == 0
                    || string.Compare(value, "disable", true) == 0)
                {
                    val = false;
                }
                else
                {
                    int intVal = 0;
                    try
                    {
                        // An overflowing number such as "99999999999" gets the same parse error as
                        // text that is no number.
                        intVal = Convert.ToInt32(value);
                    }
                    catch (FormatException)
                    {
                        throw new CommandsErrorException(string.Format("Cannot parse string as a Boolean value: '{0}'", value));
                    }
                    catch (OverflowException)
                    {
                        throw new CommandsErrorException(string.Format("Cannot parse string as a Boolean value: '{0}'", value));
                    }
                    val = (intVal > 0);
                }
            }
            return val;
        }

        /// <summary>
        /// Converts each entry with _GetBooleanFromValue and keeps the order, so result i belongs
        /// to values[i]. A null array throws ArgumentNullException, and a null or empty entry gives
        /// false. The first unparsable entry throws before any result is returned.
        /// </summary>
        public static bool[] _GetMultiBooleansFromValues(string[] values)
        {
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }
            bool[] vals
                = new bool[values.Count()];
            for (int thIdx = 0
                ; thIdx < values.Count()
                ; ++thIdx)
            {
                vals[thIdx]
                    = _GetBooleanFromValue(values[thIdx]);
            }
            return vals;
        }
        /// <summary>
        /// Strips the "[name]" prefixes from text laid out the way GetThreadOutput writes it, and
        /// returns the bare value of each line in line order.
        /// </summary>
        public static string[] _SplitMultiThreadCvAssignment(string value)
        {
            if (value == null)        
            {           
                throw new ArgumentNullException("value");        
            }
            value = value.Trim();            
            // Dot does not match a newline, so each line loses only its own bracketed part. The
            // match is greedy, so on a line holding several brackets everything from the first '['
            // to the last ']' is removed. Example: "[t0] 1\n[t1] 0" becomes " 1\n 0".
            Regex deleteRangeExpr = new Regex("\\[.+\\]");            
            value = deleteRangeExpr.Replace(value, "");            
            // Splitting on '\n' alone leaves a trailing '\r' on CRLF line ends, and the per-line
            // Trim below removes it. With the example above, the result is {"1", "0"}.
            string[] vals = value.Split(new char[] { '\n' });            
            for (int i = 0; i < vals.Count(); ++i)            
            {                
                vals[i] = vals[i].Trim();            
            }            
            return vals;        
        }

        /// <summary>
        /// Compares the text with each row's number string first and then with its aliases, both
        /// case-sensitively, and returns the first row that matches or null. For example, "1" and
        /// "use32" both give Type32bit, while "USE32" gives null. A null value matches nothing and
        /// also gives null.
        /// </summary>
        public static AsmDasm.EInstrType? _GetAsmModeTypeByAlias(string value)
        {
            AsmDasm.EInstrType? ret = null;
            foreach (AsmModeInfo thAmi in _asmModeInfo)
            {
                if (string.Compare(value, thAmi.numberValue) == 0)
                {
                    ret = thAmi.type;
                    break;
                }
                else
                {
                    // The break below only leaves this inner alias loop; the ret check after the
                    // loop is what stops the outer scan.
                    foreach (string aliasRoll in thAmi.aliases)
                    {
                        if (string.Compare(value, aliasRoll) == 0)
                        {
                            ret = thAmi.type;
                            break;
                        }
                    }
                    if (ret != null)
                    {
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the first alias of the row for type, e.g. "use64" for Type64bit, or null when no
        /// row holds the type. A row with an empty alias array would make aliases[0] throw.
        /// </summary>
        public static string _GetAsmModeAliasByType
            (AsmDasm.EInstrType type)
        {
            string ret = null;
            foreach (AsmModeInfo thAmi in _asmModeInfo)
            {
                if (thAmi.type == type)
                {
                    ret = thAmi.aliases[0];
                    break;
                }
            }
            return ret;
        }
        
        /// <summary>
        /// Gives the number string, e.g. "2" for Type64bit, which _GetAsmModeTypeByAlias accepts
        /// back; returns null if the type has no row.
        /// </summary>
        public static string _GetAsmModeValueByType
            (AsmDasm.EInstrType type)
        {
            string ret = null;
            foreach (AsmModeInfo thAmi in _asmModeInfo)
            {
                if (thAmi.type == type)
                {
                    ret = thAmi.numberValue;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Same two-level scan as _GetAsmModeTypeByAlias, over resetBreakInfo. "1", "break" and
        /// "Break" all give EBreakAction.Break, but "BREAK" gives null because the table lists only
        /// those two spellings.
        /// </summary>
        public static EBreakAction? _GetResetBreakTypeByAlias(string alias)
        {
            EBreakAction? ret = null;
            foreach (ResetBreakInfo thRetBrInfo in resetBreakInfo)
            {
                if (string.Compare(alias, thRetBrInfo.numberAlias) == 0)
                {
                    ret = thRetBrInfo.type;
                    break;
                }
                else
                {
                    foreach (string breakRoll in thRetBrInfo.aliases)
                    {
                        if (string.Compare(alias, breakRoll) == 0)
                        {
                            ret = thRetBrInfo.type;
                            break;
                        }
                    }
                    if (ret != null)
                    {
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns "0", "1" or "2" for the three table rows, and null for any other value.
        /// </summary>
        public static string _GetResetBreakValueByType
            (EBreakAction type)
        {
            string ret = null;
            foreach (ResetBreakInfo thRetBrInfo in resetBreakInfo)
            {
                if (thRetBrInfo.type == type)
                {
                    ret = thRetBrInfo.numberAlias;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// The first alias in this table is the lower-case spelling, e.g. "restart" for Restart.
        /// </summary>
        public static string _GetResetBreakAliasByType
            (EBreakAction type)
        {
            string ret = null;
            foreach (ResetBreakInfo thRetBrInfo in resetBreakInfo)
            {
                if (thRetBrInfo.type == type)
                {
                    ret = thRetBrInfo.aliases[0];
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Same scan over enterPMModeInfo: "2", "core" or "Core" give EPMEnterMethod.Core, and
        /// unknown text gives null.
        /// </summary>
        public static EPMEnterMethod? _GetEnterPMModeTypeByAlias(string alias)
        {
            EPMEnterMethod? ret = null;
            foreach (EnterPMModeInfo thEnterPMInfo in enterPMModeInfo)
            {
                if (string.Compare(alias, thEnterPMInfo.numberAlias) == 0)
                {
                    ret = thEnterPMInfo.type;
                    break;
                }
                else
                {
                    foreach (string breakRoll in thEnterPMInfo.aliases)
                    {
                        if (string.Compare(alias, breakRoll) == 0)
                        {
                            ret = thEnterPMInfo.type;
                            break;
                        }
                    }
                    if (ret != null)
                    {
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Number-string counterpart of _GetEnterPMModeAliasByType; for example, Uncore gives "1",
        /// and a type with no row gives null.
        /// </summary>
        public static string _GetEnterPMModeValueByType(EPMEnterMethod type)
        {
            string ret = null;
            foreach (EnterPMModeInfo thEnterPMInfo in enterPMModeInfo)
            {
                if (thEnterPMInfo.type == type)
                {
                    ret = thEnterPMInfo.numberAlias;
                    break;
                }
            }
            return ret;
        }

        public static string _GetEnterPMModeAliasByType(EPMEnterMethod type)
        {
            string ret = null;
            foreach (EnterPMModeInfo thEnterPMInfo in enterPMModeInfo)
            {
                if (thEnterPMInfo.type == type)
                {
                    ret = thEnterPMInfo.aliases[0];
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Same scan over breakDetectionMethodInfos: "0", "Pin" or "pin" give Pin, and "1", "Tap"
        /// or "tap" give Tap.
        /// </summary>
        public static RunControlManager.EBreakDetectionMethod? _GetBreakDetectionMethodByAlias(string alias)
        {
            RunControlManager.EBreakDetectionMethod? ret = null;
            foreach (BreakDetectionMethodInfo thBreakDetMethInfo in breakDetectionMethodInfos)
            {
                if (string.Compare(alias, thBreakDetMethInfo.numberAlias) == 0)
                {
                    ret = thBreakDetMethInfo.type;
                    break;
                }
                else
                {
                    foreach (string breakRoll in thBreakDetMethInfo.aliases)
                    {
                        if (string.Compare(alias, breakRoll) == 0)
                        {
                            ret = thBreakDetMethInfo.type;
                            break;
                        }
                    }
                    if (ret != null)
                    {
                        break;
                    }
                }
            }
            return ret;
        }

        public static string _GetBreakDetectionMethodValueByType(RunControlManager.EBreakDetectionMethod type)
        {
            string ret = null;
            foreach (BreakDetectionMethodInfo thBreakDetectionMethodInfo in breakDetectionMethodInfos)
            {
                if (thBreakDetectionMethodInfo.type == type)
                {
                    ret = thBreakDetectionMethodInfo.numberAlias;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// The first alias in this table is capitalised, so Tap comes back as "Tap". This differs
        /// from the reset-break and power-management tables, whose first alias is lower case.
        /// </summary>
        public static string _GetBreakDetectionMethodAliasByType(RunControlManager.EBreakDetectionMethod type)
        {
            string ret = null;
            foreach (BreakDetectionMethodInfo thBreakDetectionMethodInfo in breakDetectionMethodInfos)
            {
                if (thBreakDetectionMethodInfo.type == type)
                {
                    ret = thBreakDetectionMethodInfo.aliases[0];
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Same scan over TransportTypeInfos. The text names differ from the enum names, so "cca"
        /// or "0" give ETransportType.Usb.
        /// </summary>
        public static ETransportType? _GetTransportTypeByAlias(string alias)
        {
            ETransportType? ret = null;
            foreach (TransportTypeInfo thTransportTypeInfo in TransportTypeInfos)
            {
                if (string.Compare(alias, thTransportTypeInfo.numberAlias) == 0)
                {
                    ret = thTransportTypeInfo.type;
                    break;
                }
                else
                {
                    foreach (string transportRoll in thTransportTypeInfo.aliases)
                    {
                        if (string.Compare(alias, transportRoll) == 0)
                        {
                            ret = thTransportTypeInfo.type;
                            break;
                        }
                    }
                    if (ret != null)
                    {
                        break;
                    }
                }
            }
            return ret;
        }

        public static string _GetTransportTypeValueByType(ETransportType type)
        {
            string ret = null;
            foreach (TransportTypeInfo thTransportTypeInfo in TransportTypeInfos)
            {
                if (thTransportTypeInfo.type == type)
                {
                    ret = thTransportTypeInfo.numberAlias;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the upper-case first alias, e.g. "DBC" for Dbc.
        /// </summary>
        public static string _GetTransportTypeAliasByType(ETransportType type)
        {
            string ret = null;
            foreach (TransportTypeInfo thTransportTypeInfo in TransportTypeInfos)
            {
                if (thTransportTypeInfo.type == type)
                {
                    ret = thTransportTypeInfo.aliases[0];
                    break;
                }
            }
            return ret;
        }
        /// <summary>
        /// Accepts either a number whose bits select trace kinds or names joined by '+' or '|'.
        /// Returns the OR of the matching TraceType values, or null when the input is null or empty
        /// or selects nothing.
        /// </summary>
        public static TraceType? _GetTraceTypeByAlias(string alias)
        {
            TraceType? foundType = null;
            if (!string.IsNullOrEmpty(alias))
            {
                uint aliasValue = 0;
                bool numericAlias = true;
                try
                {
                    // Convert with base 16 accepts the "0x" prefix itself, so the text is passed
                    // whole. Any parse failure, including a name such as "btm", falls through to
                    // the name path below.
                    if (alias.StartsWith("0x") || alias.StartsWith("0X"))
                    {
                        aliasValue = Convert.ToUInt32(alias, 16);
                    }
                    else
                    {
                        aliasValue = Convert.ToUInt32(alias, 10);
                    }
                }
                catch (Exception)
                {
                    numericAlias = false;
                }
                if (numericAlias)
                {
                    // Value for off 
                    if (aliasValue == 0)
                    {
                        foundType = TraceType.Off;
                    }
                    else
                    {
                        // Each row whose number bit is set in the input adds its type: "3" gives
                        // EnableBTM | EnableLBR, and "0x24" (36) gives EnableLER | EnableBTS. The
                        // Off row's number 0 never matches, and bits with no row are ignored, so
                        // "64" returns null.
                        foreach (EtraceInfo thEtraceInfo in etraceInfo)
                        {
                            // numberAlias must be decimal text here, because Convert.ToUInt32 is
                            // called without a base.
                            uint traceValue = Convert.ToUInt32(thEtraceInfo.numberAlias);
                            if ((aliasValue & traceValue) > 0)
                            {
                                if (foundType == null)
                                {
                                    foundType = thEtraceInfo.traceType;
                                }
                                else
                                {
                                    foundType |= thEtraceInfo.traceType;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Names are trimmed and then matched exactly and case-sensitively. Unknown
                    // names are skipped without error, so "btm + lbr" gives EnableBTM | EnableLBR,
                    // "BTM" gives null and "btm|xyz" gives EnableBTM.
                    string[] etraceValues = alias.Split(new char[] { '+', '|' });
                    foreach (string traceRoll in etraceValues)
                    {
                        string trace = traceRoll.Trim();
                        foreach (EtraceInfo thEtraceInfo in etraceInfo)
                        {
                            foreach (string inAlias in thEtraceInfo.aliases)
                            {
                                if (string.Compare(trace, inAlias) == 0)
                                {
                                    if (foundType == null)
                                    {
                                        foundType = thEtraceInfo.traceType;
                                    }
                                    else
                                    {
                                        foundType |= thEtraceInfo.traceType;
                                    }
                                    // This break only leaves the current row's alias list; the
                                    // scan over the remaining rows continues.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return foundType;
        }

        /// <summary>
        /// Inverse of the numeric path above. It ORs the number of every row whose type equals or
        /// overlaps type, so EnableBTM | EnableLBR gives "3" and Off gives "0" through its own row.
        /// Returns null when no row matches.
        /// </summary>
        public static string _GetTraceTypeValueByType(TraceType type)
        {
            uint value = 0;
            bool found = false;

            foreach (EtraceInfo thEtraceInfo in etraceInfo)
            {
                if (thEtraceInfo.traceType == type
                    || (thEtraceInfo.traceType & type) != 0)
                {
                    value |= Convert.ToUInt32(thEtraceInfo.numberAlias);
                    found = true;
                }
            }
            if (found)
            {
                return value.ToString();
            }
            return null;
        }

        /// <summary>
        /// Joins the first alias of each matching row with '|' in table order, e.g. "btm|lbr", a
        /// form the name path of _GetTraceTypeByAlias reads back. Returns null when nothing
        /// matches.
        /// </summary>
        public static string _GetTraceTypeAliasByType(TraceType type)
        {
            string ret = "";
            bool found = false;

            foreach (EtraceInfo thEtraceInfo in etraceInfo)
            {
                if (thEtraceInfo.traceType == type
                    || (thEtraceInfo.traceType & type) != 0)
                {
                    // ret starts empty, so the separator goes only between names and never before
                    // the first one.
                    if (!string.IsNullOrEmpty(ret))
                    {
                        ret += "|";
                    }
                    ret += thEtraceInfo.aliases[0];
                    found = true;
                }
            }
            if (found)
            {
                return ret;
            }
            return null;
        }

        /// <summary>
        /// Rebuilds a trace type from a hook's boolean parameters. Starting from Off, each row
        /// whose hook name is a parameter key and whose value is true adds its type. The value must
        /// unbox to bool, otherwise the cast throws. The table names hooks for BTM, LBR and BTS and
        /// leaves the other rows empty.
        /// </summary>
        public static TraceType _GetTraceTypeByDfxHook(IDfxHook dfxHook)
        {
            TraceType type = TraceType.Off;
            foreach (EtraceInfo thEtraceInfo in etraceInfo)
            {
                if (dfxHook.Parameters.ContainsKey(thEtraceInfo.hookParamAlias))
                {
                    type = (bool) dfxHook.Parameters[thEtraceInfo.hookParamAlias].Value ?
                        type | thEtraceInfo.traceType : type;
                }
            }
            return type;
        }

        /// <summary>
        /// Fills the caller's two lists, which must not be null and are cleared first, so each row
        /// with a hook name lands in exactly one list. Example: LBR | LER enables "EnableLBR" and
        /// disables "EnableBTM" and "EnableBTS". LER has no hook name, so it is left out, and Off
        /// disables all three.
        /// </summary>
        public static void _GetDfxHooksForTraceType(TraceType traceType, List<string> enabledHooks, List<string> disabledHooks)
        {
            enabledHooks.Clear();
            disabledHooks.Clear();
            foreach (EtraceInfo thEtraceInfo in etraceInfo)
            {
                if (!string.IsNullOrEmpty(thEtraceInfo.hookParamAlias))
                {
                    if ((traceType != TraceType.Off) &&
                        ((thEtraceInfo.traceType & traceType) != TraceType.Off))
                    {
                        enabledHooks.Add(thEtraceInfo.hookParamAlias);
                    }
                    else
                    {
                        disabledHooks.Add(thEtraceInfo.hookParamAlias);
                    }
                }
            }
        }

        /// <summary>
        /// Lists the names of the table bits set in value, in table order: 0 gives {"off"}, and
        /// 4097 (4096 + 1) gives {"softint", "hlt"}. Bits 54 to 63 have no row and are dropped, so
        /// a value made only of those bits gives an empty array.
        /// </summary>
        public static string[] _GetVmExitAliasesForValue(ulong value)
        {
            List<string> alias = new List<string>();

            if (value == 0)
            {
                alias.Add("off");
            }
            else
            {
                foreach (VmExitInfo vmexitRoll in _vmexitInfo)
                {
                    if ((vmexitRoll.value & value) != 0)
                    {
                        alias.Add(vmexitRoll.alias);
                    }
                }
            }
            return alias.ToArray();
        }

        /// <summary>
        /// Joins the names with " | ". A single name is returned alone, and an empty list gives "".
        /// For example, 4097 gives "softint | hlt", which the string overload of
        /// _GetValueForVmExitAliases turns back into 4097 because it splits on '|' and trims each
        /// part.
        /// </summary>
        public static string _GetVmExitExpressionForValue(ulong value)
        {
            string[] aliases = _GetVmExitAliasesForValue(value);
            string expr = "";
            if (aliases.Length == 1)
            {
                expr = aliases[0];
            }
            else if (aliases.Length > 1)
            {
                StringBuilder sb = new StringBuilder();
                foreach (string alias in aliases)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(" | ");
                    }
                    sb.Append(alias);
                }
                expr = sb.ToString();
            }

            return expr;
        }
        /// <summary>
        /// ORs together the value of every named entry and skips blank ones; an entry may also be a
        /// number, which is ORed in as well, so "hlt|0x3" gives 4099. "off" anywhere clears the
        /// result and ends the scan, so "hlt|off|cpuid" gives 0. An entry that is neither a name
        /// nor a number throws CommandsErrorException.
        /// </summary>
        public static ulong _GetValueForVmExitAliases(string[] aliases)
        {
            ulong resultVal = 0;
            foreach (string aliasRoll in aliases)
            {
                string alias = aliasRoll.Trim();
                if (!string.IsNullOrEmpty(alias))
                {
                    if (string.Compare(alias, "off") == 0)
                    {
                        resultVal = 0;
                        break;
                    }
                    bool found = false;
                    // The loop does not stop at a hit, so every row with that name would be ORed
                    // in. Names match case-sensitively, so "HLT" goes on to the number parse and
                    // fails there.
                    foreach (VmExitInfo thVmExitInfo in _vmexitInfo)
                    {
                        if (string.Compare(thVmExitInfo.alias, alias) == 0)
                        {
                            found = true;
                            resultVal |= thVmExitInfo.value;
                        }
                    }
                    if (!found)
                    {
                        bool aliasFound = true;
                        try
                        {
                            // The allowed numeral formats are hex with a '0x' prefix, binary with a '0y' or '0b' prefix,
                            // and decimal (just a number), hex without the '0x' prefix and binary is not supported.
                            int digits = 10;
                            // Only lower-case prefixes are recognised; "0X10" is parsed as decimal
                            // and fails.
                            if (alias.IndexOf("0x") == 0)
                            {
                                alias = alias.Substring(2);
                                digits = 16;
                            }
                            else if (alias.IndexOf("0y") == 0 || alias.IndexOf("0b") == 0)
                            {
                                alias = alias.Substring(2);
                                digits = 2;
                            }

                            // The number is ORed in as given, so bits outside the table are kept.
                            // An out-of-range number is rejected like one in a bad format.
                            ulong aliasValue = Convert.ToUInt64(alias, digits);
                            resultVal |= aliasValue;
                        }
                        catch (FormatException)
                        {
                            aliasFound = false;
                        }
                        catch (OverflowException)
                        {
                            aliasFound = false;
                        }
                        // By now alias has lost any prefix, so the message quotes only the
                        // remaining digits, e.g. "zz" for "0xzz".
                        if (!aliasFound)
                        {
                            throw new CommandsErrorException(string.Format("Unrecognized vmexitbreak option: '{0}'", alias));
                        }
                    }
                }
            }
            return resultVal;
        }

        /// <summary>
        /// Null or empty gives 0 without error. Otherwise the expression is split on '|' or '+',
        /// and the array overload skips empty parts left by doubled separators.
        /// </summary>
        public static ulong _GetValueForVmExitAliases(string expression)
        {
            ulong resultVal = 0;
            if (!string.IsNullOrEmpty(expression))
            {
                resultVal = _GetValueForVmExitAliases(
                    expression.Split(new char[] { '|', '+' }));
            }
            return resultVal;
        }

        /// <summary>
        /// Returns one mask per expression, in order. The first bad expression throws, and no array
        /// is returned.
        /// </summary>
        public static ulong[] _GetMultiValuesForVmExitAliases(string[] expressions)
        {
            if (expressions == null)
            {
                throw new ArgumentNullException("expressions");
            }
            ulong[] vals
                = new ulong[expressions.Count()];
            for (int exprIdx = 0
                ; exprIdx < expressions.Count()
                ; ++exprIdx)
            {
                vals[exprIdx]
                    = _GetValueForVmExitAliases(expressions[exprIdx]);
            }
            return vals;
        }


        /// <summary>
        /// Same two-level scan as _GetAsmModeTypeByAlias, over _stickyPreScanGroups: "0" or "none"
        /// give None, "1" or "probemode" give ProbeMode, and anything else gives null.
        /// </summary>
        public static StickyScanGroupType? _GetStickyPreScanGroupTypeByAlias(string value)
        {
            StickyScanGroupType? ret = null;
            foreach (StickyPreScanGroups thStickyPreScanGroup in _stickyPreScanGroups)
            {
                if (string.Compare(value, thStickyPreScanGroup.numberValue) == 0)
                {
                    ret = thStickyPreScanGroup.groupType;
                    break;
                }
                else
                {
                    foreach (string aliasRoll in thStickyPreScanGroup.aliases)
                    {
                        if (string.Compare(value, aliasRoll) == 0)
                        {
                            ret = thStickyPreScanGroup.groupType;
                            break;
                        }
                    }
                    if (ret != null)
                    {
                        break;
                    }
                }
            }
            return ret;
        }

        public static string _GetStickyPreScanGroupAliasByType(StickyScanGroupType type)
        {
            string ret = null;
            foreach (StickyPreScanGroups thStickyPreScanGroup in _stickyPreScanGroups)
            {
                if (thStickyPreScanGroup.groupType == type)
                {
                    ret = thStickyPreScanGroup.aliases[0];
                    break;
                }
            }
            return ret;
        }

        public static string _GetStickyPreScanGroupValueByType(StickyScanGroupType type)
        {
            string ret = null;
            foreach (StickyPreScanGroups thStickyPreScanGroup in _stickyPreScanGroups)
            {
                if (thStickyPreScanGroup.groupType == type)
                {
                    ret = thStickyPreScanGroup.numberValue;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// A null sequence and an empty sequence are both rejected with CommandsErrorException
        /// before any delegate runs.
        /// </summary>
        private static void _ValidateThreadsInput(IEnumerable<LNodeThread> nodeThreads)
        {
            if (nodeThreads == null)
            {
                throw new CommandsErrorException("Threads are missing from the tree!!");
            }

            if (nodeThreads.Count() == 0)
            {
                throw new CommandsErrorException("No threads in the tree!");
            }
        }

        private static void _ValidateThreadInput(LNodeThread nodeThread)
        {
            if (nodeThread == null)
            {
                throw new CommandsErrorException("Threads are missing from the tree!");
            }
        }

        /// <summary>
        /// Wraps the one thread in a list, so it gets the same "[name] value" line as the
        /// many-thread overload.
        /// </summary>
        public static string GetThreadOutput(LNodeThread nodeThread, GetValueFromThread GetValueMethod)
        {
            List<LNodeThread> input = new List<LNodeThread>();
            _ValidateThreadInput(nodeThread);
            input.Add(nodeThread);
            return GetThreadOutput(input, GetValueMethod);
        }

        /// <summary>
        /// Calls GetValueMethod once per thread, in sequence order, and writes "[name] value" plus
        /// Environment.NewLine for each, e.g. "[t0] 1" then "[t1] 0". _TryGetThreadValueFromFormat
        /// and _SplitMultiThreadCvAssignment read this layout back. The thread check runs before
        /// the delegate check, so a null sequence is reported as missing threads first.
        /// </summary>
        public static string GetThreadOutput(IEnumerable<LNodeThread> nodeThreads, GetValueFromThread GetValueMethod)
        {
            StringBuilder os = new StringBuilder();
            _ValidateThreadsInput(nodeThreads);

            if (GetValueMethod == null)
            {
                throw new ArgumentNullException("GetValueMethod");
            }

            foreach (var nodeThread in nodeThreads)
            {
                string output = GetValueMethod(nodeThread);
                os.AppendFormat("[{0}] {1}{2}", nodeThread.Name, output, Environment.NewLine);
            }
            return os.ToString();
        }

        /// <summary>
        /// Picks out the part of value meant for nodeThread. Text that does not start with '[' is
        /// returned whole and counts as a match, so one plain value applies to every thread.
        /// Bracketed text must name the thread, or false is returned.
        /// </summary>
        public static bool _TryGetThreadValueFromFormat(LNodeThread nodeThread, string value, out string threadValue)
        {
            bool matched = true;
            threadValue = value;

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            if (nodeThread == null)
            {
                throw new ArgumentNullException("nodeThread");
            }

            if (value.StartsWith("["))
            {
                // The lazy group stops at the first '[' after the tag, which is where the next
                // thread's tag begins.
                Regex rangeExpr = new Regex(string.Format("\\[{0}\\]([^\\[]*?)\\[", nodeThread.Name));
                threadValue = value;
                
                // Removing line breaks joins the lines, and the appended '[' gives the last
                // thread's part a bracket to stop at. Example with a CRLF NewLine: for t1, "[t0]
                // 1\r\n[t1] 0" becomes "[t0] 1[t1] 0[", which captures " 0", trimmed to "0".
                Match m = rangeExpr.Match(threadValue.Replace(Environment.NewLine, string.Empty) + "[");

                if (m.Success)
                {
                    threadValue = m.Groups[1].Value.Trim();
                }
                else
                {
                    matched = false;
                }
            }
            return matched;
        }

        /// <summary>
        /// Converts and checks the value for every thread before anything is written. Threads with
        /// no part of their own are left out, and an exception from getInputValueMethod ends the
        /// whole call. If no thread received a part, a warning exception is thrown instead of an
        /// empty map being returned.
        /// </summary>
        private static Dictionary<LNodeThread, object> _GetVerifiedValues(IEnumerable<LNodeThread> nodeThreads, GetAndValidateInputValue getInputValueMethod, string value)
        {
            _ValidateThreadsInput(nodeThreads);

            if (getInputValueMethod == null)
            {
                throw new ArgumentNullException("GetAndValidateInputValue");
            }


            Dictionary<LNodeThread, object> threadValues = new Dictionary<LNodeThread, object>();
            foreach (var nodeThread in nodeThreads)
            {
                string threadValue;

                if (_TryGetThreadValueFromFormat(nodeThread, value, out threadValue))
                {
                    // This is an indexer assignment, so a thread listed twice keeps its last
                    // converted value instead of throwing.
                    threadValues[nodeThread] = getInputValueMethod(nodeThread, threadValue);
                }
            }

            if (threadValues.Count == 0)
            {
                throw new CommandsWarningException(string.Format("The passed in value '{0}' did not get applied to any threads!", value));
            }

            return threadValues;
        }

        /// <summary>
        /// The setter check comes first, so nothing is converted when the setter is null. Values
        /// are applied only after _GetVerifiedValues has converted all of them, so an exception
        /// from the converter for any thread leaves every thread unchanged. Returns the value set
        /// on the last thread the dictionary enumerates.
        /// </summary>
        public static object SetThreadValue(IEnumerable<LNodeThread> nodeThreads, GetAndValidateInputValue getInputValueMethod, SetValueOnThread setValueMethod, string value)
        {
            if (setValueMethod == null)
            {
                throw new ArgumentNullException("SetValueOnThread", "SetValueOnThread method is missing");
            }

            Dictionary<LNodeThread, object> threadValues = _GetVerifiedValues(nodeThreads, getInputValueMethod, value);
            object val = null;

            foreach (var kvp in threadValues)
            {
                LNodeThread nodeThread = kvp.Key;
                val = kvp.Value;
                setValueMethod(nodeThread, val);
            }
            return val;
        }

        /// <summary>
        /// The lookups search these rows in order. Each row needs at least one alias, because the
        /// ByType methods read aliases[0].
        /// </summary>
        private static AsmModeInfo[] _asmModeInfo
            = new AsmModeInfo[] { 
                new AsmModeInfo(AsmDasm.EInstrType.Type16bit, "0", new string[] { "use16" }) , 
                new AsmModeInfo(AsmDasm.EInstrType.Type32bit, "1", new string[] { "use32" }) , 
                new AsmModeInfo(AsmDasm.EInstrType.Type64bit, "2", new string[] { "use64" }) , 
            };

        /// <summary>
        /// Both spellings are listed because matching is case-sensitive. The lower-case one comes
        /// first and is what _GetResetBreakAliasByType returns.
        /// </summary>
        private static ResetBreakInfo[] resetBreakInfo
            = new ResetBreakInfo[] { 
                new ResetBreakInfo(EBreakAction.Continue, "0", new string[] { 
                    "continue", "Continue"}) , 
                new ResetBreakInfo(EBreakAction.Break, "1", new string[] { 
                    "break", "Break" }) , 
                new ResetBreakInfo(EBreakAction.Restart, "2", new string[] {
                    "restart", "Restart"}) , 
            };

        private static EnterPMModeInfo[] enterPMModeInfo
            = new EnterPMModeInfo[] 
            { 
                new EnterPMModeInfo(EPMEnterMethod.Pin, "0", new string[] { 
                    "pin", "Pin"}) , 
                new EnterPMModeInfo(EPMEnterMethod.Uncore, "1", new string[] { 
                    "uncore", "Uncore" }) , 
                new EnterPMModeInfo(EPMEnterMethod.Core, "2", new string[] {
                    "core", "Core"}) , 
            };

        /// <summary>
        /// Here the capitalised spelling comes first, so it is the one written back.
        /// </summary>
        private static BreakDetectionMethodInfo[] breakDetectionMethodInfos
            = new BreakDetectionMethodInfo[] { 
                new BreakDetectionMethodInfo(RunControlManager.EBreakDetectionMethod.Pin, "0", new string[]{ 
                    "Pin", "pin"}) , 
                new BreakDetectionMethodInfo(RunControlManager.EBreakDetectionMethod.Tap, "1", new string[]{ 
                    "Tap", "tap" }) , 
            };

        /// <summary>
        /// The transport names are CCA, DBC and XDP rather than the enum names. The upper-case form
        /// comes first and is the one written back.
        /// </summary>
        private static TransportTypeInfo[] TransportTypeInfos
            = new TransportTypeInfo[] { 
                new TransportTypeInfo(ETransportType.Usb, "0", new string[]{ 
                    "CCA", "cca"}) , 
                new TransportTypeInfo(ETransportType.Dbc, "1", new string[]{ 
                    "DBC", "dbc" }) , 
                new TransportTypeInfo(ETransportType.Xdp, "2", new string[]{ 
                    "XDP", "xdp" }) , 
            };

        /// <summary>
        /// Numbers are decimal strings of single bits, so the numeric path of _GetTraceTypeByAlias
        /// can test them with AND. An empty hook name marks a kind with no DfxHook parameter, and
        /// _GetDfxHooksForTraceType skips such rows.
        /// </summary>
        private static EtraceInfo[] etraceInfo = new EtraceInfo[]
            {
                new EtraceInfo(TraceType.Off, "0", "", new string[]{"off"} ),
                new EtraceInfo(TraceType.EnableBTM, "1", "EnableBTM", new string[]{"btm"} ),
                new EtraceInfo(TraceType.EnableLBR, "2", "EnableLBR", new string[]{"lbr"} ),
                new EtraceInfo(TraceType.EnableLER, "4", "", new string[]{"ler"} ),
                new EtraceInfo(TraceType.EnableBTB, "8", "", new string[]{"btb"} ),
                new EtraceInfo(TraceType.EnableRCT, "16", "", new string[]{"rct"} ),
                new EtraceInfo(TraceType.EnableBTS, "32", "EnableBTS", new string[]{"bts"}),
            };
        /// <summary>
        /// Each value is one bit, 2 to the power of the row's position, from softint at bit 0 to
        /// pndvirtnmi at bit 53. Values past bit 31 need the ulong field. _GetVmExitAliasesForValue
        /// reports names in this row order, and input names must match these spellings exactly.
        /// </summary>
        private static VmExitInfo[] _vmexitInfo
            = new VmExitInfo[]
            {
                new VmExitInfo("softint", 1),
                new VmExitInfo("extint", 2),
                new VmExitInfo("triplefault", 4),
                new VmExitInfo("initinstr", 8),
                new VmExitInfo("sipi", 16),
                new VmExitInfo("iosmi", 32),
                new VmExitInfo("othersmi", 64),
                new VmExitInfo("pendingint", 128),
                new VmExitInfo("vmxtimer", 256),
                new VmExitInfo("taskswitch", 512),
                new VmExitInfo("cpuid", 1024),
                new VmExitInfo("getsec", 2048),
                new VmExitInfo("hlt", 4096),
                new VmExitInfo("invdinstr", 8192),// 13
                new VmExitInfo("invlpg", 16384),
                new VmExitInfo("rdpmc", 32768),
                new VmExitInfo("rdtsc", 65536),
                new VmExitInfo("rsm", 131072),
                new VmExitInfo("vmcall", 262144),
                new VmExitInfo("vmclear", 524288),
                new VmExitInfo("vmlaunch", 1048576),
                new VmExitInfo("vmptrld", 2097152),
                new VmExitInfo("vmptrst", 4194304),
                new VmExitInfo("vmread", 8388608),
                new VmExitInfo("vmresume", 16777216),//24
                new VmExitInfo("vmwrite", 33554432),
                new VmExitInfo("vmxoff", 67108864),
                new VmExitInfo("vmxon", 134217728),
                new VmExitInfo("craccess", 268435456),
                new VmExitInfo("draccess", 536870912),
                new VmExitInfo("ioinstruction", 1073741824),
                new VmExitInfo("msrread", 2147483648),
                new VmExitInfo("msrwrite", 4294967296),
                new VmExitInfo("vmentryfailbadguest", 8589934592),
                new VmExitInfo("vmentryfailmsrload", 17179869184),
                new VmExitInfo("vmexitfailure", 34359738368),//35
                new VmExitInfo("mwait", 68719476736),
                new VmExitInfo("monitortrapflag", 137438953472),
                new VmExitInfo("corruptvmcs", 274877906944),
                new VmExitInfo("monitor", 549755813888),
                new VmExitInfo("pause", 1099511627776),
                new VmExitInfo("vmentrymcheck", 2199023255552),
                new VmExitInfo("smiincstate", 4398046511104),
                new VmExitInfo("tprthreshold", 8796093022208),
                new VmExitInfo("apicaccess", 17592186044416),
                new VmExitInfo("leveltrigeoi", 35184372088832),
                new VmExitInfo("gdtridtraccess", 70368744177664),
                new VmExitInfo("ldtrtraccess", 140737488355328),
                new VmExitInfo("eptviolation", 281474976710656),
                new VmExitInfo("eptmisconfig", 562949953421312),
                new VmExitInfo("invlept", 1125899906842624),//50
                new VmExitInfo("rdtscp", 2251799813685248),
                new VmExitInfo("vmxtimer2", 4503599627370496),
                new VmExitInfo("pndvirtnmi", 9007199254740992),
            };

        /// <summary>
        /// Same row layout as the other alias tables; "none" and "probemode" are the first aliases
        /// and are written back.
        /// </summary>
        private static StickyPreScanGroups[] _stickyPreScanGroups
            = new StickyPreScanGroups[]
            {
                new StickyPreScanGroups(StickyScanGroupType.None, "0", new string[]{
                    "none"}) , 
                new StickyPreScanGroups(StickyScanGroupType.ProbeMode, "1", new string[]{
                    "probemode"}) , 
            };
        #endregion
        #region Data Structures
        /// <summary>
        /// Supplies the text shown after "[name]" for one thread in GetThreadOutput.
        /// </summary>
        public delegate string GetValueFromThread(LNodeThread nodeThread);
        /// <summary>
        /// Turns one thread's part of the input into the value to store. Throwing here stops
        /// SetThreadValue before any thread is changed.
        /// </summary>
        public delegate object GetAndValidateInputValue(LNodeThread nodeThread, string value);
        /// <summary>
        /// Writes a converted value to one thread; SetThreadValue calls it once per thread.
        /// </summary>
        public delegate void SetValueOnThread(LNodeThread nodeThread, object value);

        #region Control Variable Holders
        /// <summary>
        /// One row of _asmModeInfo. The constructor's numberAlias becomes numberValue, the text the
        /// lookups compare against first.
        /// </summary>
        private class AsmModeInfo
        {
            public AsmDasm.EInstrType type;
            public string numberValue;
            public string[] aliases;

            public AsmModeInfo(AsmDasm.EInstrType t, string numberAlias, params string[] aliases)
            {
                type = t;
                numberValue = numberAlias;
                this.aliases = aliases;
            }
        }

        /// <summary>
        /// One row of resetBreakInfo: the action, its number string and its text names.
        /// </summary>
        private class ResetBreakInfo
        {
            public EBreakAction type;
            public string numberAlias;
            public string[] aliases;

            public ResetBreakInfo(EBreakAction type, string numberAlias, params string[] aliases)
            {
                this.type = type;
                this.numberAlias = numberAlias;
                this.aliases = aliases;
            }
        }

        /// <summary>
        /// One row of enterPMModeInfo: the entry method, its number string and its text names.
        /// </summary>
        private class EnterPMModeInfo
        {
            public EPMEnterMethod type;
            public string numberAlias;
            public string[] aliases;

            public EnterPMModeInfo(EPMEnterMethod type, string numberAlias, params string[] aliases)
            {
                this.type = type;
                this.numberAlias = numberAlias;
                this.aliases = aliases;
            }
        }

        /// <summary>
        /// One row of breakDetectionMethodInfos: the detection method, its number string and its
        /// text names.
        /// </summary>
        private class BreakDetectionMethodInfo
        {
            public RunControlManager.EBreakDetectionMethod type;
            public string numberAlias;
            public string[] aliases;

            public BreakDetectionMethodInfo(RunControlManager.EBreakDetectionMethod type, string numberAlias, params string[] aliases)
            {
                this.type = type;
                this.numberAlias = numberAlias;
                this.aliases = aliases;
            }
        }

        /// <summary>
        /// One row of TransportTypeInfos: the transport, its number string and its text names.
        /// </summary>
        private class TransportTypeInfo
        {
            public ETransportType type;
            public string numberAlias;
            public string[] aliases;

            public TransportTypeInfo(ETransportType type, string numberAlias, params string[] aliases)
            {
                this.type = type;
                this.numberAlias = numberAlias;
                this.aliases = aliases;
            }
        }

        /// <summary>
        /// One row of etraceInfo. hookParamAlias names the DfxHook parameter for this kind, and an
        /// empty name means there is none.
        /// </summary>
        private class EtraceInfo
        {
            public TraceType traceType;
            public string numberAlias;
            public string hookParamAlias;
            public string[] aliases;

            public EtraceInfo(TraceType type, string numberAlias, string hookParamAlias, params string[] aliases)
            {
                this.traceType = type;
                this.numberAlias = numberAlias;
                // Trim runs on the argument, so a null hook name would throw here; the table
                // passes "" for kinds without a hook.
                this.hookParamAlias = hookParamAlias.Trim();
                this.aliases = aliases;
            }
        }
        /// <summary>
        /// One row of _vmexitInfo: a name and its single-bit mask.
        /// </summary>
        private class VmExitInfo
        {
            public string alias;
            public ulong value;

            public VmExitInfo(string alias, ulong value)
            {
                this.alias = alias;
                this.value = value;
            }
        }

        /// <summary>
        /// One row of _stickyPreScanGroups. As in AsmModeInfo, its number string is stored as
        /// numberValue.
        /// </summary>
        private class StickyPreScanGroups
        {
            public StickyScanGroupType groupType;
            public string numberValue;
            public string[] aliases;

            public StickyPreScanGroups(StickyScanGroupType t, string numberAlias, params string[] aliases)
            {
                this.groupType = t;
                this.numberValue = numberAlias;
                this.aliases = aliases;
            }
        };

        #endregion

        #endregion
    }
}
