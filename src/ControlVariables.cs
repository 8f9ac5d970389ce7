/*
 * Builds the catalogue of control variables for the DalCommands namespace. Each entry pairs a
 * variable name with two value kinds, an access flag, a thread-override scope, a further flag and
 * a block of help text. The constructor copies the whole fixed table into a protected list and
 * sorts it with the default comparer. The Variables property then hands out that sorted list as a
 * new array on each read. The class does no lookup or validation of its own, so finding a variable
 * by name, choosing between entries that share a name, and reading or writing values all happen in
 * the callers that consume the array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Intel.DAL.Services.ExecutionControl;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.CommandsLibrary.Common;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    /// <summary>
    /// The class is marked serializable, so its two instance fields, the fixed table and the sorted
    /// list, are written out when an instance is serialized by a formatter that honours this
    /// attribute. Every object those fields reach, such as each ControlVariableDefinition, must
    /// also be serializable at that point, or serialization fails. The protected constants are
    /// compile-time values and are not part of the serialized state.
    /// </summary>
    [Serializable]
    public class ControlVariables
    {
        #region Constants

        /// <summary>
        /// Convenience shortcut for declaring definitions in the variables array.
        /// </summary>
        protected const bool RW = false;

        /// <summary>
        /// Convenience shortcut for declaring definitions in the variables array.
        /// </summary>
        protected const bool RO = true;

        /// <summary>
        /// Convenience shortcut for declaring definitions in the variables array.
        /// </summary>
        protected const ControlVariableDefinition.ThreadOverride NONE = ControlVariableDefinition.ThreadOverride.NONE;

        /// <summary>
        /// Convenience shortcut for declaring definitions in the variables array.
        /// </summary>
        protected const ControlVariableDefinition.ThreadOverride ANY = ControlVariableDefinition.ThreadOverride.ANY;

        /// <summary>
        /// Convenience shortcut for declaring definitions in the variables array.
        /// </summary>
        protected const ControlVariableDefinition.ThreadOverride TO = ControlVariableDefinition.ThreadOverride.THREADONLY;

        /// <summary>
        /// Convenience shortcut for declaring definitions in the variables array.
        /// </summary>
        protected const ControlVariableDefinition.ThreadOverride COREGROUP = ControlVariableDefinition.ThreadOverride.COREGROUP;

        /// <summary>
        /// Convenience shortcut for declaring definitions in the variables array.
        /// </summary>
        protected const bool NOTSUPPORTED = false;

        /// <summary>
        /// Convenience shortcut for declaring definitions in the variables array.
        /// </summary>
        protected const bool SUPPORTED = true;
        #endregion

        #region Control Variables Table

        /// <summary>
        /// Fixed table of every definition this class publishes. Each entry passes its arguments in
        /// the same order: name, first value kind, second value kind, access flag, thread-override
        /// scope, a second flag, then the help text. The access flag reads RO (true) on entries
        /// whose help says read-only and RW (false) on writable ones. In every entry shown here the
        /// second flag is RO. Three names appear twice: isrunning, ishalted and targpower. The
        /// first of each pair is scoped ANY, and the second is scoped COREGROUP with BOOL as its
        /// second kind. The name alone therefore does not pick out a single definition. A new
        /// variable can go anywhere in the array, because the constructor sorts the list
        /// afterwards.
        /// </summary>
        private readonly ControlVariableDefinition[] _variables = new ControlVariableDefinition[] {
            new ControlVariableDefinition(
                "asmmode",
                ControlVariableDefinition.ValueKind.UINT32,
                ControlVariableDefinition.ValueKind.STRING,
                RW, ANY, RO,
                "The IA32 instruction mode for the asm command.\n" +
                "  Options: \n" +
                "    'use16' (or 0)\n" +
                "    'use32' (or 1)\n" +
                "    'use64' (or 2)\n\n" +
                "  Remarks:\n" +
                "    This setting is used only if the asm/dasm addresses are linear or physical.\n" +
                "    Use the asmmode control variable to display or set the mode for the asm \n" +
                "    command (section 5.54) when working with the IA32 instruction set. Entering\n" +
                "    the control variable without an option returns the current setting. When\n" +
                "    displayed, the values are 0 for use16, 1 for use32, and 2 for Intel(R) EM64T.\n\n" +
                "    When set to 'use16' or 'use32', the Python CLI interprets the instruction mode\n" +
                "    as IA32 16-bit or 32-bit, respectively. When asmmode is set to 'use64', the \n" +
                "    Python CLI interprets the instructions using Intel(R) Extended Memory 64 Technology.\n" +
                "    You can use the asmmode control variable to change the asm command's instruction \n" +
                "    mode for a given processor whether the processor is running or stopped.\n\n" +
                "    Any setting of the asmmode control variable affects only the single thread \n" +
                "    specified.  To affect all threads, use the itp.cv.asmmode control variable.\n" +
                "    Note: The asmmode control variable override is used only if the address provided\n" +
                "    to the asm() command is linear or physical; otherwise, the current addressing\n" +
                "    mode takes precedence and dictates the mode to assemble/disassemble.\n\n" +
                "  Usage:\n" +
                "    >>>itp.cv.asmmode\n" +
                "    use16\n" +
                "    >>>itp.cv.asmmode=0\n" +
                "    >>>itp.cv.asmmode='use32'"),
            new ControlVariableDefinition(
                "boundaryscanvalidate",
                ControlVariableDefinition.ValueKind.BOOL,
                ControlVariableDefinition.ValueKind.NONE,
                RW, NONE, RO,
                "Enable/disable verification of the idcodes of devices and sub-devices discovered by the DAL during Autoconfig/Reconfig.\n" +
                "  Options: \n" +
                "    False (or 0)\n" +
                "    True  (or 1)\n\n"+
                "  Usage:\n" +
                "    >>>itp.cv.boundryscanvalidate\n" +
                "    False\n" +
                "    >>>itp.cv.boundryscanvalidate=0\n" + 
                "    >>>itp.cv.boundryscanvalidate=True\n"
                ),

            new ControlVariableDefinition("breakall",
                ControlVariableDefinition.ValueKind.UINT32,
                ControlVariableDefinition.ValueKind.NONE,
                RW, NONE, RO,
                "Display or change the synchronous run control state in multiprocessor systems.\n" +
                "  Options: \n" +
                "    0 (or 'off')\n" +
                "    1 (or 'global')\n\n" +
                "  Remarks:\n" +
                "    Use the breakall control variable to display or change whether all target \n" +
                "    processors in a system or all processors connected to a debug port start \n" +
                "    and stop together in a multiprocessor system. Entering the control variable \n" +
                "    without an option returns the current setting. The default setting for \n" +
                "    breakall is 1 ('global').  \n" +
                "    \n" +
                "    If breakall is set to 1 or 'global', all processors in a multiprocessor \n" +
                "    system start and stop running at the same time in all cases except when \n" +
                "    performing a step operation. In this mode, if one processor breaks for a \n" +
                "    user halt or a breakpoint is reached all processors in the system will \n" +
                "    stop. When a processor is started, all processors will be started together. \n" +
                "    \n" +
                "    If breakall is set to 0 or 'off', each processor in a multiprocessor system \n" +
                "    can be controlled independently of the others. A viewpoint override or the \n" +
                "    current viewpoint in which the go command is used and various control variables \n" +
                "    will determine the run/stop status for each processor.  \n\n" +
                "  Usage:\n" +
                "    >>>itp.cv.breakall\n" +
                "    Global\n" +
                "    >>>itp.cv.breakall=0\n" +
                "    >>>itp.cv.breakall='global'\n"),

            new ControlVariableDefinition(
                "brkstatus",
                ControlVariableDefinition.ValueKind.UINT32,
                ControlVariableDefinition.ValueKind.STRING,
                RO, ANY, RO,
                "Display a code for the cause of the most recent break in execution.  Read-only\n" +
                "  Options: \n" +
                "    None.\n\n" +
                "  Remarks:\n" +
                "    Use the brkstatus read-only control variable to display a numerical value \n" +
                "    representing the cause of the most recent target processor break in\n" +
                "    execution. The returned value is a 32-bit value. The upper word is the\n" +
                "    processor's ID in the boundary scan chain, and the lower word is the break\n" +
                "    status value.  The following codes can be seen in the brkstatus control variable.\n\n" +
                "    Note: Unlike ITP, the brkstatus value does not include the processor ID\n" +
                "    in the upper 16 bits of the returned value.\n\n" +

                "    No break cause \t0x0000 \n\n" +

                "    SMM entry \t0x0003 \n\n" +

                "    SMM exit \t0x0004 \n\n" +

                "    INIT \t0x0005 \n\n" +

                "    RESET \t0x0006 \n\n" +

                "    External halt trigger \t0x0009 \n\n" +

                "    Halt command \t0x000a \n\n" +

                "    Software breakpoint \t0x000c \n\n" +

                "    Debug register break on I/O reads or writes (hw break 0)\t0x000d\n\n" +

                "    Debug register break on instruction execution only(hw break 0)\t0x100d\n\n" +

                "    Debug register break on data writes(hw break 0)\t0x200d\n\n" +

                "    Debug register break on data reads or writes(hw break 0)\t0x300d \n\n" +

                "    Debug register break on I/O reads or writes (hw break 1)\t0x400d\n\n" +

                "    Debug register break on instruction execution only(hw break 1)\t0x500d\n\n" +

                "    Debug register break on data writes(hw break 1)\t0x600d\n\n" +

                "    Debug register break on data reads or writes(hw break 1)\t0x700d \n\n" +

                "    Debug register break on I/O reads or writes (hw break 2)\t0x800d\n\n" +

                "    Debug register break on instruction execution only(hw break 2)\t0x900d\n\n" +

                "    Debug register break on data writes(hw break 2)\t0xa00d\n\n" +

                "    Debug register break on data reads or writes(hw break 2)\t0xb00d \n\n" +

                "    Debug register break on I/O reads or writes (hw break 0)\t0xc00d\n\n" +

                "    Debug register break on instruction execution only(hw break 3)\t0xd00d\n\n" +

                "    Debug register break on data writes(hw break3)\t0xe00d\n\n" +

                "    Debug register break on data reads or writes(hw break 3)\t0xf00d \n\n" +

                "    Branch step \t0x000e \n\n" +

                "    Unknown \t0x000f \n\n" +

                "    Write to the debug regs which were protected by the GD bit setting \t0x0010 \n\n" +

                "    Other processor caused break upon startup IPI \t0x0018 \n\n" +

                "    Single step \t0x0019 \n\n" +

                "    LT SIPI \t0x0020 \n\n" +

                "    Breakall \t0x0022 \n\n" +

                "    CC1 entry / exit \t0x0023 \n\n" +

                "    CC2 entry / exit \t0x0024 \n\n" +

                "    CC3 entry / exit \t0x0025 \n\n" +

                "    CC4 entry / exit \t0x0026 \n\n" +

                "    CC5 entry / exit \t0x0027 \n\n" +

                "    CC6 entry / exit \t0x0028 \n\n" +

                "    C6 save / restore \t0x0029 \n\n" +

                "    System cluster break \t0x0031 \n\n" +

                "    Debug trap \t0x0032 \n\n" +

                "    Fault \t0x0033 \n\n" +

                "    Machine check break \t0x0034 \n\n" +

                "    Error in shutdown \t0x0035 \n\n" +

                "    Shutdown \t0x0036 \n\n" +

                "    Sleep state \t0x0037 \n\n" +

                "    Suspend instruction \t0x0038 \n\n" +

                "    Sleep state and Halt instruction \t0x0039 \n\n" +

                "    Sleep and error shutdown \t0x003a \n\n" +

                "    Sleep and shutdown \t0x003b \n\n" +

                "    Sleep state and SIPI loop \t0x003c \n\n" +

                "    Sleep state and MWAIT \t0x003d \n\n" +

                "    Sleep state and MWAIT_TC_FLUSHED \t0x003e \n\n" +

                "    Sleep state and SENTER \t0x003f \n\n" +

                "    Data breakpoint \t0x007d \n\n" +

                "    VMENTER \t0x0082 \n\n" +

                "    VMEXIT \t0x0083 \n\n" +

                "    VMLAUNCH \t0x0085 \n\n" +

                "    VMLAUNCH from STM to OSV for SMM \t0x0086 \n\n" +

                "    VMLAUNCH from SMM host to SMM guest \t0x0087 \n\n" +

                "    VMLAUNCH from STM to OSV for service call \t0x0088 \n\n" +

                "    VMLAUNCH from OSV host to OSV guest \t0x0089 \n\n" +

                "    VMENTRY from STM to OSV for SMM \t0x0090 \n\n" +

                "    VMENTRY from SMM host to SMM guest \t0x0091 \n\n" +

                "    VMENTRY from STM to OSV for service call \t0x0092 \n\n" +

                "    VMENTRY from OSV host to OSV guest \t0x0093 \n\n" +

                "  Usage:\n" +
                "    >>>itp.cv.brkstatus\n" +
                "    [HSW_C0_T0] (0x000a) Halt Command break\n" +
                "    [HSW_C0_T1] (0x000a) Halt Command break\n" +
                "    [HSW_C1_T0] (0x000a) Halt Command break\n" +
                "    [HSW_C1_T1] (0x000a) Halt Command break\n" +
                "    [HSW_C2_T0] (0x000a) Halt Command break\n" +
                "    [HSW_C2_T1] (0x000a) Halt Command break\n" +
                "    [HSW_C3_T0] (0x000a) Halt Command break\n" +
                "    [HSW_C3_T1] (0x000a) Halt Command break\n" +
                "    >>> itp.threads[0].cv.brkstatus\n" +
                "    (0x000a) Halt Command break"
                ),

            new ControlVariableDefinition(
                "cause",
                ControlVariableDefinition.ValueKind.STRING,
                ControlVariableDefinition.ValueKind.STRING,
                RO, ANY, RO,
                "The cause of the most recent break in execution.  Read-only\n" +
                "  Options: \n" +
                "    None.\n\n" +
                "  Remarks:\n" +
                "    Use the cause command when a break message has scrolled off the screen,\n" +
                "    or to give output from a user-defined function. The cause command displays \n" +
                "    the last break message for the thread.\n\n" +
                "    Break information is returned for all variations of the step command \n" +
                "    (step into, step branch, step out, instruction step, and step over). \n\n" +
                "  Usage:\n" +
                "    >>> itp.cv.cause\n" +
                "    [HSW_C0_T0] Halt Command break at 0xF000:000000000000FFF0\n" +
                "    [HSW_C0_T1] Halt Command break at 0xF000:000000000000FFF0\n" +
                "    [HSW_C1_T0] Halt Command break at 0xF000:000000000000FFF0\n" +
                "    [HSW_C1_T1] Halt Command break at 0xF000:000000000000FFF0\n" +
                "    [HSW_C2_T0] Halt Command break at 0xF000:000000000000FFF0\n" +
                "    [HSW_C2_T1] Halt Command break at 0xF000:000000000000FFF0\n" +
                "    [HSW_C3_T0] Halt Command break at 0xF000:000000000000FFF0\n" +
                "    [HSW_C3_T1] Halt Command break at 0xF000:000000000000FFF0\n" +
                "    >>> itp.threads[0].cv.cause\n" + 
                "    Halt Command break at 0xF000:000000000000FFF0"
                ),

            new ControlVariableDefinition(
                "cip",
                ControlVariableDefinition.ValueKind.ADDRESS,
                ControlVariableDefinition.ValueKind.NONE,
                RW, TO, RO,
                "Display or change the current instruction pointer for the thread.\n" +
                "  Options: \n" +
                "    an address expressed as a string \n\n" +
                "  Remarks:\n" +
                "    This control variable is new to the Python CLI and stands in for the '$' \n" +
                "    used in ITP (Python does not allow a '$' in its expressions).\n" +
                "    This control variable acts like an address, so you can do things \n" +
                "    like 'itp.threads[0].cv.cip += 10'.\n\n" +
                "  Usage:\n" +
                "    >>>itp.threads[0].cv.cip\n" +
                "    0xF000:000000000000FFF0\n" +
                "    >>> itp.threads[0].cv.cip += 10\n" +
                "    >>> itp.threads[0].cv.cip\n" +
                "    0xF000:000000000000FFFA\n"
                ),

            new ControlVariableDefinition(
                "debugprotect",
                ControlVariableDefinition.ValueKind.BOOL,
                ControlVariableDefinition.ValueKind.STRING,
                RW, ANY, RO,
                "Enable/disable whether a break occurs when your program accesses a processor's\n" + 
                "debug registers.\n" +
                "  Options: \n" +
                "    False (or 0)\n" +
                "    True  (or 1)\n\n" +
                "  Remarks:\n" +
                "    Use the debugprotect control variable to display or change whether a \n" +
                "    break occurs when your program accesses a processor's debug registers. \n" +
                "    The default setting for debugprotect is False.\n\n" +
                "    Note: This execution break will be enabled in the processor after the \n" + 
                "    next 'go' operation. If the processor is running when this is set a \n" +
                "    'halt;go' cycle is required to enable this break.\n\n" +
                "  Usage:\n" +
                "    >>>itp.cv.debugprotect\n" +
                "    [HSW_C0_T0] False\n" +
                "    [HSW_C0_T1] False\n" +
                "    >>>itp.cv.debugprotect=1\n" +
                "    >>>itp.thread[0].debugprotect=True\n" +
                "    >>>itp.go();itp.halt()\n" +
                "    [HSW_C0_T0]  Halt Command break at 0xF000:000000000000FFF0\n" +
                "    [HSW_C0_T1]  Halt Command break at 0xF000:000000000000FFF0\n" +
                "    [HSW_C1_T0]  Halt Command break at 0xF000:000000000000FFF0\n" +
                "    [HSW_C1_T1]  Halt Command break at 0xF000:000000000000FFF0\n" +
                "    [HSW_C2_T0]  Halt Command break at 0xF000:000000000000FFF0\n" +
                "    [HSW_C2_T1]  Halt Command break at 0xF000:000000000000FFF0\n" +
                "    [HSW_C3_T0]  Halt Command break at 0xF000:000000000000FFF0\n" +
                "    [HSW_C3_T1]  Halt Command break at 0xF000:000000000000FFF0\n" +
                "    >>>itp.thread[0].debugprotect\n" +
                "    True\n"
                ),

            new ControlVariableDefinition(
                "devicetreeindicator",
                ControlVariableDefinition.ValueKind.UINT32,
                ControlVariableDefinition.ValueKind.NONE,
                RO, NONE, RO,
                "Indicator of number of times when device tree has been changed after reconfiguration.  Read-only\n" +
                "  Options: \n" +
                "    None.\n" +
                " \n" +
                "  Usage:\n" +
                "    >>>itp.cv.devicetreeindicator\n" +
                "    0\n"
                ),

            new ControlVariableDefinition(
                "drprotect",
                ControlVariableDefinition.ValueKind.BOOL,
                ControlVariableDefinition.ValueKind.NONE,
                RW, ANY, RO,
                "Enable/disable DAL taking exclusive control over the processor's debug\n" +
                "registers.\n" +
                "  Options: \n" +
                "    False (or 0)\n" +
                "    True  (or 1)\n" +
                " \n" +
                "  Usage:\n" +
                "    >>>itp.cv.drprotect\n" +
                "    [HSW_C0_T0] False\n" +
                "    [HSW_C0_T1] False\n" +
                "    [HSW_C1_T0] False\n" +
                "    [HSW_C1_T1] False\n" +
                "    [HSW_C2_T0] False\n" +
                "    [HSW_C2_T1] False\n" +
                "    [HSW_C3_T0] False\n" +
                "    [HSW_C3_T1] False\n" +
                "    >>> itp.threads[0].cv.drprotect=True\n" +
                "    >>> itp.threads[0].cv.drprotect\n" +
                "    True\n"
                ),

            new ControlVariableDefinition(
                "enableoxmdebug",
                ControlVariableDefinition.ValueKind.BOOL,
                ControlVariableDefinition.ValueKind.STRING,
                RW, ANY, RO,
                "Enable/disable subset of DFX registers which is made available on locked part.\n" +
                "  Options: \n" +
                "    False (or 0)\n" +
                "    True  (or 1)\n" +
                "  Remarks:\n" +
                "    Use the enableoxmdebug control variable to display or enable/disable if \n" +
                "    message channel registers are allowed on locked part.  The default setting\n" +
                "    for enableoxmdebug is False.\n\n" +
                "    Note: This execution break will be enabled in the processor after the next \n" +
                "    'go' operation. If the processor is running when this is set a 'halt;go' \n" +
                "    cycle is required to enable this break.\n\n" +
                "  Usage:\n" +
                "    >>>itp.cv.enableoxmdebug\n" +
                "    [HSW_C0_T0] False\n" +
                "    [HSW_C0_T1] False\n" +
                "    [HSW_C1_T0] False\n" +
                "    [HSW_C1_T1] False\n" +
                "    [HSW_C2_T0] False\n" +
                "    [HSW_C2_T1] False\n" +
                "    [HSW_C3_T0] False\n" +
                "    [HSW_C3_T1] False\n" +
                "    >>>itp.cv.enableoxmdebug=True\n" +
                "    >>>itp.go();itp.halt\n"
                ),

            new ControlVariableDefinition(
                "enterpmmethod",
                ControlVariableDefinition.ValueKind.UINT32,
                ControlVariableDefinition.ValueKind.STRING,
                RW, ANY, RO,
                "Display or change setting that controls the method to enter probemode .\n" +
                "  Options: \n" +
                "    '0' (or 'pin')\n" +
                "    '1' (or 'uncore')\n" +
                "    '2' (or 'core')\n\n" +
                "  Usage:\n" +
                "    >>> itp.cv.enterpmmethod\n" +
                "    [HSW_C0_T0] pin\n" +
                "    [HSW_C0_T1] pin\n" +
                "    [HSW_C1_T0] pin\n" +
                "    [HSW_C1_T1] pin\n" +
                "    [HSW_C2_T0] pin\n" +
                "    [HSW_C2_T1] pin\n" +
                "    [HSW_C3_T0] pin\n" +
                "    [HSW_C3_T1] pin\n" +
                "    >>> itp.cv.enterpmmethod='core'"
                ),

            new ControlVariableDefinition(
                "etrace",
                ControlVariableDefinition.ValueKind.UINT32,
                ControlVariableDefinition.ValueKind.STRING,
                RW, ANY, RO,
                "Display or change a setting that controls the generation of execution\n" +
                "history trace records.\n" +
                "  Options: \n" +
                "    0x0000 (or 'off'): Disable all forms of execution history generation and collection.\n" +
                "    0x0001 (or 'btm'): The Branch Trace Messages will be generated on the front-side bus.\n" +
                "    0x0002 (or 'lbr'): The Last Branch Record registers will be used to collect execution history.\n" +
                "    0x0004 (or 'ler'): The Last Exception Record registers will be used to collect execution history.\n" +
                "    0x0008 (or 'btb'): The Branch Trace Buffer will be used to collect execution history.\n" +
                "    0x0010 (or 'rct'): ITP will used one of the other methods to seamlessly collect a specified amount\n" +
                "                       execution history. This is called Run Control Trace (rct).\n" +
                "    0x0020 (or 'bts'): The Branch Trace Store will be used to collect execution history.\n\n" +
                "  Usage:\n" +
                "    >>> itp.cv.etrace\n" +
                "    [HSW_C0_T0] off\n" +
                "    [HSW_C0_T1] off\n" +
                "    [HSW_C1_T0] off\n" +
                "    [HSW_C1_T1] off\n" +
                "    [HSW_C2_T0] off\n" +
                "    [HSW_C2_T1] off\n" +
                "    [HSW_C3_T0] off\n" +
                "    [HSW_C3_T1] off\n" +
                "    >>> itp.cv.etrace='btm'\n"
                ),

            new ControlVariableDefinition(
                "globalpath",
                ControlVariableDefinition.ValueKind.STRING,
                ControlVariableDefinition.ValueKind.NONE,
                RW, NONE, RO,
                "Display or change the globalpath list for directories containing program\n" +
                "source files.\n" +
                "  Options: \n" +
                "    semicolon-delimited list of paths\n" +
                "  Remarks: \n" +
                "    Use the globalpath control variable to display or set a global path list \n" +
                "    for directories containing global source files for modules loaded for any \n" +
                "    thread device node.  Do not use filenames as part of a pathname. Entering \n" +
                "    the control variable without an option or in an expression returns the current \n" +
                "    setting.  To set the search path for an individual thread device node, use \n" +
                "    the spath control variable (section 6.3.18) associated with that thread node. \n\n" +

                "    Use the '+=' to append a path.  However, this is really nothing more than a \n" +
                "    string concatenation so you have to provide a leading semi-colon to keep the \n" +
                "    new path separate from the existing paths (as shown in the Example).\n\n" +

                "    There is no way to remove a path from globalpath; you have to clear it and \n" +
                "    add the paths back, leaving out the path(s) you do not want. \n\n" +
                "    Note: All paths are separated by semi-colons; which is different behavior than in ITP.\n\n" +

                "  Usage:\n" +
                "    >>> itp.cv.globalpath='C:\\\\source_files'\n" +
                "    >>> itp.cv.globalpath+=';C:\\\\foo_files'\n" +
                "    >>> itp.cv.globalpath+=';C:\\\\bar_files'\n" +
                "    >>> itp.cv.globalpath\n" +
                "    C:\\source_files;C:\\foo_files;C:\\bar_files\n" +
                "    >>> itp.cv.globalpath='C:\\\\foo_bar_files'\n" +
                "    >>> itp.cv.globalpath\n" +
                "    C:\\foo_bar_files"
                ),

        new ControlVariableDefinition(
            "initbreak",
            ControlVariableDefinition.ValueKind.UINT32,
            ControlVariableDefinition.ValueKind.STRING,
            RW, ANY, RO,
            "Display or change what happens to processor execution when the INIT signal\nis asserted but not the RESET signal.\n" +
            "  Options: \n" +
            "    0 (or 'continue')\n" +
            "    1 (or 'break')\n" +
            "    2 (or 'restart')\n\n" +

            "  Remarks:\n" +
            "    Use the initbreak control variable to display the setting or control \n" +
            "    processor execution when the INIT signal is asserted but not the RESET\n" +
            "    signal. If initbreak is set to break and the RESET signal remains \n" +
            "    unasserted while the INIT signal is asserted, the specified processor \n" +
            "    or processors break execution. 'Continue' (0) is the default setting.\n" +
            "    For the 'break' (1) setting, the specified processors halt and are \n" +
            "    initialized by the target system, and then the ITP continues execution. \n" +
            "    Thus hardware breakpoints are cleared, but software breakpoint \n" +
            "    specifications will be unchanged.\n\n" +

            "    This control variable can be set at any time, but only takes effect \n" +
            "    for a currently running processor when execution is restarted on that processor.\n\n" +

            "    Note: This execution break will be enabled in the processor after the next \n" +
            "    'go' operation. If the processor is running when this is set a 'halt;go' \n" +
            "    cycle is required to enable this break.\n\n" +

            "  Usage:\n" +
            "    >>> itp.cv.initbreak \n" +
            "    [HSW_C0_T0] continue\n" +
            "    [HSW_C0_T1] continue\n" +
            "    [HSW_C1_T0] continue\n" +
            "    [HSW_C1_T1] continue\n" +
            "    [HSW_C2_T0] continue\n" +
            "    [HSW_C2_T1] continue\n" +
            "    [HSW_C3_T0] continue\n" +
            "    [HSW_C3_T1] continue\n" +
            "    >>> itp.cv.initbreak=1\n" +
            "    >>> itp.cv.initbreak\n" +
            "    [HSW_C0_T0] break\n" +
            "    [HSW_C0_T1] break\n" +
            "    [HSW_C1_T0] break\n" +
            "    [HSW_C1_T1] break\n" +
            "    [HSW_C2_T0] break\n" +
            "    [HSW_C2_T1] break\n" +
            "    [HSW_C3_T0] break\n" +
            "    [HSW_C3_T1] break"
            ),

        new ControlVariableDefinition(
            "internalresetbreak",
            ControlVariableDefinition.ValueKind.UINT32,
            ControlVariableDefinition.ValueKind.STRING,
            RW, ANY, RO,
            "Display or change a setting that controls processor execution when an INTERNALRESET\nevent occurs.\n" +
            "  Options: \n" +
            "    0 (or 'continue')\n" +
            "    1 (or 'break')\n" +
            "    2 (or 'restart')\n\n" +

            "  Usage:\n" +
            "    >>> itp.threads[0].cv.internalresetbreak \n" +
            "    continue\n" +
            "    >>> itp.threads[0].cv.internalresetbreak=1\n" +
            "    >>> itp.threads[0].cv.internalresetbreak\n" +
            "    break\n"
            ),

        new ControlVariableDefinition(
            "isenabled",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.NONE,
            RO, TO, RO,
            "Determine if the thread is enabled or disabled.  Read-only\n" +
            "  Options: \n" +
            "    None.\n\n" +
            "  Remarks:\n" +
            "    Displays True if the thread is enabled and False if the thread is disabled.\n\n" +

            "  Usage:\n" +
            "    >>> itp.threads[0].cv.isenabled \n" +
            "    True\n"
            ),

        new ControlVariableDefinition(
            "isrunning",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.NONE,
            RO, ANY, RO,
            "Determine if the thread is running or not.  Read-only\n" +
            "  Options: \n" +
            "    None.\n\n" +
            "  Remarks:\n" +
            "    Displays True if the thread is running and False if the thread is halted or disabled\n\n" +

            "  Usage:\n" +
            "    >>> itp.threads[0].cv.isrunning \n" +
            "    True\n"
            ),

        new ControlVariableDefinition(
            "ishalted",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.NONE,
            RO, ANY, RO,
            "Determine if the thread is halted or not.  Read-only\n" +
            "  Options: \n" +
            "    None.\n\n" +
            "  Remarks:\n" +
            "    Displays True if the thread is enabled and halted, False if the \n" +
            "    thread is in an execution state other than halted.\n\n" +

            "  Usage:\n" +
            "    >>> itp.threads[0].cv.ishalted \n" +
            "    True\n"
            ),

        new ControlVariableDefinition(
            "isstopped",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.NONE,
            RO, ANY, RO,
            "Determine if the thread is stopped or not.  Read-only\n" +
            "  Options: \n" +
            "    None.\n\n" +
            "  Remarks:\n" +
            "    Displays True if the thread is enabled and stopped, False if the thread \n" +
            "    is in an execution state other than stopped.\n" +
            "    This generally means the processor is indeed put into probe mode but no \n" +
            "    arch state has been extracted.\n\n" +

            "  Usage:\n" +
            "    >>> itp.threads[0].cv.isstopped \n" +
            "    True\n"
            ),

        new ControlVariableDefinition(
            "itpversion",
            ControlVariableDefinition.ValueKind.UINT32,
            ControlVariableDefinition.ValueKind.NONE,
            RO, NONE, RO,
            "Get the version of the DAL as a 64-bit number, with each 16 bit chunk\n" +
            "representing a field in the version.  Read-only\n" +
            "  Options: \n" +
            "    None. \n\n" +
            "  Remarks: \n" +
            "    The itpversion control variable returns the product version of the DAL\n" +
            "    formatted as a 64-bit number.  The version breaks down like this:\n" +
            "    \n" +
            "    Bits\tDescription\n" +
            "    63-48\tMajor version\n" +
            "    47-32\tMinor version\n" +
            "    31-16\tBuild\n" +
            "    15-0\tRevision/color\n" +
            "    \n" +
            "    For example, v1.9.258.600 is returned as 0x1000901020258, which \n" +
            "    breaks down as follows:\n" +
            "    \n" +
            "    0x0001 == 1\n" +
            "    0x0009 == 9\n" +
            "    0x0102 == 258\n" +
            "    0x0258 == 600\n" +
            "    \n" +
            "    For a human-readable form of the version, use the itp.cv.version\n" +
            "    control variable.\n\n" +

            "  Usage:\n" +
            "    >>> itp.cv.itpversion \n" +
            "    281513896182360"
            ),

        new ControlVariableDefinition(
            "keepprobemoderedirectionset",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.STRING,
            RW, ANY, RO,
            "Always keeps the probe mode redirection bit(i.e. ICECTLPMR.IR)set for a given thread.\n" +
            "  Options: \n" +
            "    False (or 0)\n" +
            "    True  (or 1)\n" +
            "  Usage:\n" +
            "    >>> itp.cv.keepprobemoderedirectionset\n" +
            "    [HSW_C0_T0] True\n" +
            "    [HSW_C0_T1] True\n" +
            "    [HSW_C1_T0] True\n" +
            "    [HSW_C1_T1] True\n" +
            "    [HSW_C2_T0] True\n" +
            "    [HSW_C2_T1] True\n" +
            "    [HSW_C3_T0] True\n" +
            "    [HSW_C3_T1] True\n" +
            "    >>> itp.cv.keepprobemoderedirectionset = False\n" +
            "    >>> itp.cv.keepprobemoderedirectionset\n" +
            "    [HSW_C0_T0] False\n" +
            "    [HSW_C0_T1] False\n" +
            "    [HSW_C1_T0] False\n" +
            "    [HSW_C1_T1] False\n" +
            "    [HSW_C2_T0] False\n" +
            "    [HSW_C2_T1] False\n" +
            "    [HSW_C3_T0] False\n" +
            "    [HSW_C3_T1] False"
            ),

        new ControlVariableDefinition(
            "keepprobemoderedirectioncleared",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.STRING,
            RW, ANY, RO,
            "Always clears the probe mode redirection bit(i.e. ICECTLPMR.IR)cleared for a given thread.\n" +
            "  Options: \n" +
            "    False (or 0)\n" +
            "    True  (or 1)\n" +
            "  Usage:\n" +
            "    >>> itp.cv.keepprobemoderedirectioncleared\n" +
            "    [HSW_C0_T0] True\n" +
            "    [HSW_C0_T1] True\n" +
            "    [HSW_C1_T0] True\n" +
            "    [HSW_C1_T1] True\n" +
            "    [HSW_C2_T0] True\n" +
            "    [HSW_C2_T1] True\n" +
            "    [HSW_C3_T0] True\n" +
            "    [HSW_C3_T1] True\n" +
            "    >>> itp.cv.keepprobemoderedirectioncleared = False\n" +
            "    >>> itp.cv.keepprobemoderedirectioncleared\n" +
            "    [HSW_C0_T0] False\n" +
            "    [HSW_C0_T1] False\n" +
            "    [HSW_C1_T0] False\n" +
            "    [HSW_C1_T1] False\n" +
            "    [HSW_C2_T0] False\n" +
            "    [HSW_C2_T1] False\n" +
            "    [HSW_C3_T0] False\n" +
            "    [HSW_C3_T1] False"
            ),

        new ControlVariableDefinition(
            "keepturbodisandfreezeiafrequserdefined",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.STRING,
            RW, NONE, RO,
            "Enable/Disable whether the TurboDis and FreezeIAFreq bits are set or cleared\n" +
            "on probe mode exit when no breaks are set.\n" +
            "  Options: \n" +
            "    False (or 0)\n" +
            "    True  (or 1)\n" +
            "  Usage:\n" +
            "    >>> itp.cv.keepturbodisandfreezeiafrequserdefined\n" +
            "    [HSW_C0_T0] True\n" +
            "    [HSW_C0_T1] True\n" +
            "    [HSW_C1_T0] True\n" +
            "    [HSW_C1_T1] True\n" +
            "    [HSW_C2_T0] True\n" +
            "    [HSW_C2_T1] True\n" +
            "    [HSW_C3_T0] True\n" +
            "    [HSW_C3_T1] True\n" +
            "    >>> itp.cv.keepturbodisandfreezeiafrequserdefined = False\n" +
            "    >>> itp.cv.keepturbodisandfreezeiafrequserdefined\n" +
            "    [HSW_C0_T0] False\n" +
            "    [HSW_C0_T1] False\n" +
            "    [HSW_C1_T0] False\n" +
            "    [HSW_C1_T1] False\n" +
            "    [HSW_C2_T0] False\n" +
            "    [HSW_C2_T1] False\n" +
            "    [HSW_C3_T0] False\n" +
            "    [HSW_C3_T1] False"
            ),

        new ControlVariableDefinition(
            "machinecheckbreak",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.STRING,
            RW, ANY, RO,
            "Enable/disable break from processor execution on machine check.\n" +
            "  Options: \n" +
            "    False (or 0)\n" +
            "    True  (or 1)\n" +
            "  Remarks:\n" +
            "    Use the machinecheckbreak control variable to display the setting or enable \n" +
            "    breaking from processor execution on entry into machine check. If machinecheckbreak\n" +
            "    is set to false, entry into machine check does not affect execution control. If \n" +
            "    machinecheckbreak is true, execution will break when the specified processor or \n" +
            "    processors enter machine check. The default setting for machinecheckbreak is false.\n\n" +

            "    Note: This execution break will be enabled in the processor after the next 'go' \n" +
            "    operation. If the processor is running when this is set a 'halt;go' cycle is required \n" +
            "    to enable this break.\n\n" +

            "  Usage:\n" +
            "    >>> itp.cv.machinecheckbreak\n" +
            "    [HSW_C0_T0] False\n" +
            "    [HSW_C0_T1] False\n" +
            "    [HSW_C1_T0] False\n" +
            "    [HSW_C1_T1] False\n" +
            "    [HSW_C2_T0] False\n" +
            "    [HSW_C2_T1] False\n" +
            "    [HSW_C3_T0] False\n" +
            "    [HSW_C3_T1] False\n" +
            "    >>> itp.cv.machinecheckbreak = 1\n" +
            "    >>> itp.cv.machinecheckbreak\n" +
            "    [HSW_C0_T0] True\n" +
            "    [HSW_C0_T1] True\n" +
            "    [HSW_C1_T0] True\n" +
            "    [HSW_C1_T1] True\n" +
            "    [HSW_C2_T0] True\n" +
            "    [HSW_C2_T1] True\n" +
            "    [HSW_C3_T0] True\n" +
            "    [HSW_C3_T1] True"
            ),

        new ControlVariableDefinition(
            "manualscans",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.NONE,
            RW, NONE, RO,
            "Enable/disable manual scans, which prevents pre-scan builder operations between\ncommands that affect the scan channel.  Used primarily to surround irscan() and\ndrscan() commands.\n" +
            "  Options: \n" +
            "    False (or 0)\n" +
            "    True  (or 1)\n" +
            "  Remarks: \n" +
            "    Use the manualcans control variable to display or change whether the scan \n" +
            "    chain is left untouched between commands.  If manual scans mode is enabled \n" +
            "    (True), the scan chain is not touched between commands.  If manual scans mode\n" +
            "    is disabled (False), the scan chain is altered between commands.\n\n" +

            "    Internally, every python CLI command is composed of a job.  At the start of \n" +
            "    each job, a prerequisite task is executed to make sure the devices are \n" +
            "    available on the scan chain.  At the end of each job, the post-requisite \n" +
            "    task is executed to make sure the scan chain is restored to its original \n" +
            "    state (typically, all devices but the uncore is removed from the chain). \n\n" +

            "    When enabled, the manual scans mode prevents the post-requisite task from \n" +
            "    doing anything.  Instead, the postrequisite, in effect, remembers what it \n" +
            "    was going to do but does not actually do anything.   When manual scans mode \n" +
            "    is disabled, all of the remembered post-requisite tasks are executed, \n" +
            "    restoring the scan chain.\n\n" +

            "    There are only two python CLI commands at the moment that require use of the\n" +
            "    manualscans command: irscan() and drscan().  If an irscan() is followed by a \n" +
            "    drscan(), the manualscans mode should be enabled so the post-requisite task\n" +
            "    does not interfere with the irscan().\n\n" +

            "  Usage:\n" +
            "    >>> itp.cv.manualscans\n" +
            "    False\n" +
            "    >>> itp.cv.manualscans = 1\n" +
            "    >>> itp.cv.manualscans\n" +
            "    True"
            ),

        new ControlVariableDefinition(
            "minstates",
            ControlVariableDefinition.ValueKind.STRING,
            ControlVariableDefinition.ValueKind.STRING,
            RO, ANY, RO,
            "Displays the possible Min State level values by device type and stepping.\n" +
            "Read-only.\n" +
            "  Options: \n" +
            "    None.\n\n" +

            "  Remarks: \n" +
            "     This control variable can be used at the global level or thread level.\n\n" +

            "  Usage:\n" +
            "    >>> itp.cv.minstates\n" +
            "    [HSW_C0_T0]\n" +
            "    Level0, 0, none, min, minimum\n" +
            "    Level1, 1, MSR, PIR, archregLvl1, resetbreak, breakreason\n" +
            "    Level2, 2, MSRLvl2, archreg, regs, memory, io, break, full, max, maximum\n" +
            "    [HSW_C0_T1]\n" +
            "    Level0, 0, none, min, minimum\n" +
            "    Level1, 1, MSR, PIR, archregLvl1, resetbreak, breakreason\n" +
            "    Level2, 2, MSRLvl2, archreg, regs, memory, io, break, full, max, maximum\n" +
            "    [HSW_C1_T0]\n" +
            "    Level0, 0, none, min, minimum\n" +
            "    Level1, 1, MSR, PIR, archregLvl1, resetbreak, breakreason\n" +
            "    Level2, 2, MSRLvl2, archreg, regs, memory, io, break, full, max, maximum\n" +
            "    [HSW_C1_T1]\n" +
            "    Level0, 0, none, min, minimum\n" +
            "    Level1, 1, MSR, PIR, archregLvl1, resetbreak, breakreason\n" +
            "    Level2, 2, MSRLvl2, archreg, regs, memory, io, break, full, max, maximum\n" +
            "    [HSW_C2_T0]\n" +
            "    Level0, 0, none, min, minimum\n" +
            "    Level1, 1, MSR, PIR, archregLvl1, resetbreak, breakreason\n" +
            "    Level2, 2, MSRLvl2, archreg, regs, memory, io, break, full, max, maximum\n" +
            "    [HSW_C2_T1]\n" +
            "    Level0, 0, none, min, minimum\n" +
            "    Level1, 1, MSR, PIR, archregLvl1, resetbreak, breakreason\n" +
            "    Level2, 2, MSRLvl2, archreg, regs, memory, io, break, full, max, maximum\n" +
            "    [HSW_C3_T0]\n" +
            "    Level0, 0, none, min, minimum\n" +
            "    Level1, 1, MSR, PIR, archregLvl1, resetbreak, breakreason\n" +
            "    Level2, 2, MSRLvl2, archreg, regs, memory, io, break, full, max, maximum\n" +
            "    [HSW_C3_T1]\n" +
            "    Level0, 0, none, min, minimum\n" +
            "    Level1, 1, MSR, PIR, archregLvl1, resetbreak, breakreason\n" +
            "    Level2, 2, MSRLvl2, archreg, regs, memory, io, break, full, max, maximum"
            ),

        new ControlVariableDefinition(
            "minstatelevel",
            ControlVariableDefinition.ValueKind.STRING,
            ControlVariableDefinition.ValueKind.STRING,
            RW, ANY, RO,
            "Display or change the amount of state to be saved and restored when\n" +
            "entering and exiting probe mode.\n" +
            "  Options: \n" +
            "    type itp.cv.minstates to show possible values.\n\n" +

            "  Remarks: \n" +
            "    This control variable can be used at the global level or thread level.\n\n" +

            "  Usage: \n" +
            "    >>> itp.cv.minstatelevel\n" +
            "    [HSW_C0_T0] Maximum\n" +
            "    [HSW_C0_T1] Maximum\n" +
            "    [HSW_C1_T0] Maximum\n" +
            "    [HSW_C1_T1] Maximum\n" +
            "    [HSW_C2_T0] Maximum\n" +
            "    [HSW_C2_T1] Maximum\n" +
            "    [HSW_C3_T0] Maximum\n" +
            "    [HSW_C3_T1] Maximum\n" +
            "    >>> itp.cv.minstatelevel = 'Minimum'\n" +
            "    >>> itp.cv.minstatelevel\n" +
            "    [HSW_C0_T0] Minimum\n" +
            "    [HSW_C0_T1] Minimum\n" +
            "    [HSW_C1_T0] Minimum\n" +
            "    [HSW_C1_T1] Minimum\n" +
            "    [HSW_C2_T0] Minimum\n" +
            "    [HSW_C2_T1] Minimum\n" +
            "    [HSW_C3_T0] Minimum\n" +
            "    [HSW_C3_T1] Minimum"
            ),
        
        new ControlVariableDefinition(
            "savestateondemand",
            ControlVariableDefinition.ValueKind.STRING,
            ControlVariableDefinition.ValueKind.STRING,
            RW, ANY, RO,
            "Enable or disable the Save State On Demand (aka Demand Based Save State) feature.\n" +
            "  Options: \n" +
            "    True or 1 \n" +
            "    False or 0 \n\n" +

            "  Remarks: \n" +
            "    This control variable can be used at the global level or thread level.\n\n" +

            "  Usage: \n" +
            "    >>> itp.cv.savestateondemand\n" +
            "    [HSW_C0_T0] False\n" +
            "    [HSW_C0_T1] False\n" +
            "    [HSW_C1_T0] False\n" +
            "    [HSW_C1_T1] False\n" +
            "    [HSW_C2_T0] False\n" +
            "    [HSW_C2_T1] False\n" +
            "    [HSW_C3_T0] False\n" +
            "    [HSW_C3_T1] False\n" +
            "    >>> itp.cv.savestateondemand=1\n" +
            "    >>> itp.cv.savestateondemand\n" +
            "    [HSW_C0_T0] True\n" +
            "    [HSW_C0_T1] True\n" +
            "    [HSW_C1_T0] True\n" +
            "    [HSW_C1_T1] True\n" +
            "    [HSW_C2_T0] True\n" +
            "    [HSW_C2_T1] True\n" +
            "    [HSW_C3_T0] True\n" +
            "    [HSW_C3_T1] True\n"
            ),
        
            new ControlVariableDefinition(
            "shiftverify",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.NONE,
            RW, NONE, RO,
            "Enable or disable verified reads on supported TAP registers.\n" +
            "  Options: \n" +
            "    True or 1\n" +
            "    False or 0\n\n" +

            "  Remarks: \n" +
            "    In cases where a TAP register read may fail without detection from the DAL\n" +
            "    it can be useful to use a verified read. A verified read overshifts TDO\n" +
            "    with a unique key to determine that a value the size of the TAP register is\n" +
            "    read from TDO. If a value of the expected size is not read then an error is\n" +
            "    raised. If the read is successful then the value is returned as normal.\n\n" +

            "  Usage: \n" +
            "    >>>itp.cv.shiftverify\n" +
            "    False\n" +
            "    >>>itp.cv.shiftverify = True\n" +
            "    >>>itp.cv.shiftverify\n" +
            "    True\n"
            ),
    
         new ControlVariableDefinition(
            "minstatelevelcurrent",
            ControlVariableDefinition.ValueKind.STRING,
            ControlVariableDefinition.ValueKind.STRING,
            RW, ANY, RO,
            "Display or increase the level of min state to be saved in the current probe mode\nsession. \n" +
            "  Options: \n" +
            "    type itp.cv.minstates to show possible values.\n\n" +

            "  Remarks: \n" +
            "    This control variable can be used at the global level or thread level.\n" +
            "    A go/halt sequence must be completed for any changes to take effect.\n\n" +

            "  Usage: \n" +
            "    >>>itp.cv.minstatelevelcurrent\n" +
            "    [HSW_C0_T0] Level2\n" +
            "    [HSW_C0_T1] Level2\n" +
            "    [HSW_C1_T0] Level2\n" +
            "    [HSW_C1_T1] Level2\n" +
            "    [HSW_C2_T0] Level2\n" +
            "    [HSW_C2_T1] Level2\n" +
            "    [HSW_C3_T0] Level2\n" +
            "    [HSW_C3_T1] Level2\n" +
            "    >>>itp.cv.minstatelevelcurrent='Minimum'\n" +
            "    >>>itp.go();itp.halt()\n" +
            "    >>> itp.cv.minstatelevelcurrent\n" +
            "    [HSW_C0_T0] Level1\n" +
            "    [HSW_C0_T1] Level0\n" +
            "    [HSW_C1_T0] Level0\n" +
            "    [HSW_C1_T1] Level0\n" +
            "    [HSW_C2_T0] Level0\n" +
            "    [HSW_C2_T1] Level0\n" +
            "    [HSW_C3_T0] Level0\n" +
            "    [HSW_C3_T1] Level0\n"
            ),

            new ControlVariableDefinition(
            "num_activeprocessors",
            ControlVariableDefinition.ValueKind.UINT32,
            ControlVariableDefinition.ValueKind.NONE,
            RO, NONE, RO,
            "The total number of active logical processors in the target system. Read-only\n" +
            "  Options: \n" +
            "    None.\n\n" +
            "  Usage:\n" +
            "    >>> itp.cv.num_activeprocessors\n" +
            "    8\n"
            ),

            new ControlVariableDefinition(
            "num_devices",
            ControlVariableDefinition.ValueKind.UINT32,
            ControlVariableDefinition.ValueKind.NONE,
            RO, NONE, RO,
            "The total number of devices.  Read-only\n" +
            "  Options: \n" +
            "    None.\n"
            ),

            new ControlVariableDefinition(
            "num_i2c_devices",
            ControlVariableDefinition.ValueKind.UINT32,
            ControlVariableDefinition.ValueKind.NONE,
            RO, NONE, RO,
            "The total number of I2C devices.  Read-only\n" +
            "  Options: \n" +
            "    None.\n\n" +
            "  Usage:\n" +
            "    >>> itp.cv.num_i2c_devices\n" +
            "    0\n"
            ),

            new ControlVariableDefinition(
            "num_jtag_devices",
            ControlVariableDefinition.ValueKind.UINT32,
            ControlVariableDefinition.ValueKind.NONE,
            RO, NONE, RO,
            "The total number of JTAG devices.  Read-only\n" +
            "  Options: \n" +
            "    None.\n\n" +
            "  Usage:\n" +
            "    >>> itp.cv.num_jtag_devices\n" +
            "    10\n"
            ),

            new ControlVariableDefinition(
                "num_obs_devices",
                ControlVariableDefinition.ValueKind.UINT32,
                ControlVariableDefinition.ValueKind.NONE,
                RO, NONE, RO,
                "The total number of OBS devices. Read-only. \n" +
                "  Options: \n" +
                "    None.\n\n" +
                "  Usage:\n" +
                "    >>> itp.cv.num_obs_devices\n" +
                "    0\n"
            ),

        new ControlVariableDefinition(
            "num_processors",
            ControlVariableDefinition.ValueKind.UINT32,
            ControlVariableDefinition.ValueKind.NONE,
            RO, NONE, RO,
            "The total number of threads in the system. Read-only.\n" +
            "  Options: \n" +
            "    None.\n\n" +
            "  Usage:\n" +
            "    >>> itp.cv.num_processors\n" +
            "    8\n"
            ),
        new ControlVariableDefinition(
            "reconfiginprogress",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.STRING,
            RO, NONE, RO,
            "Displays whether or not the reconfiguration is currently in progress. Read-only\n" +
                "  Options: \n" +
                "    None.\n" +
                "  Remarks:\n" +
                "    This read-only variable returns true when the reconfiguration is in progress and\n" +
                "    returns false once the reconfiguration is complete.\n\n" +
                   "  Usage:\n" +
                    "    >>> itp.cv.reconfiginprogress\n" +
                    "    True"),
        new ControlVariableDefinition(
            "reconfigwaittime",
            ControlVariableDefinition.ValueKind.UINT32,
            ControlVariableDefinition.ValueKind.NONE,
            RW, NONE, RO,
            "Display or change the delay interval (in ms) before reconfiguration.\n" +
            "  Options: \n" +
            "    a number (32-bit)\n\n" +
            "  Usage:\n" +
            "    >>> itp.cv.reconfigwaittime\n" +
            "    1000\n"
            ),

        
        new ControlVariableDefinition(
            "reconfigtimeout",
            ControlVariableDefinition.ValueKind.UINT32,
            ControlVariableDefinition.ValueKind.NONE,
            RW, NONE, RO,
            "Display or change the timeout interval (in ms) during reconfiguration.\n" +
            "  Options: \n" +
            "    a number (32-bit)\n\n" + 
            "  Usage:\n" +
            "    >>> itp.cv.reconfigtimeout\n" +
            "    30000\n"
            ),


        new ControlVariableDefinition(
            "forcereconfigtimeout",
            ControlVariableDefinition.ValueKind.UINT32,
            ControlVariableDefinition.ValueKind.NONE,
            RW, NONE, RO,
            "Display or force the timeout (in seconds) for Python forcereconfig command to be blocked.\n" +
            "This is for bug verification only, users should use reconfigtimeout instead.  By default,\n" +
            "forcereconfig command will be blocked with a timeout equal to reconfigtimeout + 5 seconds.\n" + 
            "  Options: \n" +
            "    a number (32-bit)\n\n" +
            "  Usage:\n" +
            "    >>> itp.cv.forcereconfigtimeout\n" +
            "    0\n"
            ),


        new ControlVariableDefinition(
            "halttimeout",
            ControlVariableDefinition.ValueKind.UINT32,
            ControlVariableDefinition.ValueKind.NONE,
            RW, NONE, RO,
            "Display or change the timeout (in ms) for the halt command.\n" +
            "  Options: \n" +
            "    a number (32-bit)\n\n" +
            "  Usage:\n" +
            "    >>> itp.cv.halttimeout\n" +
            "    2000\n"
            ),

        new ControlVariableDefinition(
            "jobexecutiontimeout",
            ControlVariableDefinition.ValueKind.UINT32,
            ControlVariableDefinition.ValueKind.NONE,
            RW, NONE, RO,
            "Display or change the timeout interval (in ms) for an execution of a job.\n" +
            "  Options: \n" +
            "    a number (32-bit)\n\n" +
            "  Usage:\n" +
            "    >>> itp.cv.jobexecutiontimeout\n" +
            "    30000\n"
            ),
        

        new ControlVariableDefinition(
            "num_halt_retries",
            ControlVariableDefinition.ValueKind.UINT32,
            ControlVariableDefinition.ValueKind.NONE,
            RW, NONE, RO,
            "Display or change the number of retries for the halt command.\n" +
            "  Options: \n" +
            "    a number (32-bit)\n\n" +
            "  Notes:\n" +
            "    With few tick-less OSes(such as Linux), the package and CPU cannot be woken up reliably with the Dfx \n" +
            "    hooks we have in silicon today. As a result, probe mode entry request can fail at times depending on how \n" +
            "    sleepy the OS gets to, and this variable will help retry the halt command when it fails on the first attempt.\n\n" +
            "  Usage:\n" +
            "    >>> itp.cv.num_halt_retries\n" +
            "    5\n"
            ),

        new ControlVariableDefinition(
            "num_devicediscovery_attempts",
            ControlVariableDefinition.ValueKind.UINT32,
            ControlVariableDefinition.ValueKind.NONE,
            RW, NONE, RO,
            "Display or change the number of attempts to discover the devices during INIT and forceful reconfiguration.\n" +
            "  Options: \n" +
            "    a number (32-bit)\n\n" +
            "  Notes:\n" +
            "    With few tick-less OSes(such as Linux), the package and CPU cannot be woken up reliably with the Dfx \n" +
            "    hooks we have in silicon today. As a result, device discovery process can fail at times depending on how \n" +
            "    sleepy the OS gets to(especially in C9/C10), and this variable will help retry the discovery.\n\n" +
            "  Usage:\n" +
            "    >>> itp.cv.num_devicediscovery_attempts\n" +
            "    10\n"
            ),

        new ControlVariableDefinition(
            "resettaponhaltfailure",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.NONE,
            RW, NONE, RO,
            "Enable/disable resetting the tap on a halt failure.\n" +
            "  Options: \n" +
            "    False (or 0)\n" +
            "    True  (or 1)\n" +
            "  Notes:\n" +
            "    Depending on the processor family, CPU and other taps come into the scan chain and go away \n" +
            "    due to power management and sleep states. With few tick-less OSes(such as Linux) \n" +
            "    the package and CPU cannot be woken up reliably with the Dfx hooks we have in silicon today. \n" +
            "    As a result we are noticing few tap synchronization issues and this variable will help by resetting \n" +
            "    and recovering the tap from that situation on a halt failure.\n\n" +
            "  Usage:\n" +
            "    >>> itp.cv.resettaponhaltfailure\n" +
            "    0\n" +
            "    itp.cv.resettaponhaltfailure=1"),

        new ControlVariableDefinition(
            "disabletargetpowercheckforjtagscans",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.NONE,
            RW, NONE, RO,
            "Disable target power checks while JTAG scans are processed.\n" +
            "  Options: \n" +
            "    False (or 0)\n" +
            "    True  (or 1)\n" +
            "  Notes:\n" +
            "    Depending on the processor family, early bootstalls are supported where the CPU may have not \n" +
            "    the power good asserted yet, but the PCH is. Today, Jtag scans in DAL are gated by CPU power good \n" +
            "    signal and this variable is defined to by pass those checks. \n" +
            "    As a result, debug tool users are no longer required to enable itp.ignorepowergood(0, 1) \n" +
            "    to discover the devices under test while sitting at bootstall.\n\n" +
            "  Usage:\n" +
            "    >>> itp.cv.disabletargetpowercheckforjtagscans\n" +
            "    0\n" +
            "    itp.cv.disabletargetpowercheckforjtagscans=1"),

        new ControlVariableDefinition(
            "disabletapstatuspollforprdyafterpir",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.NONE,
            RW, NONE, RO,
            "Disable Polling tapstatus for PRDY after PIR operation (will be applicable only if PRDY pin is not wired or JTAG only mode is enabled)\n" +
            "  Options: \n" +
            "    False (or 0)\n" +
            "    True  (or 1)\n" +
            "  Notes:\n" +
            "    Depending on the processor family, CPU and probe mode operation being done, \n" +
            "    PIR execution may take longer time to complete due to power management, frequency throttling or, low processor speed. \n" +
            "    As a result we might see functional issues providing incorrect results when PRDY pin is not wired or JTAG only mode is enabled \n" +
            "    and this variable help to wait for PIR operaton completion by polling tapstatus for PRDY.\n\n" +
            "  Usage:\n" +
            "    >>> itp.cv.disabletapstatuspollforprdyafterpir\n" +
            "    0\n" +
            "    itp.cv.disabletapstatuspollforprdyafterpir=1"),
        
        new ControlVariableDefinition(
            "postpackagewakeupwaittime",
            ControlVariableDefinition.ValueKind.UINT32,
            ControlVariableDefinition.ValueKind.NONE,
            RW, NONE, RO,
            "Display or change the interval (in ms) for the post package wakeup wait time.\n" +
            "  Options: \n" +
            "    a number (32-bit)\n\n" +
            "  Notes:\n" +
            "    With few tick-less OSes(such as Linux), the package and CPU cannot be woken up real-time with the Dfx \n" +
            "    hooks we have in silicon today. We can only request the next sleep state to defer whenever the OS \n" +
            "    wakes up on a tick and this variable will help to determine the wakeup wait time window so that debug tool \n" +
            "    operations can succeed more reliably when the deep sleep states are in play.\n\n" +
            "  Usage:\n" +
            "    >>> itp.cv.postpackagewakeupwaittime\n" +
            "    1000\n"
            ),

        new ControlVariableDefinition(
            "releaseallthreadswhilestepping",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.NONE,
            RW, NONE, RO,
            "Enable/disable releasing all threads while single stepping a particular thread.\n" +
            "  Options: \n" +
            "    False (or 0)\n" +
            "    True  (or 1)\n" +
            "  Remarks:\n" +
            "    By default (releaseallthreadswhilestepping=0), when you single step in ITP, \n" +
            "    only the current processor thread/core briefly exits probe mode, executes a \n" +
            "    single instruction and then re-enters probe mode while the other threads/cores\n" +
            "    still remain in probe mode at the same EIP whereever they were during the halt.\n\n" + 

            "    When enabled (releaseallthreadswhilestepping=1), ITP will release all \n" +
            "    threads/cores from probe mode along with the current thread. If\n" +
            "    itp.cv.breakall=1 all threads will re-enter probe mode (PM) when the \n" +
            "    current thread completes executing one instruction.\n\n" +

            "    SOC platforms (especially with recent firmware) can have pending interrupts\n" +
            "    that require a non-currently stepping thread to service. Interrupts take a\n" +
            "    higher priority than probe mode re-entry. Because the non-currently stepping\n" +
            "    threads all sit in PM by default (releaseallthreadswhilestepping=0), a\n" +
            "    deadlock condition occurs on the currently stepping thread because the \n" +
            "    interrupt from the current thread never gets serviced by the other threads\n" +
            "    sitting in PM.  Enabling the releaseallthreadswhilestepping control variable \n" +
            "    will help in this case, because all threads in the platform will start\n" +
            "    running when the current thread is single stepped and all pending interrupts\n" +
            "    will be serviced by the other running processors.\n\n" +

            "    This control variable can be set at any time and will take effect on the\n" +
            "    next step operation.\n\n" +
            "  Usage:\n" +
            "    >>> itp.cv.releaseallthreadswhilestepping\n" +
            "    0\n" +
            "    itp.cv.releaseallthreadswhilestepping=1"),

        new ControlVariableDefinition(
            "resetbreak",
            ControlVariableDefinition.ValueKind.UINT32,
            ControlVariableDefinition.ValueKind.STRING,
            RW, ANY, RO,
            "Display or change a setting that controls processor execution when a RESET\n" +
            "event occurs.\n" +
            "  Options: \n" +
            "    0 (or 'continue')\n" +
            "    1 (or 'break')\n" +
            "    2 (or 'restart')\n\n" +

            "  Remarks:\n" +
            "    Use the resetbreak control variable to display the setting or control processor \n" +
            "    execution when the RESET signal is asserted. If resetbreak is set to break and \n" +
            "    the RESET signal is asserted, the specified processor or processors break execution. \n\n" +

            "    For the 'continue' setting, the specified processors halt and are reset by the \n" +
            "    target system, and then the ITP continues execution. The hardware breakpoints are \n" +
            "    dependent on the processor and may be cleared or left unchanged but software \n" +
            "    breakpoint specifications will be unchanged. \n\n" +

            "    For the 'restart' setting, the specified processors halt and are reset by the \n" +
            "    target system, and then the ITP reloads the debug registers to previous values \n" +
            "    and restarts execution. Thus no breakpoints specifications are changed.  \n\n" +

            "    This control variable can be set at any time, but only takes effect for a \n" +
            "    currently running processor when execution is restarted on that processor. \n\n" +

            "    Note: This execution break will be enabled in the processor after the next 'go' \n" +
            "    operation. If the processor is running when this is set a 'halt;go' cycle is \n" +
            "    required to enable this break.\n\n" +

            "  Usage:\n" +
            "    >>>itp.cv.resetbreak = 1/n" +
            "    >>> itp.cv.resetbreak/n" +
            "    [HSW_C0_T0] continue (hardware ID: 3735928559)/n" +
            "    [HSW_C0_T1] continue (hardware ID: 3735928559)/n" +
            "    [HSW_C1_T0] continue (hardware ID: 3735928559)/n" +
            "    [HSW_C1_T1] continue (hardware ID: 3735928559)/n" +
            "    [HSW_C2_T0] continue (hardware ID: 3735928559)/n" +
            "    [HSW_C2_T1] continue (hardware ID: 3735928559)/n" +
            "    [HSW_C3_T0] continue (hardware ID: 3735928559)/n" +
            "    [HSW_C3_T1] continue (hardware ID: 3735928559)/n"
            ),

        new ControlVariableDefinition(
            "shutdownbreak",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.STRING,
            RW, ANY, RO,
            "Enable/disable whether to break from processor execution on shutdown signal.\n" +
            "  Options: \n" +
            "    False (or 0)\n" +
            "    True  (or 1)\n" +
            "  Remarks: \n" +
            "    Use the shutdownbreak control variable to display the setting or enable \n" +
            "    breaking from processor execution when entering shutdown. The break \n" +
            "    occurs before the special bus cycle that causes a system reset is issued. \n" +
            "    If shutdownbreak is set to False, entry into shutdown does not affect \n" +
            "    execution control.\n\n" +

            "    This control variable can be set at any time, but only takes effect for \n" +
            "    a currently running processor when execution is restarted on that processor. \n\n" +

            "    Note: This execution break will be enabled in the processor after the next \n" +
            "    'go' operation. If the processor is running when this is set a 'halt;go' cycle \n" +
            "    is required to enable this break.\n\n" +

            "  Usage:\n" +
            "    >>> itp.cv.shutdownbreak = 1\n" +
            "    >>> itp.cv.shutdownbreak\n" +
            "    [HSW_C0_T0] True\n" +
            "    [HSW_C0_T1] True\n" +
            "    [HSW_C1_T0] True\n" +
            "    [HSW_C1_T1] True\n" +
            "    [HSW_C2_T0] True\n" +
            "    [HSW_C2_T1] True\n" +
            "    [HSW_C3_T0] True\n" +
            "    [HSW_C3_T1] True\n"
            ),

        new ControlVariableDefinition(
            "smmentrybreak",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.STRING,
            RW, ANY, RO,
            "Enable/disable whether to break from processor execution on entry into system\n" +
            "management mode (SMM).\n" +
            "  Options: \n" +
            "    False (or 0)\n" +
            "    True  (or 1)\n" +
            "  Remarks:\n" +
            "    Use the smmentrybreak control variable to display the setting or enable \n" +
            "    breaking from processor execution on entry into system management mode (SMM). \n" +
            "    If smmentrybreak is set to False, entry into SMM does not affect execution \n" +
            "    control. If smmentrybreak is True, execution will break when the specified \n" +
            "    thread enters SMM. The default setting for smmentrybreak is False.\n\n" +

            "    This control variable can be set at any time, but only takes effect for a \n" +
            "    currently running processor when execution is restarted on that processor.\n\n" +

            "    Note: This execution break will be enabled in the processor after the next 'go'\n" +
            "    operation. If the processor is running when this is set a 'halt;go' cycle is \n" +
            "    required to enable this break.\n\n" +

            "  Usage:\n" +
            "    >>> itp.cv.smmentrybreak = 1\n" +
            "    >>> itp.cv.smmentrybreak\n" +
            "    [HSW_C0_T0] True\n" +
            "    [HSW_C0_T1] True\n" +
            "    [HSW_C1_T0] True\n" +
            "    [HSW_C1_T1] True\n" +
            "    [HSW_C2_T0] True\n" +
            "    [HSW_C2_T1] True\n" +
            "    [HSW_C3_T0] True\n" +
            "    [HSW_C3_T1] True\n"
            ),

        new ControlVariableDefinition(
            "smmexitbreak",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.STRING,
            RW, ANY, RO,
            "Enable/disable whether to break from processor execution on exit from system\n" +
            "management mode (SMM).\n" +
            "  Options: \n" +
            "    False (or 0)\n" +
            "    True  (or 1)\n" +
            "  Remarks:\n" +
            "    Use the smmexitbreak control variable to display the setting or enable \n" +
            "    breaking from processor execution on exit from system management mode (SMM). \n" +
            "    If smmexitbreak is set to False, exit from SMM does not affect execution \n" +
            "    control. If smmexitbreak is True, execution will break when the specified \n" +
            "    thread exits SMM. The default setting for smmexitbreak is False.\n\n" +

            "    This control variable can be set at any time, but only takes effect for a \n" +
            "    currently running processor when execution is restarted on that processor. \n\n" +

            "    Note: This execution break will be enabled in the processor after the next \n" +
            "    'go' operation. If the processor is running when this is set a 'halt;go' \n" +
            "    cycle is required to enable this break.\n\n" +

            "  Usage:\n" +
            "    >>> itp.cv.smmexitbreak = 1\n" +
            "    >>> itp.cv.smmexitbreak\n" +
            "    [HSW_C0_T0] True\n" +
            "    [HSW_C0_T1] True\n" +
            "    [HSW_C1_T0] True\n" +
            "    [HSW_C1_T1] True\n" +
            "    [HSW_C2_T0] True\n" +
            "    [HSW_C2_T1] True\n" +
            "    [HSW_C3_T0] True\n" +
            "    [HSW_C3_T1] True\n"
            ),

        new ControlVariableDefinition(
            "spath",
            ControlVariableDefinition.ValueKind.STRING,
            ControlVariableDefinition.ValueKind.NONE,
            RW, TO, RO,
            "Display or change the current path list for directories containing source\ndisplay files for the thread.\n" +
            "  Options: \n" +
            "    semicolon-delimited list of paths\n\n" +

            "  Remarks:\n" +
            "    Use the spath control variable to display or set a path list for directories \n" +
            "    containing source files for modules loaded on a specific thread device node.  \n" +
            "    Do not use filenames as part of a pathname. Entering the control variable \n" +
            "    without an option or in an expression returns the current setting.  To set \n" +
            "    the search path for all threads, use the globalpath control variable.\n\n" +

            "    Use the '+=' to append a path.  However, this is really nothing more than \n" +
            "    a string concatenation so you have to provide a leading semi-colon to keep the \n" +
            "    new path separate from the existing paths. \n\n" +

            "    There is no way to remove a path from spath; you have to clear it and add the \n" +
            "    paths back, leaving out the path(s) you do not want.\n" + 
            "n  Usage:\n" +
            "    >>> itp.cv.spath='C:\\\\source_files'\n" +
            "    >>> itp.cv.spath+=';C:\\\\foo_files'\n" +
            "    >>> itp.cv.spath+=';C:\\\\bar_files'\n" +
            "    >>> itp.cv.spath\n" +
            "    C:\\source_files;C:\\foo_files;C:\\bar_files\n" +
            "    >>> itp.cv.spath='C:\\\\foo_bar_files'\n" +
            "    >>> itp.cv.spath\n" +
            "    C:\\foo_bar_files"
            ),

        new ControlVariableDefinition(
            "stepintoexception",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.STRING,
            RW, ANY, RO,
            "Enable/disable stepping into exception.\n" +
            "  Options: \n" +
            "    False (or 0)\n" +
            "    True  (or 1)\n" +
            "  Remarks: \n" +
            "    Use the stepintoexception control variable to display the setting or control \n" +
            "    the ability to step into an exception.  By default, this setting is disabled, \n" +
            "    which means you cannot step into an exception.\n\n" +

            "    This control variable can be set at any time.\n\n" +

            "  Usage: \n" +
            "    >>> itp.cv.stepintoexception=True\n" +
            "    >>> itp.cv.stepintoexception\n" +
            "    True\n"
            ),

        new ControlVariableDefinition(
            "targpower",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.NONE,
            RO, ANY, RO,
            "Display the status of target system power.  Read-only\n" +
            "  Options: \n" +
            "    None.\n\n" +

            "  Remarks:\n" +
            "    This read-only variable returns the state of target system power by \n" +
            "    polling the power good pin on each debug port in the current domain.  \n" +
            "    If at least one power good pin is off, then target system power is \n" +
            "    considered off.  Note that on some systems, a debug port dedicated to \n" +
            "    the PCH may still have power even though the CPU debug port has no power.\n" +
            "    In this situation, power is considered off.\n\n" +

            "  Usage:\n" +
            "    >>> itp.cv.targpower\n" +
            "    True\n"
            ),

        new ControlVariableDefinition(
            "usemode",
            ControlVariableDefinition.ValueKind.UINT32,
            ControlVariableDefinition.ValueKind.STRING,
            RO, ANY, RO,
            "Display the current IA32 instruction mode. Read-only\n" +
            "  Options: \n" +
            "    None.\n\n" +

            "  Remarks:\n" +
            "    The usemode can be one of the following values:\n" +
            "      - 'use16' (0) = 16-bit mode\n" +
            "      - 'use32' (1) = 32-bit mode\n" +
            "      - 'use64' (2) = 64-bit mode\n\n" +

            "  Usage: \n" +
            "    >>> itp.cv.usemode = 'use16'\n" +
            "    >>> itp.cv.usemode\n" +
            "    use16\n"
            ),

        new ControlVariableDefinition(
            "version",
            ControlVariableDefinition.ValueKind.STRING,
            ControlVariableDefinition.ValueKind.NONE,
            RO, NONE, RO,
            "Display the DAL version in human-readable format.\n" +
            "  Options: \n" +
            "    None.\n" +
            "  Remarks:\n" +
            "    The version control variable returns the product version of the DAL\n" +
            "    formatted as a human-readable string; for example, 'DAL v1.9.258.600'.\n" +
            "    For a machine-readable form of the version, use the itp.cv.itpversion\n" +
            "    control variable\n\n" +

            "  Usage:\n" +
            "    >>> itp.cv.version\n" +
            "    DAL Version 1.9.4040.600\n"
            ),

        new ControlVariableDefinition(
            "vmclearbreak",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.STRING,
            RW, ANY, RO,
            "Enable/disable breaking from processor execution of the VMCLEAR instruction.\n" +
            "  Options: \n" +
            "    False (or 0)\n" +
            "    True  (or 1)\n\n" +

            "  Usage:\n" +
            "    >>> itp.cv.vmclearbreak=False\n" +
            "    >>> itp.cv.vmclearbreak\n" +
            "    [HSW_C0_T1] False\n" +
            "    [HSW_C1_T0] False\n" +
            "    [HSW_C1_T1] False\n" +
            "    [HSW_C2_T0] False\n" +
            "    [HSW_C2_T1] False\n" +
            "    [HSW_C3_T0] False\n" +
            "    [HSW_C3_T1] False\n"
            ),

        new ControlVariableDefinition(
            "vmexitbreak",
            ControlVariableDefinition.ValueKind.UINT32,
            ControlVariableDefinition.ValueKind.STRING,
            RW, ANY, RO,
            "Display or change what to do when breaking from processor execution of the\nVMEXIT instruction.  Separate options with '|': \"softint | extint\".\n" +
            "  Options: \n" +
            "    'softint', 'extint', 'triplefault', 'initinstr', 'sipi', 'iosmi'\n" +
            "    'othersmi', 'pendingint', 'vmxtimer', 'taskswitch', 'cpuid'\n" +
            "    'getsec', 'hlt', 'invdinstr', 'invlpg', 'rdpmc', 'rdtsc', 'rsm'\n" +
            "    'vmcall', 'vmclear', 'vmlaunch', 'vmptrld', 'vmptrst', 'vmread'\n" +
            "    'vmresume', 'vmwrite', 'vmxoff', 'vmxon', 'craccess', 'draccess'\n" +
            "    'ioinstruction', 'msrread', 'msrwrite', 'vmentryfailbadguest'\n" +
            "    'vmentryfailmsrload', 'vmexitfailure', 'mwait', 'monitortrapflag'\n" +
            "    'corruptvmcs', 'monitor', 'pause', 'vmentrymcheck', 'smiincstate'\n" +
            "    'tprthreshold', 'apicaccess', 'leveltrigeoi', 'gdtridtraccess'\n" +
            "    'ldtrtraccess', 'eptviolation', 'eptmisconfig', 'invlept', 'rdtscp'\n" +
            "    'vmxtimer2', 'pndvirtnmi', 'off'\n\n" +

            "  Remarks:\n" +
            "    If vmexitbreak is set to 'off', execution of these instructions does not\n" +
            "    affect execution control.  If vmexitbreak is enabled, execution will break\n" +
            "    when the specified processor or processors execute a VMEXIT.  The default\n" +
            "    setting for vmexitbreak is 'off'.  Entering the control variable without \n" +
            "    an option displays the current setting.\n\n" +

            "    Note: Not all VM-Exit reasons are available all on steppings of processors \n" +
            "    that support Vanderpool Technology.\n\n" +

            "  Usage:\n" +
            "    >>> itp.cv.vmexitbreak=False\n" +
            "    >>> itp.cv.vmexitbreak\n" +
            "    [HSW_C0_T1] False\n" +
            "    [HSW_C1_T0] False\n" +
            "    [HSW_C1_T1] False\n" +
            "    [HSW_C2_T0] False\n" +
            "    [HSW_C2_T1] False\n" +
            "    [HSW_C3_T0] False\n" +
            "    [HSW_C3_T1] False\n" 
            ),

        new ControlVariableDefinition(
            "vmlaunchbreak",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.STRING,
            RW, ANY, RO,
            "Enable/disable breaking from processor execution of the VMLAUNCH and VMRESUME\n  instructions.\n" +
            "  Options: \n" +
            "    False (or 0)\n" +
            "    True  (or 1)\n" +
            "  Remarks:\n" +
            "    If vmlaunchbreak is set to False, execution of these instructions does not\n" +
            "    affect execution control.  If vmlaunchbreak is True, execution will break\n" +
            "    when the specified processor or processors execute either VMLAUNCH or VMRESUME.\n" +
            "    The default setting for vmlaunchbreak is False.  Entering the control variable\n" +
            "    without an option displays the current value.\n\n" +

            "  Usage:\n" +
            "    >>> itp.cv.vmlaunchbreak=False\n" +
            "    >>> itp.cv.vmlaunchbreak\n" +
            "    [HSW_C0_T1] False\n" +
            "    [HSW_C1_T0] False\n" +
            "    [HSW_C1_T1] False\n" +
            "    [HSW_C2_T0] False\n" +
            "    [HSW_C2_T1] False\n" +
            "    [HSW_C3_T0] False\n" +
            "    [HSW_C3_T1] False\n"
            ),

        new ControlVariableDefinition(
            "fastmemoryreadenable",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.NONE,
            RW, NONE, RO,
            "Enable or disable fast memory reads on supported processors.\n" +
            "  Options: \n" +
            "    False (or 0)\n" +
            "    True  (or 1)\n\n" +

            "  Usage:\n" +
            "    >>> itp.cv.fastmemoryreadenable=False\n" +
            "    >>> itp.cv.fastmemoryreadenable\n" +
            "    [HSW_C0_T1] False\n" +
            "    [HSW_C1_T0] False\n" +
            "    [HSW_C1_T1] False\n" +
            "    [HSW_C2_T0] False\n" +
            "    [HSW_C2_T1] False\n" +
            "    [HSW_C3_T0] False\n" +
            "    [HSW_C3_T1] False\n" 
            ),

        new ControlVariableDefinition(
            "isrunning",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.BOOL,
            RO, COREGROUP, RO,
            "Boolean value to determine if all cores/threads in the group are running (True) or not (False).  Read-Only\n" +
            "  Options: \n" +
            "    None.\n\n" +

            "  Usage:\n" +
            "    >>> itp.groups[0].cv.isrunning\n" +
            "    [AMT_M0_C0_T0] True\n" +
            "    [AMT_M0_C1_T0] True\n" +
            "    [AMT_M1_C0_T0] True\n" +
            "    [AMT_M1_C1_T0] True\n"
             ),

        new ControlVariableDefinition(
            "ishalted",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.BOOL,
            RO, COREGROUP, RO,
            "Boolean value to determine if all cores/threads in the group are halted (True) or not (False).  Read-Only\n" +
            "  Options: \n" +
            "    None.\n\n" +

            "  Usage:\n" +
            "    >>> itp.groups[0].cv.ishalted\n" +
            "    [AMT_M0_C0_T0] False\n" +
            "    [AMT_M0_C1_T0] False\n" +
            "    [AMT_M1_C0_T0] False\n" +
            "    [AMT_M1_C1_T0] False\n"
            ),

        new ControlVariableDefinition(
            "targpower",
            ControlVariableDefinition.ValueKind.BOOL,
            ControlVariableDefinition.ValueKind.BOOL,
            RO, COREGROUP, RO,
            "Display the status of target system power.  Read-only\n" +
            "  Options: \n" +
            "    None.\n\n" +

            "  Remarks:\n" +
            "    This read-only variable returns the state of power good in the current core group \n" +
            "    by polling the power good signal from the current JTAG chain.\n\n" +

            "  Usage:\n" +
            "    >>> itp.groups[0].cv.targpower\n" +
            "    True\n"
            ),

        new ControlVariableDefinition(
            "coregroups",
            ControlVariableDefinition.ValueKind.STRING,
            ControlVariableDefinition.ValueKind.STRING,
            RW, NONE, RO,
            "Display or change the coregroups used for 'global context' commands.\n" +
            "  Options: \n" +
            "    'default'  (use highest priority coregroup available; this option cannot be\n" +
            "                combined with other options)\n" +
            "    varied (depending on platform selected; please use the coregroup name\n" +
            "                strings associated with the coregroups defined by examining\n" +
            "                GroupDeviceRoot or 'itp.groups' from the CLI)\n\n" +

            "  Remarks:\n" +
            "    On platforms where Heterogeneous Core Support (HCS) is enabled, this\n" +
            "    control variable will be used to specify which cores and threads the user\n" +
            "    desires to target with 'global context' commands.  'Global context'\n" +
            "    commands refers to those such as 'itp.halt()', as opposed to 'core\n" +
            "    context', 'thread context', or 'group context' commands such as\n" +
            "    'itp.cores[0].halt()', 'itp.threads[0].halt()', and 'itp.groups[0].halt()'.\n\n" +

            "    Please note that this control variable does not guarantee the desired\n" +
            "    coregroups will be targeted by the 'global context' commands.  Only\n" +
            "    coregroups that are 'active' are targeted.  'active' groups are those\n" +
            "    that have at least one enabled thread and have been specified by the user.\n" +
            "    To determine which coregroups are 'active', please refer to the read-only\n" +
            "    'coregroupsactive' control variable\n\n" +

            "  Usage:\n" +
            "    >>? itp.groups\n" +
            "    [<NodeCoreGroup: GPC      (4 cores, 4 threads, 1 devicetype:  'CHT_AMT')>,\n" +
            "    <NodeCoreGroup: GT       (1 core,  1 thread,  1 devicetype:  'CHT_GEN_GT_1_GUC')>,\n" +
            "    <NodeCoreGroup: ISH      (1 core,  1 thread,  1 devicetype:  'CHT_ISH_LMT')>]\n" +
            "    >>? itp.cv.coregroups\n" +
            "    default\n" +
            "    >>? itp.halt()\n" +
            "    [AMT_M0_C0_T0]  Halt Command break at 0xF000:000000000000FFF0\n" +
            "    [AMT_M0_C1_T0]  Halt Command break at 0xF000:000000000000FFF0\n" +
            "    [AMT_M1_C0_T0]  Halt Command break at 0xF000:000000000000FFF0\n" +
            "    [AMT_M1_C1_T0]  Halt Command break at 0xF000:000000000000FFF0\n" +
            "    >>> itp.status()\n" +
            "    Status for       : AMT_M0_C0_T0\n" +
            "    Processor      : Halted\n" +
            "    Processor mode : Real, Legacy\n" +
            "    Status for       : AMT_M0_C1_T0\n" +
            "    Processor      : Halted\n" +
            "    Processor mode : Real, Legacy\n" +
            "    Status for       : AMT_M1_C0_T0\n" +
            "    Processor      : Halted\n" +
            "    Processor mode : Real, Legacy\n" +
            "    Status for       : AMT_M1_C1_T0\n" +
            "    Processor      : Halted\n" +
            "    Processor mode : Real, Legacy\n" +
            "    Status for       : CHT_ISH_LMT_C0_T0\n" +
            "    Processor      : Running\n" +
            "    Processor mode : Unavailable while running\n" +
            "    Status for       : CHT_GEN_GT_1_GUC_C0_T0\n" +
            "    Processor      : Running\n" +
            "    Processor mode : Unavailable while running\n" +
            "    >>> itp.go()\n" +
            "    >>? itp.cv.coregroups='GT'\n" +
            "    >>? itp.halt()\n" +
            "    [CHT_GEN_GT_1_GUC_C0_T0]  Halt Command break at 0xF000:000000000000FFF0\n" +
            "    >>> itp.status()\n" +
            "    Status for       : AMT_M0_C0_T0\n" +
            "    Processor      : Running\n" +
            "    Processor mode : Unavailable while running\n" +
            "    Status for       : AMT_M0_C1_T0\n" +
            "    Processor      : Running\n" +
            "    Processor mode : Unavailable while running\n" +
            "    Status for       : AMT_M1_C0_T0\n" +
            "    Processor      : Running\n" +
            "    Processor mode : Unavailable while running\n" +
            "    Status for       : AMT_M1_C1_T0\n" +
            "    Processor      : Running\n" +
            "    Processor mode : Unavailable while running\n" +
            "    Status for       : CHT_ISH_LMT_C0_T0\n" +
            "    Processor      : Running\n" +
            "    Processor mode : Unavailable while running\n" +
            "    Status for       : CHT_GEN_GT_1_GUC_C0_T0\n" +
            "    Processor      : Halted\n" +
            "    Processor mode : Real"
            ),

        new ControlVariableDefinition(
            "coregroupsactive",
            ControlVariableDefinition.ValueKind.STRING,
            ControlVariableDefinition.ValueKind.STRING,
            RO, NONE, RO,
            "Display the coregroups actually in use (please also refer to 'coregroups')\n" +
            "  Options: \n" +
            "    None\n\n" +

            "  Remarks:\n" +
            "    This is a read-only reflection of the 'coregroups' control variable, and\n" +
            "    will display the names of the coregroups among those specified that are\n" +
            "    'active'.  The 'active' coregroups are those whose cores and threads\n" +
            "    will actually be used in 'global context' commands because they are\n" +
            "    available (i.e. in the device list) and have been specified by the user.\n\n" +

            "    When 'coregroups' is set to the special value of 'default', the active\n" +
            "    coregroup name defined in the platform support tables will be displayed\n" +
            "    instead (e.g. 'GPC' instead of 'default').\n\n" +

            "    Any coregroup name explicitly specified using 'coregroups' that is not\n" +
            "    available due to target system state (e.g. certain devices are not enabled)\n" +
            "    will not be displayed by 'coregroupsactive'.  If no coregroups specified by\n" +
            "    'coregroups' are available, then an empty string is returned and a warning\n" +
            "    'message event is published.\n\n" +

            "    Explicit 'coregroup' name strings can be found by examining GroupDeviceRoot\n" + 
            "    or 'itp.groups' from the CLI)\n" +
            " \n  Usage:\n" +
            "     >>? itp.groups\n" +
            "    [<NodeCoreGroup: GPC      (4 cores, 4 threads, 1 devicetype:  'CHT_AMT')>,\n" +
            "    <NodeCoreGroup: GT       (1 core,  1 thread,  1 devicetype:  'CHT_GEN_GT_1_GUC')>,\n" +
            "    <NodeCoreGroup: ISH      (1 core,  1 thread,  1 devicetype:  'CHT_ISH_LMT')>]\n" +
            "    >>? itp.cv.coregroups\n" +
            "    default\n" +
            "    >>> itp.cv.coregroupsactive\n" +
            "    GPC\n"
            ),
        };

        #endregion

        #region Public Methods

        /// <summary>
        /// Working list that backs the Variables property. It is filled and sorted in the
        /// constructor. It is protected, so a derived class can add or remove definitions. Anything
        /// added in a derived constructor body arrives after the base constructor has already
        /// sorted the list. Such entries stay in insertion order unless the list is sorted again.
        /// The field initializer runs before the constructor body, so the list already exists,
        /// empty, when AddRange is called.
        /// </summary>
        protected List<ControlVariableDefinition> _definitions = new List<ControlVariableDefinition>();

        /// <summary>
        /// Default constructor for the DalCommands namespace control variables.  Populates the _definitions
        /// list with the _variables array and then sorts the list.
        /// </summary>
        public ControlVariables()
        {
            // Appends every table entry in array order, with no filtering or merging. The
            // duplicate names, such as the two isrunning entries, therefore both end up in the
            // list. For example, the table's three duplicated names produce six list entries, not
            // three.
            _definitions.AddRange( _variables);
            // Sorts with the default comparer for ControlVariableDefinition, so the order comes
            // entirely from that type's own comparison. If the type offered no default comparison,
            // this call would throw InvalidOperationException and construction would fail.
            // List.Sort is not stable. If the comparison treats the two entries of a duplicated
            // name as equal, their relative order after this call is not guaranteed, so callers
            // should not rely on which one comes first.
            _definitions.Sort();
        }
        /// <summary>
        /// Returns an array of control variable definitions.
        /// </summary>
        public ControlVariableDefinition[] Variables
        {
            // The getter reads the list fresh on each access. It therefore reflects any later
            // changes a derived class makes to the list, and nothing is cached between reads.
            get
            {
                // ToArray builds a new array on every call. Replacing or reordering slots in the
                // returned array cannot change the list or what later callers see. If the list
                // were empty, an empty array would come back rather than null. The array follows
                // the list's current order, which is the sorted order only for entries present
                // when the constructor ran.
                return _definitions.ToArray();
            }
        }
        #endregion
    }
}
