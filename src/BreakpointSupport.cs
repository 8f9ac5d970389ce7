/*
 * Converts between the command library's Breakpoint struct, short text codes for breakpoint kinds,
 * and Break Manager HardwareBreak and SoftwareBreak objects. Text codes such as "exe local" become
 * EBreakpointType through StringToBreakpointType, and GetBreakTypeAndScope splits that value into
 * a hardware trigger type plus a scope. The reverse path starts at BreakToBreakpointStruct, which
 * picks the hardware or software converter; the hardware one decodes the debug register name and
 * folds type and scope back into EBreakpointType. FormatBreakInfo renders a Break as one text line
 * using the same codes. BreakpointInfo pairs a Break with a thread and converts it on demand.
 */
using System;
using System.Text;
using Intel.DAL.Builders;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    public static class BreakpointSupport
    {
        /// <summary>
        /// These codes are the input accepted by StringToBreakpointType and the output of
        /// HwBreakTypeToString. A bare code and its "global" form name the same kind. Output always
        /// uses the explicit global or local form, so "exe" goes in but "exe global" comes out.
        /// </summary>
        public const string SOFTWARE = "sw";
        public const string EXECUTION = "exe";
        public const string EXECUTION_GLOBAL = "exe global";
        public const string EXECUTION_LOCAL = "exe local";
        public const string ACCESS = "acc";
        public const string ACCESS_GLOBAL = "acc global";
        public const string ACCESS_LOCAL = "acc local";
        public const string WRITE = "wr";
        public const string WRITE_GLOBAL = "wr global";
        public const string WRITE_LOCAL = "wr local";
        public const string READ = "rd";
        public const string READ_GLOBAL = "rd global";
        public const string READ_LOCAL = "rd local";
        public const string IO = "io";
        public const string IO_GLOBAL = "io global";
        public const string IO_LOCAL = "io local";

        /// <summary>
        /// Works on the caller's struct through ref, so the filled-in defaults are visible
        /// afterwards. It throws on a missing address, or on a missing ID when breakIdRequired is
        /// set. Otherwise the type defaults to Execution, Enabled defaults to true, and the name is
        /// derived from the ID. When both name and ID are missing, the name stays null.
        /// </summary>
        public static void ValidateBreakpointStruct(ref Breakpoint breakpoint, bool breakIdRequired = false)
        {
            if (breakpoint.BreakAddress == null)
            {
                throw new CommandsErrorException("The address for the breakpoint is null. An address is required for this method.");
            }

            if (breakpoint.BreakType == null)
            {
                breakpoint.BreakType = EBreakpointType.Execution;
            }

            // Operations using the Breakpoint may not need the breakID.
            if (breakIdRequired && breakpoint.BreakID == null)
            {
                throw new BreakpointIdIsInvalidException();
            }

            // If the breakpoint name has not been set, create the breakpoint name using the ID.
            if (breakpoint.Name == null && breakpoint.BreakID != null)
            {
                breakpoint.Name = CreateBreakpointName(breakpoint.BreakID.Value);
            }

            if (breakpoint.Enabled == null)
            {
                breakpoint.Enabled = true;
            }
        }
        
        /// <summary>
        /// An existing name is kept even if it was built from an earlier ID, so only unnamed
        /// breakpoints get a fresh "#NNN" name. For example, ID 7 with no name becomes "#007".
        /// </summary>
        public static void UpdateBreakID(uint breakID, ref Breakpoint breakpoint)
        {
            breakpoint.BreakID = breakID;

            // If the breakpoint name has not been set, create the breakpoint name using the ID.
            if (breakpoint.Name == null)
            {
                breakpoint.Name = CreateBreakpointName(breakpoint.BreakID.Value);
            }
        }

        // the debug register name is in the following format: DRX (where X is 0,1,2,...)
        public static uint DebugRegisterNameToValue(string dbregName)
        {
            uint dbregValue = 0;
            // Upper-casing lets a lower-case name such as "dr3" pass the prefix check below.
            dbregName = dbregName.ToUpper();

            // The length must be exactly three, so only a single-character suffix is possible and
            // "DR10" is rejected. "DR3" yields 3.
            if (dbregName.Length != 3 || dbregName.StartsWith("DR") == false)
            {
                throw new CommandsErrorException("Invalid debug Register name: " + dbregName);
            }

            string dbregVal = dbregName.Substring(2);
            // Any conversion failure on the suffix, for example "DRX", is rethrown as
            // CommandsErrorException, so callers only need to handle that one type.
            try
            {
                dbregValue = System.Convert.ToUInt32(dbregVal);
            }
            catch (Exception)
            {
                throw new CommandsErrorException("Invalid debug Register name: " + dbregName);
            }
            return dbregValue;
        }
       
        // the debug register name is in the following format: DRX (where X is 0,1,2,...)
        public static string DebugRegisterValueToName(uint? dbreg)
        {
            // A null register gives a null name, which matches software breakpoints; those are
            // built with no debug register.
            if (dbreg == null)
            {
                return null;
            }
            return string.Format("DR{0}", dbreg);
        }
				
        public static string CreateBreakpointName(uint breakpointID)
        {			
            // D3 pads to at least three digits without truncating: 7 gives "#007", 42 gives
            // "#042", and 1234 gives "#1234".
            return string.Format("#{0:D3}", breakpointID);
        }

        /// <summary>
        /// A null or empty string falls back to Execution, the same default
        /// ValidateBreakpointStruct uses. Matching is exact and case-sensitive, so "EXE", "exe
        /// global" or trailing spaces reach the default case and throw.
        /// </summary>
        public static EBreakpointType StringToBreakpointType(string strBreakType)
        {
            EBreakpointType breakpointType = EBreakpointType.Execution;

            if (string.IsNullOrEmpty(strBreakType) == false)
            {
                switch (strBreakType)
                {
                    case EXECUTION:
                    case EXECUTION_GLOBAL:
                        breakpointType = EBreakpointType.Execution;
                        break;
                    case EXECUTION_LOCAL:
                        breakpointType = EBreakpointType.ExecutionLocal;
                        break;
                    case ACCESS:
                    case ACCESS_GLOBAL:
                        breakpointType = EBreakpointType.Access;
                        break;
                    case ACCESS_LOCAL:
                        breakpointType = EBreakpointType.AccessLocal;
                        break;
                    case WRITE:
                    case WRITE_GLOBAL:
                        breakpointType = EBreakpointType.Write;
                        break;
                    case WRITE_LOCAL:
                        breakpointType = EBreakpointType.WriteLocal;
                        break;
                    case READ:
                    case READ_GLOBAL:
                        breakpointType = EBreakpointType.Read;
                        break;
                    case READ_LOCAL:
                        breakpointType = EBreakpointType.ReadLocal;
                        break;
                    case IO:
                    case IO_GLOBAL:
                        breakpointType = EBreakpointType.IO;
                        break;
                    case IO_LOCAL:
                        breakpointType = EBreakpointType.IOLocal;
                        break;
                    case SOFTWARE:
                        breakpointType = EBreakpointType.Software;
                        break;
                    default:
                        throw new BreakpointTypeIsInvalidException(strBreakType);
                }
            }
            return breakpointType;
        }

        // Change the EBreakpointType enum into the BreakManager Hardware Break Scope and Break Type enums.
        // Software breaks don't have a scope or type.
        public static void GetBreakTypeAndScope(EBreakpointType breakpointType, 
                                                ref EHwBreakType hwBreakType, 
                                                ref EHwBreakScope hwBreakScope)
        {
            hwBreakScope = EHwBreakScope.Any;
            hwBreakType = EHwBreakType.DataTriggerOnly;

            // The "local" kinds map to Local scope and all others map to Any scope. Execution uses
            // the execute trigger, Access uses the generic data trigger, and Read, Write and IO
            // use their own trigger types.
            switch (breakpointType)
            {
                case EBreakpointType.Access:
                    hwBreakScope = EHwBreakScope.Any;
                    hwBreakType = EHwBreakType.DataTriggerOnly;
                    break;
                case EBreakpointType.AccessLocal:
                    hwBreakScope = EHwBreakScope.Local;
                    hwBreakType = EHwBreakType.DataTriggerOnly;
                    break;
                case EBreakpointType.Execution:
                    hwBreakScope = EHwBreakScope.Any;
                    hwBreakType = EHwBreakType.ExecuteTriggerOnly;
                    break;
                case EBreakpointType.ExecutionLocal:
                    hwBreakScope = EHwBreakScope.Local;
                    hwBreakType = EHwBreakType.ExecuteTriggerOnly;
                    break;
                case EBreakpointType.Write:
                    hwBreakScope = EHwBreakScope.Any;
                    hwBreakType = EHwBreakType.DataWriteOnly;
                    break;
                case EBreakpointType.WriteLocal:
                    hwBreakScope = EHwBreakScope.Local;
                    hwBreakType = EHwBreakType.DataWriteOnly;
                    break;
                case EBreakpointType.Read:
                    hwBreakScope = EHwBreakScope.Any;
                    hwBreakType = EHwBreakType.DataReadOnly;
                    break;
                case EBreakpointType.ReadLocal:
                    hwBreakScope = EHwBreakScope.Local;
                    hwBreakType = EHwBreakType.DataReadOnly;
                    break;
                case EBreakpointType.IO:
                    hwBreakScope = EHwBreakScope.Any;
                    hwBreakType = EHwBreakType.IoTrigger;
                    break;
                case EBreakpointType.IOLocal:
                    hwBreakScope = EHwBreakScope.Local;
                    hwBreakType = EHwBreakType.IoTrigger;
                    break;
                case EBreakpointType.Software:
                    // Software breakpoints don't have a scope or type.
                    throw new CommandsErrorException("Software breakpoint can't be converted to EHwBreakType.");
                default:
                    throw new CommandsErrorException(string.Format("Invalid EBreakpointType passed in: {0}", breakpointType));
            }
        }

        /// <summary>
        /// When nameLength is given, a shorter name is right-padded with spaces so that several
        /// lines align, and a longer name is cut to that length. For example, with name "#007",
        /// length 6 gives br["#007"  ] and length 3 gives br["#00"]. An equal length leaves the
        /// name unchanged through the Substring branch.
        /// </summary>
        public static string FormatBreakInfo(Break br, int? nameLength = null)
        {
            StringBuilder sb = new StringBuilder();
            string pad = string.Empty;
            string name = br.Name;
            if (nameLength != null)
            {
                if (nameLength > br.Name.Length)
                {
                    int count = nameLength.Value - br.Name.Length;
                    pad = new string(' ', count);
                }
                else
                {
                    name = br.Name.Substring(0, nameLength.Value);
                }
            }

            sb.AppendFormat("br[\"{0}\"{1}] = ", name, pad);

            HardwareBreak hwBreak = br as HardwareBreak;
            if (hwBreak != null)  // if HW BREAK
            {
                // A hardware break prints its address, its type code and its enabled flag, for
                // example "<address> exe global dbreg = 2, enabled = ...".
                string bt = HwBreakTypeToString(hwBreak.BreakType, hwBreak.BreakScope);
                // Only the last character of the register name is printed, so "DR2" shows as 2.
                // This is enough only while register names keep a single-digit suffix.
                char lastLetter = hwBreak.DebugRegister[hwBreak.DebugRegister.Length - 1];
                sb.AppendFormat("{0} {1} dbreg = {2}, enabled = {3}", 
                                hwBreak.BreakAddress, 
                                bt, 
                                lastLetter, 
                                hwBreak.Enabled);
            }
            else // SW BREAK
            {
                // Every Break that is not a HardwareBreak lands here. If it is not a SoftwareBreak
                // either, the null-conditional operators print an empty address and false instead
                // of throwing.
                SoftwareBreak swBr = br as SoftwareBreak;
                sb.AppendFormat("{0} sw enabled = {1}", 
                                swBr?.BreakAddress, 
                                swBr?.Enabled ?? false);
            }

            return sb.ToString();
        }

        public static string HwBreakTypeToString(EHwBreakType hwBreakType, EHwBreakScope hwBreakScope)
        {
            // Any scope counts as global, and every other scope counts as local.
            bool breakGlobalScope = hwBreakScope == EHwBreakScope.Any;
            string bt = string.Empty;
            switch (hwBreakType)
            {
                // All change-of-flow trigger types report as execution, so the exact trigger type
                // cannot be recovered from the returned code.
                case EHwBreakType.ExecuteTriggerOnly:
                case EHwBreakType.CofBranch:
                case EHwBreakType.CofCall:
                case EHwBreakType.CofRET:
                case EHwBreakType.CofIRET:
                    bt = breakGlobalScope ? EXECUTION_GLOBAL : EXECUTION_LOCAL;
                    break;
                case EHwBreakType.DataTriggerOnly:
                    bt = breakGlobalScope ? ACCESS_GLOBAL : ACCESS_LOCAL;
                    break;
                case EHwBreakType.DataReadOnly:
                    bt = breakGlobalScope ? READ_GLOBAL : READ_LOCAL;
                    break;
                case EHwBreakType.DataWriteOnly:
                    bt = breakGlobalScope ? WRITE_GLOBAL : WRITE_LOCAL;
                    break;
                case EHwBreakType.IoTrigger:
                    bt = breakGlobalScope ? IO_GLOBAL : IO_LOCAL;
                    break;
                default:
                    throw new CommandsErrorException(string.Format("Unrecognized Break Manager Builder hardware break type: {0}", hwBreakType));
            }
            return bt;
        }

        /// <summary>
        /// This follows the same case grouping as HwBreakTypeToString but returns the enum. The
        /// Access initial value is never returned, because every case either assigns a value or
        /// throws.
        /// </summary>
        public static EBreakpointType HwBreakTypeToEBreakpointType(EHwBreakType hwBreakType, EHwBreakScope hwBreakScope)
        {
            bool breakGlobalScope = hwBreakScope == EHwBreakScope.Any;
            EBreakpointType breakpointType = EBreakpointType.Access;
            switch (hwBreakType)
            {
                case EHwBreakType.ExecuteTriggerOnly:
                case EHwBreakType.CofBranch:
                case EHwBreakType.CofCall:
                case EHwBreakType.CofRET:
                case EHwBreakType.CofIRET:
                    breakpointType = breakGlobalScope ? EBreakpointType.Execution : EBreakpointType.ExecutionLocal;
                    break;
                case EHwBreakType.DataTriggerOnly:
                    breakpointType = breakGlobalScope ? EBreakpointType.Access : EBreakpointType.AccessLocal;
                    break;
                case EHwBreakType.DataReadOnly:
                    breakpointType = breakGlobalScope ? EBreakpointType.Read : EBreakpointType.ReadLocal;
                    break;
                case EHwBreakType.DataWriteOnly:
                    breakpointType = breakGlobalScope ? EBreakpointType.Write : EBreakpointType.WriteLocal;
                    break;
                case EHwBreakType.IoTrigger:
                    breakpointType = breakGlobalScope ? EBreakpointType.IO : EBreakpointType.IOLocal;
                    break;
                default:
                    throw new CommandsErrorException(string.Format("Unrecognized Break Manager Builder hardware break type: {0}", hwBreakType));
            }
            return breakpointType;
        }

        /// <summary>
        /// The hardware check comes first, and only non-hardware breaks are tested as software. A
        /// null argument also fails both casts and ends in the exception below, not a null
        /// reference error.
        /// </summary>
        public static Breakpoint BreakToBreakpointStruct(Break builderBreak)
        {
            Breakpoint breakpoint = new Breakpoint();

            // Try converting the Break to a HardwareBreak.
            HardwareBreak hwBreak = builderBreak as HardwareBreak;
            SoftwareBreak swBreak = null;

            if (hwBreak != null)
            {
                breakpoint = HardwareBreakToBreakpointStruct(hwBreak);
            }
            else
            {
                // Try converting the Break to a SoftwareBreak.
                swBreak = builderBreak as SoftwareBreak;
                
                if(swBreak != null)
                {
                    breakpoint = SoftwareBreakToBreakpointStruct(swBreak);
                }
            }

            if (hwBreak == null && swBreak == null)
            {
                // If both the HardwareBreak and SoftwareBreak are null, we couldn't cast
                // the Break to a HW or SW break. Break Manager should probably be updated to include
                // another breakpoint type.
                throw new CommandsErrorException("The Break Manager Break is not a HardwareBreak or SoftwareBreak class.");
            }
            

            return breakpoint;
        }

        /// <summary>
        /// This throws through DebugRegisterNameToValue when the register name is not "DR" plus one
        /// digit. It also throws when the type is not one of the recognized hardware types. The
        /// name is copied as is, not derived from the ID.
        /// </summary>
        public static Breakpoint HardwareBreakToBreakpointStruct(HardwareBreak hwBreak)
        {
            uint debugRegister = DebugRegisterNameToValue(hwBreak.DebugRegister);
            EBreakpointType breakType = HwBreakTypeToEBreakpointType(hwBreak.BreakType,
                hwBreak.BreakScope);
            Address address = AddressConverter.TargAddrToAddress(hwBreak.BreakAddress);

            Breakpoint breakpoint = new Breakpoint(address, 
                                                   hwBreak.BreakID, 
                                                   breakType,
                                                   debugRegister,
                                                   hwBreak.Enabled)
                                                   {Name = hwBreak.Name};

            return breakpoint;
        }

        /// <summary>
        /// Software breaks carry no debug register, so null is passed and the type is fixed to
        /// Software.
        /// </summary>
        public static Breakpoint SoftwareBreakToBreakpointStruct(SoftwareBreak swBreak)
        {
            Address address = AddressConverter.TargAddrToAddress(swBreak.BreakAddress);

            Breakpoint breakpoint = new Breakpoint(address, 
                                                   swBreak.BreakID, 
                                                   EBreakpointType.Software,
                                                   null,
                                                   swBreak.Enabled)
                                                   {Name = swBreak.Name};
            return breakpoint;
        }

        public static bool IsValidBreakpoint(Break builderBreak)
        {
            // This accepts exactly the cases BreakToBreakpointStruct converts without throwing, so
            // callers can filter before converting.
            return builderBreak != null && (builderBreak is SoftwareBreak || builderBreak is HardwareBreak);
        }        
    }

    /// <summary>
    /// Pairs a Break with the thread it belongs to. IsValid only checks for null, so ToBreakpoint
    /// can still throw for a Break that is neither hardware nor software.
    /// </summary>
    struct BreakpointInfo
    {
        public LNodeThread thread;
        public Break      breakpoint;

        public bool IsValid()
        {
            return breakpoint != null;
        }

        public Breakpoint ToBreakpoint()
        {
            return BreakpointSupport.BreakToBreakpointStruct(breakpoint);
        }
    }
}
