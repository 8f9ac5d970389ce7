/*
 * Implements the general debugger commands of IGeneralCommands against a target reached through an
 * ICmdLibControl: register bit fields, CPUID, I/O ports, MSRs, memory reads, writes, dumps and
 * file transfers, pins, pin polling, power-good pulsing, resets, TAP ID codes, status and waiting.
 * Many commands follow the same path: validate arguments, get IJobService from the control's
 * service broker, create a job, add steps through a builder bound to the job's Main section,
 * execute it on a thread, device or debug port, and read named results from the returned state.
 * Memory transfers run in chunks and share the control's IsOperationCanceled flag, which Memblock
 * and Memload clear before their loops and again when they finish. Pin, polling, reset and power
 * commands work on debug port nodes through IServiceTargetTopology rather than through state
 * reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using log4net;

using Intel.DAL.Builders;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.MemAddr;
using Intel.DAL.Services.RegBus;
using Intel.DAL.Services.ExecutionControl;
using Intel.DAL.Services.ExpressionEvaluator;
using Intel.DAL.Services.PreScan;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.TargetState;
using Intel.DAL.Services.Calibration;
using Intel.DAL.Services.SoftwareDebug;
using Intel.DAL.Services.BreakManager;
using Intel.DAL.Services.ArchReg;
using Intel.DAL.Services.TapCmdReg;
using Intel.DAL.Services.RunControlManager;
using Intel.DAL.Services.DfxHooks;

using Intel.DAL.Services.CommandsLibrary;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.CommandsLibrary.Private.DalAccess;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    /// <summary>
    /// Command object that every call routes through one ICmdLibControl. Deriving from
    /// MarshalByRefObject lets callers in another application domain use it through a proxy instead
    /// of a copy.
    /// </summary>
    public class DalGeneralCommands : MarshalByRefObject, IGeneralCommands
    {
        #region constants

            #region Memory blocks
                /// <summary>
                /// Not a hard limit: _CheckMemAccessLimit only publishes a warning when a request
                /// exceeds this many bytes. For example, 300,000 elements of 4 bytes is 1,200,000
                /// bytes, which is over 1,048,576, so a warning is published but the access still
                /// runs.
                /// </summary>
                private const UInt64 MAX_MEMORY_ACCESS_SIZE = (UInt64)(1024 * 1024);
                private const UInt32 MAX_DATA_ELEMENT_SIZE = 8;
                /// <summary>
                /// Largest piece read per Memblock iteration and written per Memload iteration.
                /// 1,048,576 divides evenly by 1, 2, 4 and 8, so a full chunk never splits a data
                /// element.
                /// </summary>
                private const int MAX_MEMORY_CHUNK_SIZE = 1024 * 1024; // max memory chunk size
            #endregion

            #region memsave
                /// <summary>
                /// Memsave passes this as the data size; zero makes Memblock use byte reads, and
                /// _CheckMemAccessLimit counts zero as one byte per element.
                /// </summary>
                private const UInt32 MEMSAVE_DATA_SIZE = 0;
            #endregion
        #endregion

        #region protected values
        /// <summary>
        /// Every target access in this class goes through this object. Some paths also cast it to
        /// DalControl, ICommandSets or IServiceCommandsLibrary with 'as' or a direct cast, so those
        /// commands expect the passed object to implement those types as well.
        /// </summary>
        protected ICmdLibControl _control;
        #endregion protected values

        #region private members
        /// <summary>
        /// One log4net logger for the class; debug traces are written on entry and exit of most
        /// commands.
        /// </summary>
        private readonly ILog _log = LogManager.GetLogger(typeof(DalGeneralCommands));
        #endregion private members

        /// <summary>
        /// Stores the control without checking it; a null control only shows up when a command
        /// first touches _control.
        /// </summary>
        public DalGeneralCommands(ICmdLibControl control)
        {
            // Nothing else is initialised here; every command looks up the services it needs per
            // call.
            this._control = control;
        }

        #region Private Methods

            #region Utility Functions
                /// <summary>
                /// Reads the register by its full dotted path on the given thread and renders it
                /// with a width chosen from the definition's BitSize, always with the prefix. The
                /// definition decides the width even though the value comes from the thread.
                /// </summary>
                private string _GetFormattedRegisterValue(LNodeThread thread, string registerName, RegisterDefinition regDef)
                {
                    _log.DebugFormat("_GetFormattedRegisterValue(thread = '{0}', registerName = '{1}', regDef = '{2}') in",
                                     thread.Name, registerName, regDef.Name);
                    BitData regValue = _control.GetRegister(thread, registerName);
                    string value = _FormatAsHexString(regDef, regValue);
                    _log.DebugFormat("_GetFormattedRegisterValue() out: '{0}'", value);
                    return value;
                }
                /// <summary>
                /// Picks the zero-padded hex width from the definition's BitSize, not from the
                /// value, so a 12-bit register holding 0xabc falls in the 9–16 range and prints as
                /// "0x0abc". Sizes 0 to 4 print one digit; sizes above 64 bits cannot go through
                /// ToUInt64 and use the else branch.
                /// </summary>
                private static string _FormatAsHexString(RegisterDefinition regDef, BitData value, bool withPrefix)
                {
                    string v = String.Empty;
                    string s = (withPrefix) ? "0x" : "";
                    uint bitsize = regDef.BitSize;
                    if ((bitsize > 32) && (bitsize <= 64))
                    {
                        v = string.Format("{0}{1:x16}", s, value.ToUInt64());
                    }
                    else if ((bitsize > 16) && (bitsize <= 32))
                    {
                        v = string.Format("{0}{1:x8}", s, value.ToUInt64());
                    }
                    else if ((bitsize > 8) && (bitsize <= 16))
                    {
                        v = string.Format("{0}{1:x4}", s, value.ToUInt64());
                    }
                    else if ((bitsize > 4) && (bitsize <= 8))
                    {
                        v = string.Format("{0}{1:x2}", s, value.ToUInt64());
                    }
                    else if (bitsize <= 4)
                    {
                        v = string.Format("{0}{1:x1}", s, value.ToUInt64());
                    }
                    else
                    {
                        // Registers wider than 64 bits are rendered by BitData.ToHex; when no
                        // prefix is wanted the first two characters of that text are cut off.
                        v = value.ToHex();
                        if (!withPrefix)
                        {
                            v = v.Substring(2); // remove the first two characters
                        }
                    }
                    return v;
                }
                /// <summary>
                /// Extracts the field at offset with bitSize bits before formatting, while the
                /// width still comes from regDef; PrintRegs passes the field's own definition so
                /// the two agree.
                /// </summary>
                private static string _FormatAsHexString(RegisterDefinition regDef, BitData value, uint offset, uint bitSize, bool withPrefix)
                {
                    return _FormatAsHexString(regDef, (BitData)value.Read((int)offset, (int)bitSize), withPrefix);
                }
                /// <summary>
                /// Convenience form that always includes the prefix; used by
                /// _GetFormattedRegisterValue.
                /// </summary>
                private static string _FormatAsHexString(RegisterDefinition regDef, BitData value)
                {
                    return _FormatAsHexString(regDef, value, true);
                }
                /// <summary>
                /// Produces one "path = value" line for the register and then, depth first, one for
                /// each component, each prefixed with its parent path. For a register "a" with
                /// component "b" that has component "c", the lines are "a", "a.b" and "a.b.c".
                /// Every line costs one register read on the thread.
                /// </summary>
                private string _FormatRegisterValue(LNodeThread thread, RegisterDefinition regDef, string parentName)
                {
                    _log.DebugFormat("_FormatRegisterValue(thread = '{0}', regDef = {1}, parentName = {2}) in",
                                     thread.Name, regDef.Name, ((parentName != null) ? parentName : "<null>"));
                    string topname = regDef.Name;
                    // A null or empty parent means this is the top of the tree, so the name is
                    // used alone.
                    if (!string.IsNullOrEmpty(parentName))
                    {
                        topname = parentName + "." + topname;
                    }
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("{0} = {1}{2}", topname, _GetFormattedRegisterValue(thread, topname, regDef), Environment.NewLine);
                    // Recursion passes the full path built so far, so nested components are read
                    // by their complete dotted names.
                    foreach (RegisterDefinition item in regDef.Components)
                    {
                        string sValue = _FormatRegisterValue(thread, item, topname);
                        sb.AppendFormat("{0}", sValue);
                    }
                    string value = sb.ToString();
                    _log.DebugFormat("_FormatRegisterValue() out:{0}{1}", Environment.NewLine, value);
                    return value;
                }
                /// <summary>
                /// Checks that the whole access fits in the 16-bit I/O port space: the top allowed
                /// port leaves room for the access width. With WIDTH_16 the limit is 0xfffe, so a
                /// two-byte access at 0xfffe touches 0xfffe and 0xffff, while 0xffff is rejected.
                /// </summary>
                private void _VerifyPortRange(UInt32 portNumber, EAccessWidth accessWidth)
                {
                    UInt32 maxPortNumber;
                    switch (accessWidth)
                    {
                        case EAccessWidth.WIDTH_8:
                            maxPortNumber = 0xffff;
                            break;
                        case EAccessWidth.WIDTH_16:
                            maxPortNumber = 0xfffe;
                            break;
                        case EAccessWidth.WIDTH_32:
                            maxPortNumber = 0xfffc;
                            break;
                        default:
                            maxPortNumber = 0;
                            break;
                    }
                    // Zero is used as the marker for a width with no entry in the switch, so the
                    // error names the width rather than the port.
                    if (maxPortNumber == 0)
                    {
                        throw new CommandsErrorException(string.Format("Unsupported accessWidth value: {0}", accessWidth));
                    }
                    if (portNumber > maxPortNumber)
                    {
                        throw new ArgumentOutOfRangeException("portNumber", string.Format("port number for access width {0} must be in the range 0x0000 to {1}.",
                                                                            accessWidth, maxPortNumber));
                    }
                }
                /// <summary>
                /// Builds a one-step job that reads the port with the given width, runs it on the
                /// thread, and returns the result stored under the state name "io". The port is
                /// validated before any job is created.
                /// </summary>
                private BitData _IORead(LNodeThread thread, uint portNumber, EAccessWidth accessWidth)
                {
                    _log.DebugFormat("_IORead(thread = '{0}', portnumber = {1}, accessWidth = {2}) in", thread.Name, portNumber, accessWidth);
                    _VerifyPortRange(portNumber, accessWidth);

                    IJobService svc = _control.ServiceBroker.GetService<IJobService>();
                    IJob job = svc.CreateJob(string.Format("IOReadJob - {0}", accessWidth));
                    IBuilderMemAddr builder = svc.GetBuilder<IBuilderMemAddr>(job.Main);
                    builder.IORead(portNumber, accessWidth);
                    IStateNav data = _control.ExecuteJob(job, thread);
                    // The cast expects the state node to hold a BitData; the width of the returned
                    // value depends on the job, not on this method.
                    BitData value = (BitData)data.Read("io");
                    _log.DebugFormat("_IORead() out: data = {0}", value);
                    return value;
                }
                /// <summary>
                /// Write counterpart of _IORead: validate, build a one-step job, and execute it
                /// without reading data back.
                /// </summary>
                private void _IOWrite(LNodeThread thread, uint portNumber, EAccessWidth accessWidth, uint newValue)
                {
                    _VerifyPortRange(portNumber, accessWidth);

                    IJobService svc = _control.ServiceBroker.GetService<IJobService>();
                    IJob job = svc.CreateJob("IODPortWriteJob");
                    IBuilderMemAddr builder = svc.GetBuilder<IBuilderMemAddr>(job.Main);
                    // The value is wrapped as 32 bits for every width; the access width passed to
                    // IOWrite decides how many bytes reach the port.
                    BitData data = new BitData(32, newValue);
                    builder.IOWrite(portNumber, accessWidth, data);
                    _control.ExecuteJobNoData(job, thread);
                }
                /// <summary>
                /// Private helper function to set *min-state:level* for current min-state save level if the target is halted.
                /// </summary>
                /// <param name="nodeThread">The target thread whose current min-state save level to set.</param>
                /// <param name="value">The new current min-state save level.</param>
                private void _SetMinStateLevelCurrent(LNodeThread nodeThread, object value)
                {
                    // live variable 'min-state:level' can only be set when the target is halted. Because we're not about to resume it, we're only setting it when its halted.
                    if (nodeThread.GetService<IServiceExecutionControl>().ExecutionState == EExecutionState.HALTED)
                    {
                        _log.DebugFormat("Calling SaveMinState from DalGeneralCommands._SetMinStateLevelCurrent: value = " + value);
                        // Uses the thread's own job service rather than the broker's, and runs a
                        // SaveMinState job with the requested level; when the thread is not halted
                        // nothing is sent and no error is raised.
                        IJobService svc = nodeThread.GetService<IJobService>();
                        IJob execJob = svc.CreateJob("SaveMinState");
                        IBuilderExecutionControl exec = svc.GetBuilder<IBuilderExecutionControl>(execJob.Main);
                        // The value must be a string (or null); any other object type makes this
                        // cast throw InvalidCastException.
                        exec.SaveMinState((string)value);
                        _control.ExecuteJobNoData(execJob, nodeThread);
                    }
                }
            #endregion Utility Functions

        #region Bits
            /// <summary>
            /// Reads a portion of the specified register as an unsigned integer.
            /// </summary>
            /// <param name="thread">The thread to target.</param>
            /// <param name="register">The register to export</param>
            /// <param name="offset">The bit offset to read from.</param>
            /// <param name="size">The number of bits to get.</param>
            /// <returns>The value in the register.</returns>
            public virtual BitData Bits(LNodeThread thread, string register, UInt32 offset, UInt32 size)
            {
                // Validates in order: thread, register existence, offset, then offset plus size.
                // An unknown register is detected by the returned definition having an empty name
                // rather than by null.
                if (thread == null) { throw new ArgumentNullException("thread"); }
                RegisterDefinition regDef = _control.GetRegisterDefinition(register);
                if (string.IsNullOrEmpty(regDef.Name))
                {
                    throw new CommandsErrorException(string.Format("Register '{0}' does not exist.", register));
                }
                // An offset equal to BitSize passes this check; with size 0 it also passes the
                // next one. For a 16-bit register, offset 4 size 8 gives 12 and is accepted,
                // offset 10 size 8 gives 18 and is rejected.
                if (offset > regDef.BitSize)
                {
                    throw new CommandsErrorException(string.Format("offset '{0}' is too big for register '{1}' ({2} bits).",
                                                                    offset, register, regDef.BitSize));
                }
                if ((offset + size) > regDef.BitSize)
                {
                    throw new CommandsErrorException(string.Format("offset + size ({0}+{1}) is too big for register '{2}' ({3} bits)",
                                                                    offset, size, register, regDef.BitSize));
                }
                // Reads the whole register from the thread, then returns only the requested field,
                // shifted down to bit 0.
                return (BitData)_control.GetRegister(thread, register).Read((int)offset, (int)size);
            }

            /// <summary>
            /// Updates the value of the specified field in the register with the specified value.
            /// </summary>
            /// <param name="thread">The thread to target.</param>
            /// <param name="register">The register to export</param>
            /// <param name="offset">The bit offset to change.</param>
            /// <param name="size">The number of bits to change.</param>
            /// <param name="newValue">The value to load into the register.  The lower bit is copied to the LSB of the register.</param>
            public virtual void Bits(LNodeThread thread, string register, UInt32 offset, UInt32 size, UInt64 newValue)
            {
                // Read-modify-write: the same checks as the read form, then the whole register is
                // read, the field replaced and the whole register written back.
                if (thread == null) { throw new ArgumentNullException("thread"); }
                RegisterDefinition regDef = _control.GetRegisterDefinition(register);
                if (string.IsNullOrEmpty(regDef.Name))
                {   // Invalid register access
                    throw new CommandsErrorException(string.Format("Register '{0}' does not exist.", register));
                }
                if (offset > regDef.BitSize)
                {   // Invalid offset
                    throw new CommandsErrorException(string.Format("offset '{0}' is too big for register '{1}' ({2} bits).",
                                                                    offset, register, regDef.BitSize));
                }
                if ((offset + size) > regDef.BitSize)
                {   // Invalid offset/size combination
                    throw new CommandsErrorException(string.Format("offset + size ({0}+{1}) is too big for register '{2}' ({3} bits)",
                                                                    offset, size, register, regDef.BitSize));
                }

                // Actual functional code
                BitData regValue = _control.GetRegister(thread, register);
                // Deposit only changes the BitData copy; nothing reaches the target until
                // SetRegister, so other bits of the register are written back with the values just
                // read.
                regValue.Deposit((int)offset, (int)size, newValue);
                _control.SetRegister(thread, register, regValue);
            }

            /// <summary>
            /// Updates the value of the specified field in the register with the specified value.
            /// </summary>
            /// <param name="thread">The thread to target.</param>
            /// <param name="register">The register to export</param>
            /// <param name="offset">The bit offset to change.</param>
            /// <param name="size">The number of bits to change.</param>
            /// <param name="newValue">The value to load into the register.  The lower bit is copied to the LSB of the register.</param>
            public virtual void Bits(LNodeThread thread, string register, UInt32 offset, UInt32 size, BitData newValue)
            {
                // Converts through ToUInt64 and reuses the UInt64 form, so all checks and the
                // read-modify-write are shared.
                Bits(thread, register, offset, size, newValue.ToUInt64());
            }
            /// <summary>
            /// Returns the specified field from the value specified
            /// </summary>
            /// <param name="value">The value to use</param>
            /// <param name="offset">The bit offset to read.</param>
            /// <param name="size">The number of bits to read.</param>
            /// <returns>The value of the specified field.</returns>
            public virtual BitData Bits(UInt64 value, uint offset, uint size)
            {
                // Works on a 64-bit copy of value with no target access and no range checks here;
                // out-of-range offset or size is left to BitData.Read.
                return (BitData)new BitData(64, value).Read((int)offset, (int)size);
            }
            /// <summary>
            /// Returns the specified field from the value specified
            /// </summary>
            /// <param name="value">The value to use</param>
            /// <param name="offset">The bit offset to read.</param>
            /// <param name="size">The number of bits to read.</param>
            /// <returns>The value of the specified field.</returns>
            public virtual BitData Bits(BitData value, uint offset, uint size)
            {
                // Pure extraction from an existing BitData; the source is not modified.
                if (value == null) { throw new ArgumentNullException("value"); }
                return (BitData)value.Read((int)offset, (int)size);
            }
            /// <summary>
            /// Updates the value of the specified field in a BitData value.
            /// </summary>
            /// <param name="value">The value to modify</param>
            /// <param name="offset">The bit offset to change.</param>
            /// <param name="size">The number of bits to change.</param>
            /// <param name="newValue">The value to load into the register.  The lower bit is copied to the LSB of the register.</param>
            /// <returns>The updated source value.</returns>
            public BitData Bits(UInt64 value, UInt32 offset, UInt32 size, UInt64 newValue)
            {
                // Returns a new 64-bit value and leaves the input untouched. For example value
                // 0xff00, offset 4, size 4, newValue 0x3 gives 0xff30: bits 4–7 become 3.
                BitData d1 = new BitData(64, value);
                d1.Write(new BitData(64, newValue), (int)offset, (int)size);
                return d1;
            }
            /// <summary>
            /// Updates the value of the specified field in a BitData value.
            /// </summary>
            /// <param name="value">The value to modify</param>
            /// <param name="offset">The bit offset to change.</param>
            /// <param name="size">The number of bits to change.</param>
            /// <param name="newValue">The value to load into the register.  The lower bit is copied to the LSB of the register.</param>
            public void Bits(BitData value, UInt32 offset, UInt32 size, UInt64 newValue)
            {
                if (value == null) { throw new ArgumentNullException("value"); }
                // Unlike the UInt64 form, this one changes the caller's BitData in place and
                // returns nothing.
                value.Write(new BitData(64, newValue), (int)offset, (int)size);
            }
            /// <summary>
            /// Updates the value of the specified field in a BitData value.
            /// </summary>
            /// <param name="value">The value to modify</param>
            /// <param name="offset">The bit offset to change.</param>
            /// <param name="size">The number of bits to change.</param>
            /// <param name="newValue">The value to load into the register.  The lower bit is copied to the LSB of the register.</param>
            public void Bits(BitData value, UInt32 offset, UInt32 size, BitData newValue)
            {
                // Both values must be present; the low size bits of newValue are written into
                // value starting at offset.
                if (value == null) { throw new ArgumentNullException("value"); }
                if (newValue == null) { throw new ArgumentNullException("newValue"); }
                value.Write(newValue, (int)offset, (int)size);
            }
        #endregion Bits

        #region CPUID
            /// <summary>
            /// Runs CPUID on the target by sending instructions through the probe-register builder
            /// and returns the captured data register as 32 bits. Null eax and ecx fall back to 1
            /// and 0. The min-state level is set to "archreg" first, which only takes effect on a
            /// halted thread.
            /// </summary>
            private BitData _Cpuid(LNodeThread thread, string dataRegister, uint? initialEax, uint? initialEcx)
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("_Cpuid(thread = '{0}', dataRegister = '{1}', initialEax = {2}, initialEcx = {3}) in",
                                     thread.Name, dataRegister, ((initialEax != null) ? initialEax.Value.ToString() : "<null>"),
                                     ((initialEcx != null) ? initialEcx.Value.ToString() : "<null>"));
                }
                // Defaults: leaf 1 and subleaf 0 when the caller gives no values.
                uint eax = (initialEax != null) ? initialEax.Value : 1;
                uint ecx = (initialEcx != null) ? initialEcx.Value : 0;
                // The following operation can only happen when the target is halted
                _SetMinStateLevelCurrent(thread, "archreg");
                // The instruction list loads eax and ecx with the formatted values, executes
                // cpuid, optionally copies the chosen result register into eax, then appends a
                // fixed ecx load and rdmsr.
                List<string> probeRegInstructions = new List<string>();
                probeRegInstructions.Add(string.Format("mov eax, 0x{0:x}", eax));
                probeRegInstructions.Add(string.Format("mov ecx, 0x{0:x}", ecx));
                probeRegInstructions.Add("cpuid");
                // Null or empty dataRegister adds no copy, which is how Cpuid_eax asks for the eax
                // result.
                if (!string.IsNullOrEmpty(dataRegister))
                {
                    probeRegInstructions.Add(string.Format("mov eax, {0}", dataRegister));
                }
                probeRegInstructions.Add("mov ecx, 0x71");
                probeRegInstructions.Add("rdmsr");
                // The instruction listing is only built when debug logging is on, to avoid string
                // work on every CPUID call.
                if (_log.IsDebugEnabled)
                {
                    StringBuilder instructionsBuffer = new StringBuilder();
                    foreach (string item in probeRegInstructions)
                    {
                        instructionsBuffer.AppendFormat("{0}{1}", item, Environment.NewLine);
                    }
                    _log.DebugFormat("_Cpuid() instructions:{0}{1}", Environment.NewLine, instructionsBuffer);
                }
                IJobService svc = _control.ServiceBroker.GetService<IJobService>();
                IJob job = svc.CreateJob("ReadCpuidJob");
                IBuilderProbeReg builder = svc.GetBuilder<IBuilderProbeReg>(job.Main);
                // Threads tagged "x86" get one WritePIR and SubmitPIR pair per instruction, in
                // list order; other threads receive the whole list in one SubmitPIRs call.
                if (thread.HasTag("x86"))
                {
                    // using PIR to execute the cpuid instruction
                    foreach (string instruction in probeRegInstructions)
                    {
                        builder.WritePIR(instruction);
                        builder.SubmitPIR();
                    }
                }
                else
                {
                    builder.SubmitPIRs(probeRegInstructions);
                }
                // The PDR read is queued after the instructions in the same job, so it captures
                // what they leave behind.
                builder.ReadPDR();
                IStateNav data = _control.ExecuteJob(job, thread);
                BitData value = (BitData)data.Read("PDR");
                // A missing PDR result is returned as null; otherwise only the low 32 bits are
                // kept, whatever width the PDR came back with.
                if (value != null)
                {
                    value = new BitData(32, value.Extract32(0));    // force the size to be 32 bits
                }
                _log.DebugFormat("_Cpuid() out: data = {0}", value);
                return value;
            }
            /// <summary>
            /// Returns the configuration data provided by executing the CPUID instruction with the EAX register set to 0x01.
            /// </summary>
            public virtual BitData Cpuid_eax(LNodeThread thread)
            {
                // Same as calling the eax/ecx overload with eax 1 and no ecx, so ecx defaults to 0
                // inside _Cpuid.
                if (thread == null) { throw new ArgumentNullException("thread"); }
                _log.DebugFormat("Cpuid_eax(thread = '{0}') in", thread.Name);
                BitData value = _Cpuid(thread, null, 1, null);
                _log.DebugFormat("Cpuid_eax() out: value = {0}", value);
                return value;
            }
            /// <summary>
            /// Explicit leaf; a null ecx still becomes 0. Logging formats a null ecx as
            /// "&lt;null&gt;" because it is nullable.
            /// </summary>
            public virtual BitData Cpuid_eax(LNodeThread thread, UInt32 eax, UInt32? ecx)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                _log.DebugFormat("Cpuid_eax(thread = '{0}', eax = {1}, ecx = {2}) in",
                                 thread.Name, eax,
                                 ((ecx != null) ? ecx.Value.ToString() : "<null>"));
                BitData value = _Cpuid(thread, null, eax, ecx);
                _log.DebugFormat("Cpuid_eax() out: value = {0}", value);
                return value;
            }
            /// <summary>
            /// Returns the configuration data provided by executing the CPUID instruction with the EAX register set to 0x01.
            /// </summary>
            public virtual BitData Cpuid_ebx(LNodeThread thread)
            {
                // Passes null for eax, which _Cpuid turns into 1, and asks for ebx to be copied
                // into eax before the capture.
                if (thread == null) { throw new ArgumentNullException("thread"); }
                _log.DebugFormat("Cpuid_ebx(thread = '{0}') in", thread.Name);
                BitData value = _Cpuid(thread, "ebx", null, null);
                _log.DebugFormat("Cpuid_ebx() out: value = {0}", value);
                return value;
            }
            /// <summary>
            /// Same as the eax form with an explicit leaf and optional subleaf, but the ebx result
            /// is copied before capture.
            /// </summary>
            public virtual BitData Cpuid_ebx(LNodeThread thread, UInt32 eax, UInt32? ecx)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                _log.DebugFormat("Cpuid_ebx(thread = '{0}', eax = {1}, ecx = {2}) in",
                                 thread.Name, eax,
                                 ((ecx != null) ? ecx.Value.ToString() : "<null>"));
                BitData value = _Cpuid(thread, "ebx", eax, ecx);
                _log.DebugFormat("Cpuid_ebx() out: value = {0}", value);
                return value;
            }
            /// <summary>
            /// Returns the configuration data provided by executing the CPUID instruction with the EAX register set to 0x01.
            /// </summary>
            public virtual BitData Cpuid_ecx(LNodeThread thread)
            {
                // Default leaf 1 with ecx as the copied result register; the ecx input still
                // starts at 0.
                if (thread == null) { throw new ArgumentNullException("thread"); }
                _log.DebugFormat("Cpuid_ecx(thread = '{0}') in", thread.Name);
                BitData value = _Cpuid(thread, "ecx", null, null);
                _log.DebugFormat("Cpuid_ecx() out: value = {0}", value);
                return value;
            }
            /// <summary>
            /// The ecx argument is the CPUID subleaf loaded before cpuid; the ecx result is then
            /// copied out.
            /// </summary>
            public virtual BitData Cpuid_ecx(LNodeThread thread, UInt32 eax, UInt32? ecx)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                _log.DebugFormat("Cpuid_ecx(thread = '{0}', eax = {1}, ecx = {2}) in",
                                 thread.Name, eax,
                                 ((ecx != null) ? ecx.Value.ToString() : "<null>"));
                BitData value = _Cpuid(thread, "ecx", eax, ecx);
                _log.DebugFormat("Cpuid_ecx() out: value = {0}", value);
                return value;
            }
            /// <summary>
            /// Returns the configuration data provided by executing the CPUID instruction with the EAX register set to 0x01.
            /// </summary>
            public virtual BitData Cpuid_edx(LNodeThread thread)
            {
                // Default leaf 1, copying the edx result for capture.
                if (thread == null) { throw new ArgumentNullException("thread"); }
                _log.DebugFormat("Cpuid_edx(thread = '{0}') in", thread.Name);
                BitData value = _Cpuid(thread, "edx", null, null);
                _log.DebugFormat("Cpuid_edx() out: value = {0}", value);
                return value;
            }
            /// <summary>
            /// Explicit leaf and optional subleaf, copying the edx result.
            /// </summary>
            public virtual BitData Cpuid_edx(LNodeThread thread, UInt32 eax, UInt32? ecx)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                _log.DebugFormat("Cpuid_edx(thread = '{0}', eax = {1}, ecx = {2}) in",
                                 thread.Name, eax,
                                 ((ecx != null) ? ecx.Value.ToString() : "<null>"));
                BitData value = _Cpuid(thread, "edx", eax, ecx);
                _log.DebugFormat("Cpuid_edx() out: value = {0}", value);
                return value;
            }
        #endregion CPUID

        #region Dport
            /// <summary>
            /// 32-bit I/O read; the port must be at most 0xfffc.
            /// </summary>
            public virtual BitData Dport(LNodeThread thread, UInt32 portNumber)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                return _IORead(thread, portNumber, EAccessWidth.WIDTH_32);
            }
            public virtual void Dport(LNodeThread thread, UInt32 portNumber, UInt32 newValue)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                // The UInt32 value is written as a 32-bit port access.
                _IOWrite(thread, portNumber, EAccessWidth.WIDTH_32, newValue);
            }
            public virtual void Dport(LNodeThread thread, UInt32 portNumber, BitData newValue)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                // The explicit conversion of BitData to UInt32 is defined by BitData; the result
                // is written as a 32-bit access.
                _IOWrite(thread, portNumber, EAccessWidth.WIDTH_32, (UInt32)newValue);
            }
        #endregion Dport

        #region Display
            /// <summary>
            /// Shows either a register tree or a state query result for a node. Only threads get a
            /// register lookup; anything that is not a recognised register on a thread goes to the
            /// state query.
            /// </summary>
            public virtual string Display(TargetTopology.Node device, string registerNameOrSNL)
            {
                if (device == null) { throw new ArgumentNullException("device"); }
                // An empty name is reported as ArgumentNullException, the same as null.
                if (string.IsNullOrEmpty(registerNameOrSNL)) { throw new ArgumentNullException("registerNameOrSNL"); }
                if (device is LNode)
                {
                    _log.DebugFormat("Display(device = '{0}', registernameOrSNL = '{1}') in", (device as LNode).Name, registerNameOrSNL);
                }
                else
                {
                    _log.DebugFormat("Display(device = (type '{0}'), registernameOrSNL = '{1}') in", device.GetType(), registerNameOrSNL);
                }
                string displayString = "";
                // do not attempt to look up the name as a register name on non-threads
                RegisterDefinition resredef = new RegisterDefinition("", 0, 0);
                if (device is LNodeThread)
                {
                    resredef = _control.GetRegisterDefinition(registerNameOrSNL);    
                }
                // if the register is recognized, display it
                if (!string.IsNullOrEmpty(resredef.Name))
                {
                    LNodeThread thread = device as LNodeThread;
                    string registerBase = "";
                    // The part before the last dot becomes the parent path used by
                    // _FormatRegisterValue; for "a.b.c" the base is "a.b", and a name with no dot
                    // has no parent.
                    int lastDotIndex = registerNameOrSNL.LastIndexOf('.');
                    if (lastDotIndex != -1)
                    {
                        registerBase = registerNameOrSNL.Substring(0, lastDotIndex);
                    }
                    displayString = _FormatRegisterValue(thread, resredef, registerBase);
                }
                else
                {
                    // otherwise query the state
                    displayString = _control.GetStateForQuery(device, registerNameOrSNL).__repr__();
                    // An empty rendering from the state query is treated as a name that exists
                    // neither as a register nor as a state path.
                    if (String.IsNullOrEmpty(displayString))
                    {
                        throw new CommandsErrorException(string.Format("Register or SNL '{0}' does not exist.", registerNameOrSNL));
                    }
                }
                _log.DebugFormat("Display() out: result ={0}{1}", Environment.NewLine, displayString);
                return displayString;
            }
        #endregion Display

        #region Idcode
            /// <summary>
            /// Chooses a debug port when the caller gave none: first the ancestor debug port of the
            /// first related uncore's pins, otherwise the only enabled debug port if there is
            /// exactly one. With zero or several ports and no uncore match, it throws.
            /// </summary>
            private PNodeDebugPort GetDebugPort()
            {
                PNodeDebugPort debuggerPort = null;
                IServiceTargetTopology svc = _control.ServiceBroker.GetService<IServiceTargetTopology>();
                if (svc == null)
                {
                    throw new CommandsErrorException("Attempt to aquire IServiceTargetTopology failed.");
                }
                // Only the first related uncore is consulted; with several uncores on different
                // ports, the others are ignored.
                List<LNodeUncore> relatedUncores = svc.LogicalRoot.FindRelatedLNodeUncores();
                if (relatedUncores.Count >= 1)
                {
                    PNodePins pins = relatedUncores[0].Pins;

                    if (pins != null)
                    {
                        // add in a null check to avoid failure
                        debuggerPort = pins.FindAncestor<PNodeDebugPort>();    // find the debug port that these pins are related to
                    }
                }

                if (debuggerPort == null)
                {
                    // This fallback is used only when exactly one debug port exists, since more
                    // than one would make the choice ambiguous.
                    List<PNodeDebugPort> debugNodes = svc.PhysicalRoot.FindDescendants<PNodeDebugPort>(); // default to enabled nodes
                    if (debugNodes.Count == 1)
                    {
                        debuggerPort = debugNodes[0];
                    }
                }
                if (debuggerPort == null)
                {
                    string message = "ERROR! Unable to determine debug port, one must be specified!";
                    _log.ErrorFormat("Pulsepwrgood(): {0}", message);
                    throw new CommandsErrorException(message);
                }
                return debuggerPort;
            }
            /// <summary>
            /// Returns the IDCODE for the device specified by issuing the appropriate scans.
            /// </summary>
            /// <param name="device">The device to query</param>
            /// <returns>The encoded string of the idcode.</returns>
            public virtual string Idcode(LNode device)
            {
                // Reads the IDCODE through the TAP command register builder on a JTAG-capable
                // device and returns it as hex text. Devices without a Jtag object are rejected
                // before a job is built.
                if (device == null) { throw new ArgumentNullException("device"); }
                if (device.Jtag == null)
                {
                    throw new ArgumentException(string.Format("Device '{0}' does not support JTAG scans.", device.Name));
                }
                _log.DebugFormat("Idcode(device = '{0}') in ", device.Name);

                IJobService svc = _control.ServiceBroker.GetService<IJobService>();
                IJob job = svc.CreateJob("IdCodeJob");
                IBuilderTapCmdReg builder = svc.GetBuilder<IBuilderTapCmdReg>(job.Main);
                // The read result is stored under the state name "idcode", which the lookup below
                // depends on.
                builder.RegRead("idcode");
                IStateNav data = _control.ExecuteJob(job, device);
                BitData idcode = data.Read("idcode") as BitData;
                // A missing or non-BitData result becomes the text "null" instead of an exception.
                string value = (idcode != null) ? idcode.ToHex() : "null";
                _log.DebugFormat("Idcode() out: data = {0}", value);
                return value;
            }
        #endregion Idcode

        #region IgnorePowerGood and IgnoreResetDetection
            /// <summary>
            /// Queries the specified debug port node to determine if the pin *PwrGood* is currently forced (see the *forcepin* command).
            /// </summary>
            /// <param name="debugPort">The debug port node to check</param>
            /// <returns>True if the *PwrGood* pin is being forced to assert and False if the *PwrGood* pin is not forced.</returns>
            public virtual bool Ignorepowergood(PNodeDebugPort debugPort)
            {
                // Reports whether PwrGood is forced on this debug port; any error is logged and
                // rethrown unchanged.
                if (debugPort == null) { throw new ArgumentNullException("debugPort"); }
                _log.Debug("Ignorepowergood() in");
                bool retVal = false;
                try
                {
                    IServiceTargetTopology svc = _control.ServiceBroker.GetService<IServiceTargetTopology>();
                    retVal = svc.QueryPinIsForced(debugPort, "PwrGood");
                }
                catch (Exception e)
                {
                    _log.ErrorFormat("Ignorepowergood() error:{0}{1}", Environment.NewLine, e);
                    throw;
                }
                _log.Debug("Ignorepowergood() out");
                return retVal;
            }
            /// <summary>
            /// Forces the specified debug port node *PwrGood* pin state to asserted.
            /// </summary>
            /// <param name="debugPort">The debug port node to target</param>
            /// <param name="doIgnore">If the value is true, the *PwrGood* pin will be forced asserted, if the value is false the *PwrGood* pin will not forced.</param>
            public virtual void Ignorepowergood(PNodeDebugPort debugPort, bool doIgnore)
            {
                // True forces PwrGood asserted; false removes the force. Removing a force that
                // does not exist is accepted silently, so false can be sent repeatedly.
                if (debugPort == null) { throw new ArgumentNullException("debugPort"); }
                _log.Debug("Ignorepowergood() in");
                try
                {
                    IServiceTargetTopology svc = _control.ServiceBroker.GetService<IServiceTargetTopology>();
                    if (doIgnore)
                    {
                        svc.ForcePinAsserted(debugPort, "PwrGood", true);
                    }
                    else
                    {   // remove
                        // Only TopologyException whose message contains "was not previously
                        // forced" is swallowed; any other failure reaches the outer catch, is
                        // logged and rethrown.
                        try
                        {
                            svc.ForcePinAssertedRemove(debugPort, "PwrGood");
                        }
                        catch (TopologyException e)
                        {
                            // eat the exception if we're trying to unset a pin that was not previously forced
                            if (!e.Message.Contains("was not previously forced"))
                            {
                                throw;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    _log.ErrorFormat("Ignorepowergood() error:{0}{1}", Environment.NewLine, e);
                    throw;
                }
                _log.Debug("Ignorepowergood() out");
            }
            /// <summary>
            /// Queries the specified debug port node to determine if the pin *Reset* is currently forced (see the *forcepin* command).
            /// </summary>
            /// <param name="debugPort">The debug port node to check</param>
            /// <returns>True if the *Reset* pin is being forced to assert and False if the *Reset* pin is not forced.</returns>
            public virtual bool Ignoreresetdetection(PNodeDebugPort debugPort)
            {
                // Same as the PwrGood query but for the "Reset" pin.
                if (debugPort == null) { throw new ArgumentNullException("debugPort"); }
                _log.Debug("IgnoreResetDetection() in");
                bool retVal = false;
                try
                {
                    IServiceTargetTopology svc = _control.ServiceBroker.GetService<IServiceTargetTopology>();
                    retVal = svc.QueryPinIsForced(debugPort, "Reset");
                }
                catch (Exception e)
                {
                    _log.ErrorFormat("IgnoreResetDetection() error:{0}{1}", Environment.NewLine, e);
                    throw;
                }
                _log.Debug("IgnoreResetDetection() out");
                return retVal;
            }
            /// <summary>
            /// Forces the specified debug port node *Reset* pin state to asserted.
            /// </summary>
            /// <param name="debugPort">The debug port node to target</param>
            /// <param name="doIgnore">If the value is true, the *Reset* pin will be forced asserted, if the value is false the *Reset* pin will not forced.</param>
            public virtual void Ignoreresetdetection(PNodeDebugPort debugPort, bool doIgnore)
            {
                // Same force and remove logic as Ignorepowergood, applied to the "Reset" pin.
                if (debugPort == null) { throw new ArgumentNullException("debugPort"); }
                _log.Debug("IgnoreResetDetection() in");
                try
                {
                    IServiceTargetTopology svc = _control.ServiceBroker.GetService<IServiceTargetTopology>();
                    if (doIgnore)
                    {
                        svc.ForcePinAsserted(debugPort, "Reset", true);
                    }
                    else
                    {   // remove
                        // Removing an absent force on "Reset" is tolerated by the same message
                        // test as for PwrGood.
                        try
                        {
                            svc.ForcePinAssertedRemove(debugPort, "Reset");
                        }
                        catch (TopologyException e)
                        {
                            // eat the exception if we're trying to unset a pin that was not previously forced
                            if (!e.Message.Contains("was not previously forced"))
                            {
                                throw;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    _log.ErrorFormat("IgnoreResetDetection() error:{0}{1}", Environment.NewLine, e);
                    throw;
                }
                _log.Debug("IgnoreResetDetection() out");
            }
        #endregion

        #region Mem
            /// <summary>
            /// Single-element read through Memblock with count 1, so data size validation and
            /// chunking are shared with block reads.
            /// </summary>
            public BitData Mem(LNodeThread thread, Address address, UInt32 dataSize)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                if (address == null) { throw new ArgumentNullException("address"); }
                return Memblock(thread, address, 1, dataSize);
            }
            /// <summary>
            /// Wraps the value in dataSize×8 bits, so dataSize 4 gives a 32-bit value and higher
            /// bits of newValue are left to the BitData constructor. There are no null checks here;
            /// the BitData overload does them.
            /// </summary>
            public void Mem(LNodeThread thread, Address address, UInt32 dataSize, UInt64 newValue)
            {
                int bitSize = (int)dataSize * 8;
                Mem(thread, address, dataSize, new BitData(bitSize, newValue));
            }
            public void Mem(LNodeThread thread, Address address, UInt32 dataSize, BitData newValue)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                if (address == null) { throw new ArgumentNullException("address"); }
                if (newValue == null) { throw new ArgumentNullException("newValue"); }
                // A new MemoryAccess is created per call; it holds only the control, so no state
                // carries over between commands.
                MemoryAccess ma = new MemoryAccess(_control);
                ma.WriteMemorySingle(thread, address, dataSize, newValue);
            }

            #region Memblock Common
                /// <summary>
                /// Zero is allowed and means byte-granular access; any other size outside 1, 2, 4,
                /// 8 throws.
                /// </summary>
                private void _VerifyDataSize(uint dataSize)
                {   // Verify data size must be {0|1|2|4|8}
                    if ((dataSize != 0) && (dataSize != 1) && (dataSize != 2) && (dataSize != 4) && (dataSize != 8))
                    {
                        throw new ArgumentOutOfRangeException("dataSize", string.Format("Invalid data Size: {0}. must be 0, 1, 2, 4, or 8", dataSize));
                    }
                }
                /// <summary>
                /// Treats size 0 as 1 byte and computes in 64 bits so count×size cannot overflow.
                /// The result only triggers a published warning; the access is never refused here.
                /// </summary>
                private void _CheckMemAccessLimit(uint count, uint dataSize)
                {
                    // Check that the number of bytes requested does not exceed limit
                    if (dataSize == 0) { dataSize = 1; }
                    UInt64 bytes = (UInt64)count * (UInt64)dataSize;
                    if (bytes > MAX_MEMORY_ACCESS_SIZE)
                    {
                        string warningmsg = string.Format("Due to the requested amount of memory ({0} bytes), this command will take a while to execute.", bytes);
                        _control.PublishWarning(warningmsg);
                    }
                }
                /// <summary>
                /// Private function to calculated the blockLength for memory address(s) specified.
                /// </summary>
                /// <param name="thread">Thread to select an MMU for conversion.</param>
                /// <param name="address">Address Specification. Can be translated to a number of bytes provided by the next few parameters.</param>
                /// <param name="toaddress">Address specification. Converted to a number of bytes provided by the next few parameters.</param>
                /// <param name="dataSize">The size of each element read out per unit.</param>
                /// <returns>The number of data elements from address to toaddress inclusive. (address and toaddress included)</returns>
                private ulong _CalculateBlockLength(LNodeThread thread, Address address, Address toaddress, uint dataSize)
                {
                    // evaluate the addresses
                    TargAddr first = AddressConverter.EvaluateToAddress(thread, address.RawAddress, "physical", null, _control);
                    // Both ends are evaluated as physical addresses before translation, so the
                    // comparison below works on the same address space.
                    TargAddr second = AddressConverter.EvaluateToAddress(thread, toaddress.RawAddress, "physical", null, _control);

                    // convert physical
                    TargAddr physicalAddress = AddressConverter.TranslateAddress(thread, first, null, null, _control);
                    // TranslateAddress turns the evaluated addresses into final physical offsets;
                    // the count is taken from those, not from the raw text.
                    TargAddr physicalAddress2 = AddressConverter.TranslateAddress(thread, second, null, null, _control);

                    // verify addr2 > addr
                    if (physicalAddress.Offset > physicalAddress2.Offset)
                    {
                        // Equal addresses are allowed and give one element.
                        throw new CommandsErrorException(string.Format("First address ({0}) must be less than second address ({1})", address, toaddress));
                    }
                    // calculate number of data items between the two offsets (inclusive)
                    if (dataSize == 0) { dataSize = 1; }
                    // Inclusive span in bytes, then rounded up to whole elements. From 0x1000 to
                    // 0x1007 with size 4: 8 bytes gives (8+3)/4 = 2; to 0x1008 gives 9 bytes and
                    // (9+3)/4 = 3, so a trailing partial element counts as a full one.
                    ulong count = (physicalAddress2.Offset - physicalAddress.Offset) + 1;
                    // round up for partial data items
                    count = (count + dataSize - 1) / dataSize;
                    // check for overflow
                    if (count >= UInt32.MaxValue)
                    {
                        // Counts must fit a UInt32 because callers cast the result to UInt32 for
                        // Memblock; the maximum value itself is also refused.
                        throw new CommandsErrorException(string.Format("The number of data elements ({0}) between {1} and {2} exceeds internal limit of {3}",
                                                                       count,
                                                                       address, toaddress, UInt32.MaxValue));
                    }
                    return count;
                }
                /// <summary>
                /// Maps an address type to the conversion type and subtype strings used by
                /// AddressConverter. Physical types convert as physical data, linear, virtual and
                /// logical types as virtual data, and anything else clears both strings.
                /// </summary>
                private void _AddressTypeToConversionType(EAddressType addresstype, ref string convertToType, ref string convertToSubType)
                {
                    switch (addresstype)
                    {   // set the convert to type based on the addresstype
                        case EAddressType.PHYSICAL_DATA:
                        case EAddressType.PHYSICAL_WITH_COVERAGE:
                            convertToType = "physical";
                            convertToSubType = "data";    // data conversion
                            break;
                        case EAddressType.LINEAR:
                        case EAddressType.VIRTUAL:
                        case EAddressType.LOGICAL_CODE:
                        case EAddressType.LOGICAL_DATA:
                        case EAddressType.LOGICAL_SS:
                        case EAddressType.LOGICAL_TSS:
                            convertToType = "virtual";
                            convertToSubType = "data";    // data conversion
                            // special cases where there are no subtypes
                            if ((addresstype == EAddressType.LOGICAL_TSS) || (addresstype == EAddressType.LOGICAL_SS))
                            {
                                // TSS and SS logical types get a null subtype; the existing
                                // comment notes that a null subtype is handled as data.
                                convertToSubType = null;    // defaults to data on no subtype
                            }
                            break;
                        // Unknown types set both strings to null, which leaves the conversion
                        // choice to EvaluateToAddress.
                        default:    // Unknown convert type. Cannot convert.
                            convertToType = null;
                            convertToSubType = null;
                            break;
                    }
                }
            #endregion
            /// <summary>
            /// Private core routine to perform memory access.
            /// </summary>
            /// <param name="thread">The thread context to use for MMU lookup.</param>
            /// <param name="address">Address Specification. Can be translated to a number of bytes provided by the next few parameters.</param>
            /// <param name="count">Number of bytes from starting address to fetch.</param>
            /// <param name="dataSize">The size of each element read out per block.</param>
            /// <returns>A BitData type containing all the raw memory bytes requested.  </returns>
            public BitData Memblock(LNodeThread thread, Address address, UInt32 count, UInt32 dataSize)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                if (address == null) { throw new ArgumentNullException("address"); }
                // Size is checked before the warning and before any target work, so invalid input
                // fails without side effects.
                _VerifyDataSize(dataSize);
                _CheckMemAccessLimit(count, dataSize);
                // we use the bit data to build our raw memory block bytes
                MemoryAccess ma = new MemoryAccess(_control);

                // use the state manager/state API
                BitData buildUpMemoryBlock = new BitData();
                // build up the parameters for memory read
                string convertToType = "virtual";
                string convertToSubType = null;
                // Without a TargetAddress the defaults stay "virtual" with a null subtype.
                if (address.TargetAddress != null)  // null check
                {
                    _AddressTypeToConversionType(address.TargetAddress.AddressType, ref convertToType, ref convertToSubType);
                }
                // convert the address to a physical address or virtual address based on the address type
                TargAddr addr = AddressConverter.EvaluateToAddress(thread,
                                                                   address.RawAddress,
                                                                   convertToType,
                                                                   convertToSubType,
                                                                   _control);

                // evaluate memory chunk size
                uint memorychunksize = (uint)MAX_MEMORY_CHUNK_SIZE;
                // read memory in chunks
                ulong bytesread = 0;
                // Total bytes wanted, with size 0 counted as 1. For count 3,000,000 and size 1,
                // the loop reads 1,048,576, then 1,048,576, then the remaining 902,848 bytes.
                ulong maxBytesToRead = (ulong)count * ((dataSize == 0) ? 1 : dataSize);
                // Bytes become bits in a BitData sized by int, so a byte count above 268,435,455
                // would exceed Int32.MaxValue bits and is refused.
                if (dataSize == 0)  // specific error checking
                {   // With dataSize 0, we'll read up to count number of bytes as if dataSize = 1.  We need to check that we don't overflow when converting bytes to bits.
                    UInt64 bits = (UInt64)count * 8;
                    if (bits > Int32.MaxValue)
                    {
                        throw new CommandsErrorException(string.Format("count ({0} bytes) exceeds bit count limit of {1}", count, Int32.MaxValue));
                    }
                }
                
                // Another thread can set this flag to stop the loop; clearing it here keeps an
                // earlier command's cancel from ending this read.
                _control.IsOperationCanceled = false;  // a cancel of an earlier command is not this one's
                try
                {
                    // Reads in chunks of up to 1 MiB until count units are read, a chunk comes
                    // back empty, or the operation is canceled.
                    while ((bytesread < maxBytesToRead) && (!_control.IsOperationCanceled))
                    {
                        // The final chunk is shrunk to what remains; because both bytesread and
                        // the total are multiples of dataSize, the remainder is too.
                        BitData chunk = null;
                        // calculate memory chunk to read
                        if (bytesread + memorychunksize > maxBytesToRead)
                        {
                            memorychunksize = (uint)(maxBytesToRead - bytesread);
                        }

                        // With size 0 the chunk length is in bytes; otherwise the element count is
                        // chunk bytes divided by the element size.
                        if (dataSize == 0)
                        {   // byte read
                            chunk = ma.ReadMemory(thread, addr, memorychunksize);
                        }
                        else
                        {
                            chunk = ma.ReadMemory(thread, addr, memorychunksize / dataSize, dataSize);
                        }
                        // A null or empty chunk ends the loop early, so the returned block can be
                        // shorter than requested without an error.
                        if (chunk == null)
                        {   // We have no more data, just return what we've got
                            break;
                        }
                        if (chunk.BitSize == 0)
                        {
                            break;
                        }
                        // Bytes are derived from the chunk's bit size, rounded up, and the target
                        // address advances by that amount before the next read.
                        buildUpMemoryBlock.Append(chunk);

                        // get the number of bytes in the chunk where chunk bit size/8 bits == number of bytes
                        int chunkBytes = (chunk.BitSize + 7) / 8;
                        // add the number of read bytes 
                        bytesread += (uint)chunkBytes;
                        // increment where we start reading from in the next iteration
                        addr.Offset += (uint)chunkBytes;
                    }
                }
                finally
                {   // On Ctrl-C or warning we just exit
                    // Clearing the flag again means a cancel raised during this read does not
                    // carry over to the next command.
                    _control.IsOperationCanceled = false;
                }

                return buildUpMemoryBlock;
            }
            /// <summary>
            /// Range form: converts the inclusive address range to an element count and reuses the
            /// count-based read.
            /// </summary>
            public BitData Memblock(LNodeThread thread, Address address, Address toaddress, UInt32 dataSize)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                if (address == null) { throw new ArgumentNullException("address"); }
                if (toaddress == null) { throw new ArgumentNullException("toaddress"); }
                _VerifyDataSize(dataSize);
                // calculate the block length
                ulong blockLength = _CalculateBlockLength(thread, address, toaddress, dataSize);
                // The warning check runs here and again inside the count form, so a large range
                // can publish the warning twice.
                _CheckMemAccessLimit((UInt32)blockLength, dataSize);
                return Memblock(thread, address, (UInt32)blockLength, dataSize);
            }
            /// <summary>
            /// Converts the ulong array into one BitData of count elements of dataSize bytes and
            /// writes it in one WriteMemory call.
            /// </summary>
            public void Memblock(LNodeThread thread, Address address, UInt32 count, UInt32 dataSize, ulong[] values)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                if (address == null) { throw new ArgumentNullException("address"); }
                if (values == null) { throw new ArgumentNullException("values"); }
                _VerifyDataSize(dataSize);
                _CheckMemAccessLimit(count, dataSize);
                BitData data = MemoryAccess.UInt64ArrayToBitData(values, count, dataSize);
                MemoryAccess ma = new MemoryAccess(_control);
                ma.WriteMemory(thread, address, dataSize, count, data);
            }
            /// <summary>
            /// Write from a BitData, which may be a full buffer or a single register-sized value.
            /// </summary>
            public void Memblock(LNodeThread thread, Address address, UInt32 count, UInt32 dataSize, BitData values)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                if (values == null) { throw new ArgumentNullException("values"); }
                _VerifyDataSize(dataSize);
                _CheckMemAccessLimit(count, dataSize);
                BitData data;
                // trim the bits to dataSize*8 if we are read from a register or variable
                if ((dataSize == 0) || (values.BitCapacity >= (Int64)(ulong)(dataSize * 8 * count)))
                {
                    // When the BitData holds at least count elements, only the first
                    // count×dataSize×8 bits are written; size 0 passes the value through
                    // unchanged.
                    data = (dataSize == 0) ? values : (BitData)values.Read(0, (int)(dataSize * 8 * count));
                }
                else
                {
                    // A shorter BitData is treated as one element: its low dataSize×8 bits are
                    // taken and handed to UInt64ArrayToBitData with the full count. For size 4 and
                    // count 16, anything under 512 bits takes this path.
                    data = MemoryAccess.UInt64ArrayToBitData(new UInt64[] { values.Extract64(0, (int)dataSize * 8) }, count, dataSize);
                }
                MemoryAccess ma = new MemoryAccess(_control);
                ma.WriteMemory(thread, address, dataSize, count, data);
            }
            /// <summary>
            /// Range form of the array write; the range gives the element count, then the BitData
            /// count overload does the write and repeats its checks.
            /// </summary>
            public void Memblock(LNodeThread thread, Address address, Address toaddress, UInt32 dataSize, ulong[] values)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                if (address == null) { throw new ArgumentNullException("address"); }
                if (toaddress == null) { throw new ArgumentNullException("toaddress"); }
                if (values == null) { throw new ArgumentNullException("values"); }
                _VerifyDataSize(dataSize);
                ulong blockLength = _CalculateBlockLength(thread, address, toaddress, dataSize);
                _CheckMemAccessLimit((UInt32)blockLength, dataSize);
                BitData data = MemoryAccess.UInt64ArrayToBitData(values, (UInt32)blockLength, dataSize);
                Memblock(thread, address, (UInt32)blockLength, dataSize, data);
            }
            /// <summary>
            /// Range form of the BitData write; note this path does not validate size again after
            /// computing the length beyond the first check.
            /// </summary>
            public void Memblock(LNodeThread thread, Address address, Address toaddress, UInt32 dataSize, BitData values)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                if (address == null) { throw new ArgumentNullException("address"); }
                if (toaddress == null) { throw new ArgumentNullException("toaddress"); }
                if (values == null) { throw new ArgumentNullException("values"); }
                _VerifyDataSize(dataSize);
                ulong blockLength = _CalculateBlockLength(thread, address, toaddress, dataSize);
                _CheckMemAccessLimit((UInt32)blockLength, dataSize);
                Memblock(thread, address, (UInt32)blockLength, dataSize, values);
            }
            /// <summary>
            /// Reads the block with Memblock and passes the raw bits to MemoryAccess for text
            /// formatting; a short read is formatted as returned.
            /// </summary>
            public string Memdump(LNodeThread thread, Address address, UInt32 count, UInt32 dataSize)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                if (address == null) { throw new ArgumentNullException("address"); }
                _VerifyDataSize(dataSize);
                MemoryAccess ma = new MemoryAccess(_control);

                # region Read Memory
                    BitData memData = Memblock(thread, address, count, dataSize);
                # endregion

                return ma.FormatMemoryDump(thread, address, count, dataSize, memData);
            }
            /// <summary>
            /// Range form of Memdump; the same element count is used for the read and for
            /// formatting.
            /// </summary>
            public string Memdump(LNodeThread thread, Address address, Address toaddress, UInt32 dataSize)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                if (address == null) { throw new ArgumentNullException("address"); }
                if (toaddress == null) { throw new ArgumentNullException("toaddress"); }
                _VerifyDataSize(dataSize);
                // The inclusive range is converted to an element count using the data size,
                // rounding partial elements up.
                ulong blockLength = _CalculateBlockLength(thread, address, toaddress, dataSize);

                MemoryAccess ma = new MemoryAccess(_control);
                 # region Read Memory
                    BitData memData = Memblock(thread, address, (UInt32)blockLength, dataSize);
                # endregion

                return ma.FormatMemoryDump(thread, address, (UInt32)blockLength, dataSize, memData);
            }
            /// <summary>
            /// Passes zero as the bound; in the length form a zero length means the whole file.
            /// </summary>
            public void Memload(LNodeThread thread, string filename, Address address)
            {
                Memload(thread, filename, address, 0);
            }
            /// <summary>
            /// Converts an optional end address into a byte length relative to address and
            /// delegates; with no end address the length is 0, meaning the whole file.
            /// </summary>
            public void Memload(LNodeThread thread, string filename, Address address, Address toAddress)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                if (string.IsNullOrEmpty(filename)) { throw new ArgumentNullException("filename"); }
                if (address == null) { throw new ArgumentNullException("address"); }
                _log.DebugFormat("Memload(thread = '{0}', filename = '{1}', address = '{2}', toAddress = '{3}') in",
                                 thread.Name, filename, address,
                                 ((toAddress == null) ? "(null)" : toAddress.ToString()));
                // Both addresses are evaluated with no conversion type so their offsets can be
                // compared directly.
                TargAddr physicalAddress = AddressConverter.EvaluateToAddress(thread,
                                                                              address.RawAddress,
                                                                              null, null,
                                                                              _control);
                TargAddr physicalAddress2 = (toAddress == null) ? null :
                                            AddressConverter.EvaluateToAddress(thread, toAddress.RawAddress,
                                                                               null, null, _control);
                // check for overflow
                if ((physicalAddress2 != null) && (physicalAddress2.Offset < physicalAddress.Offset))
                {
                    // An end address below the start is rejected before any file access.
                    throw new ArgumentOutOfRangeException(string.Format("toAddress ({0}) must be >= address ({1})",
                                                                        toAddress,
                                                                        address));
                }
                // convert the toAddress into an offset relative to address
                uint toOffset = (physicalAddress2 == null) ?
                                    0 :
                                    (uint)((physicalAddress2.Offset - physicalAddress.Offset) + 1);
                // Inclusive length: 0x2000 to 0x20ff gives 0x100 bytes.
                Memload(thread, filename, address, toOffset);
                _log.Debug("Memload(Address) out");
            }
            /// <summary>
            /// Writes a host file into target memory starting at address. If length exceeds the
            /// file size, the file is written again from its start until length bytes are written,
            /// so a short file acts as a repeating pattern.
            /// </summary>
            public void Memload(LNodeThread thread, string filename, Address address, UInt32 length)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                if (string.IsNullOrEmpty(filename)) { throw new ArgumentNullException("filename"); }
                if (address == null) { throw new ArgumentNullException("address"); }
                _log.DebugFormat("Memload(thread = '{0}', filename = '{1}', address = '{2}', length = '{3}') in",
                                 thread.Name, filename, address, length);

                // Length and file size are handled as int counters in the loop, so both are capped
                // at int.MaxValue.
                if (length > int.MaxValue)
                {
                    string error = string.Format("The length must be less than {0} bytes", int.MaxValue);
                    throw new ArgumentOutOfRangeException("length", error);
                }
                else
                {
                    FileInfo fi = new FileInfo(filename);
                    if (fi.Exists == false)
                    {
                        throw new FileLoadException(string.Format("File '{0}' is missing!", filename));
                    }
                    // The file length is cast to UInt32 before the size check, so the check only
                    // sees the low 32 bits of very large files.
                    UInt32 fileByteLength = (UInt32)fi.Length;
                    if (fileByteLength > int.MaxValue)
                    {
                        throw new FileLoadException(string.Format("File '{0}' must have a size less than {1} bytes! Found size of {2}.",
                                                                    filename, int.MaxValue, fileByteLength));
                    }
                    if (fileByteLength == 0)
                    {
                        throw new FileLoadException(string.Format("File '{0}' has nothing in it!", filename));
                    }
                    // Zero means "load the whole file once".
                    if (length == 0)
                    {
                        length = fileByteLength;
                    }
                    // Counts bytes as elements of size 1 for the large-transfer warning.
                    _CheckMemAccessLimit(length, 1);
                    // Read from the file and write into the memory area
                    FileStream sourceFile = null;
                    FileMode mode = FileMode.Open;
                    try
                    {
                        // The start address is evaluated once and then advanced by hand after each
                        // chunk.
                        TargAddr physicalAddress = AddressConverter.EvaluateToAddress(thread,
                                                                                      address.RawAddress,
                                                                                      null, null,
                                                                                      _control);
                        sourceFile = new FileStream(filename, mode, FileAccess.Read);
                        MemoryAccess ma = new MemoryAccess(_control);
                        // chunkSize only ever shrinks inside the loop, to the remaining length or
                        // the remaining file bytes.
                        int chunkSize = MAX_MEMORY_CHUNK_SIZE;  // read the file in 1M chunks at a time
                        int filePosition = 0;
                        int bytesRead = 0;
                        #region Read bytes from file
                        // Same cancel protocol as Memblock: cleared before the loop and again in
                        // finally.
                        _control.IsOperationCanceled = false;  // a cancel of an earlier command is not this one's
                        while (bytesRead < (int)length && (!_control.IsOperationCanceled)) // break when asked to
                        {
                            // for loop read, check if we need to read the file from the beginning
                            if (filePosition >= fileByteLength)
                            {   // start reading the file again from its beginning
                                // Example with a 10-byte file and length 25: chunks of 10 and 10
                                // wrap the file back to its start each time, and the last chunk is
                                // cut to 5.
                                filePosition %= (int)fileByteLength;
                                sourceFile.Seek(0, SeekOrigin.Begin);
                            }
                            if (bytesRead + chunkSize > length)
                            {   // calculate the remaining bytes to write
                                // Trims the last chunk so no more than length bytes are written.
                                chunkSize = (int)length - bytesRead;
                            }
                            if (chunkSize > fileByteLength - filePosition)
                            {   // if this is a partial read, make sure we are not reading off the end of the file
                                // Keeps a chunk from running past end of file, which is what makes
                                // the wrap-around above happen at file boundaries.
                                chunkSize = (int)(fileByteLength - filePosition);
                            }

                            byte[] data = new byte[chunkSize];
                            sourceFile.Read(data, 0, chunkSize);
                            // The byte buffer becomes a BitData of chunkSize×8 bits for the memory
                            // write.
                            BitData bds = new BitData(chunkSize * 8, data);
                            // Each chunk is written at the current address, which then advances by
                            // the same number of bytes.
                            ma.WriteMemory(thread, physicalAddress, bds, 0);
                            bytesRead += chunkSize;
                            filePosition += chunkSize;

                            // increment the next address read
                            physicalAddress.Offset += (uint)chunkSize;
                        }
                        _log.DebugFormat("Memload(): bytes read from memory: {0}", bytesRead);
                        # endregion
                    }
                    catch (Exception e)
                    {
                        // Any failure is logged and rethrown unchanged; data already written to
                        // the target stays.
                        _log.Error(e);
                        throw;
                    }
                    finally
                    {
                        // The file is closed whether the loop ended normally, by cancel, or by
                        // exception.
                        if (sourceFile != null)
                        {
                            sourceFile.Close();
                        }
                        _control.IsOperationCanceled = false;
                    }
                }
                _log.Debug("Memload() out");
            }

            /// <summary>
            /// Saves an address/length of memory blocks to a file
            /// </summary>
            /// <param name="thread">The thread to service the request</param>
            /// <param name="filename">The file name to save information</param>
            /// <param name="address">The first address to store</param>
            /// <param name="toAddress">The end address to store</param>
            /// <param name="overwrite">If true, overwrites the file if it already exists.</param>
            public void Memsave(LNodeThread thread, string filename, Address address, Address toAddress, bool overwrite)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                if (address == null) { throw new ArgumentNullException("address"); }
                if (string.IsNullOrEmpty(filename)) { throw new ArgumentNullException("filename"); }
                if (toAddress == null) { throw new ArgumentNullException("toAddress"); }
                _log.DebugFormat("Memsave(thread = '{0}', filename = '{1}', address = '{2}', toAddress = '{3}', overwrite = '{4}') in",
                                 thread.Name, filename, address, toAddress, overwrite);
                // Uses a data size of 1, so the length is the inclusive byte count of the range.
                ulong blockLength = _CalculateBlockLength(thread, address, toAddress, 1);

                // The count is narrowed to UInt32; _CalculateBlockLength has already refused
                // counts at or above UInt32.MaxValue.
                Memsave(thread, filename, address, (UInt32)blockLength, overwrite);
                _log.Debug("Memsave() out");
            }
            /// <summary>
            /// Saves an address/length of memory blocks to a file
            /// </summary>
            /// <param name="thread">The target thread to access the memory from</param>
            /// <param name="filename">The file name to save information</param>
            /// <param name="address">The first address to store</param>
            /// <param name="length">The number of bytes to write starting at the first address</param>
            /// <param name="overwrite">If true, overwrites the file if it already exists.</param>
            public void Memsave(LNodeThread thread, string filename, Address address, UInt32 length, bool overwrite)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                if (string.IsNullOrEmpty(filename)) { throw new ArgumentNullException("filename"); }
                if (address == null) { throw new ArgumentNullException("address"); }
                _log.DebugFormat("Memsave(thread = '{0}', filename = '{1}', address = '{2}', length = '{3}', overwrite = '{4}') in",
                                 thread.Name, filename, address, length, overwrite);

                // The byte count is later cast to int for ReadByteArray and Write, hence this cap.
                if (length > int.MaxValue)
                {
                    string error = string.Format("The length must be less than {0} bytes", int.MaxValue);
                    throw new ArgumentOutOfRangeException("length", error);
                }
                else
                {
                    // Zero makes Memblock use byte reads for the whole range.
                    UInt32 dataSize = MEMSAVE_DATA_SIZE;
                    _CheckMemAccessLimit(length, dataSize);
                    // Read from the memory area and write into the file
                    FileStream outFile = null;
                    // With overwrite false, FileMode.CreateNew makes the FileStream constructor
                    // throw if the file already exists.
                    FileMode mode = (overwrite) ? FileMode.Create : FileMode.CreateNew;
                    try
                    {
                        outFile = new FileStream(filename, mode, FileAccess.Write);
                        // Memory is read in full before anything is written, so the whole block is
                        // held in memory at once.
                        BitData memory = Memblock(thread, address, length, dataSize);
                        // Exactly length bytes are taken from the read block and written to the
                        // file in one call.
                        outFile.Write(memory.ReadByteArray(0, (int)length), 0, (int)length);
                        _log.DebugFormat("Memsave(): bytes read from memory: {0}", length);
                    }
                    catch (Exception e)
                    {
                        // On failure the file is closed and deleted so no partial output remains,
                        // then the original exception is rethrown.
                        _log.Error(e);
                        if (outFile != null)
                        {   // try to delete the file since it's a bit weird to have a zero byte file
                            try
                            {
                                // on an early exit we cleanup the file
                                outFile.Close();
                                // Setting outFile to null afterwards stops the finally block from
                                // flushing or closing a stream that is already closed.
                                File.Delete(filename);
                                // if we get this far, we no longer try to close the file
                                outFile = null;
                            }
                            catch (Exception e2)
                            {
                                _log.ErrorFormat("Error closing and deleting {0}:{1}{2}", filename, Environment.NewLine, e2);
                            }
                        }
                        throw;
                    }
                    finally
                    {
                        // Normal path: flush, close, then dispose, with dispose guaranteed by the
                        // inner finally.
                        if (outFile != null)
                        {
                            try
                            {
                                outFile.Flush();
                                outFile.Close();
                            }
                            finally
                            {
                                ((IDisposable)outFile).Dispose();
                            }
                        }
                        // Memblock already clears the flag; clearing here covers failures that
                        // happen before Memblock runs.
                        _control.IsOperationCanceled = false;
                    }
                }
                _log.Debug("Memsave() out");
            }
            /// <summary>
            /// Checks that address plus offset stays at or below the memory ceiling reported for
            /// that address, and returns the ceiling offset to the caller.
            /// </summary>
            public void MemCheck(LNodeThread thread, Address address, UInt64 offset, out UInt64 ceilingOffset)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                if (address == null) { throw new ArgumentNullException("address"); }
                _log.DebugFormat("MemCheck(thread = '{0}', address = '{1}', offset= '{2}') in",
                                 thread.Name, address, offset);
                try
                {
                    MemoryAccess ma = new MemoryAccess(_control);
                    TargAddr addr = AddressConverter.EvaluateToAddress(thread,
                                                                              address.RawAddress,
                                                                              null, null,
                                                                              _control);
                    // A null ceiling is reported as 0, which makes any positive end offset fail
                    // the check below.
                    TargAddr ceiling = ma.MemoryCeiling(thread, addr);
                    ceilingOffset = (ulong)((ceiling != null) ? ceiling.Offset : 0);
                    // Example: start 0x1000, offset 0x500, ceiling 0x1400; 0x1500 is above the
                    // ceiling, so the call throws.
                    if (ceilingOffset < (addr.Offset + offset))
                    {
                        _log.DebugFormat("MemCheck(thread = '{0}', memory ceiling offset {1}", thread.Name, ceilingOffset);
                        throw new ArgumentOutOfRangeException(string.Format(" The offset exceeds the top of memory "));
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged at debug level only and rethrown unchanged.
                    _log.Debug(ex);
                    throw;
                }
            }
        #endregion

        #region Msr
            /// <summary>
            /// Reads one MSR by building an architectural-register read path from the index in hex;
            /// 27 becomes "msr._address('0x1b')". The value is read back from the state name "msr".
            /// </summary>
            public virtual BitData Msr(LNodeThread thread, UInt32 registerIndex)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                _log.DebugFormat("Msr(thread = '{0}', registerIndex = {1}) in", thread.Name, registerIndex);
                IJobService svc = _control.ServiceBroker.GetService<IJobService>();
                IJob job = svc.CreateJob("ReadMSRJob");
                IBuilderArchReg builder = svc.GetBuilder<IBuilderArchReg>(job.Main);
                builder.Read(string.Format("msr._address('0x{0:x}')", registerIndex));
                IStateNav data = _control.ExecuteJob(job, thread);
                // The 'as' cast gives null instead of throwing when the result is missing or not a
                // BitData.
                BitData value = data.Read("msr") as BitData;
                _log.DebugFormat("Msr() out, returning {0}", value);
                return value;
            }
            /// <summary>
            /// Same path construction as the read form; the value is written in a single job with
            /// no read back.
            /// </summary>
            public virtual void Msr(LNodeThread thread, UInt32 registerIndex, BitData newValue)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                if (newValue == null) { throw new ArgumentNullException("newValue"); }
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Msr(thread = '{0}', registerIndex = {1}, newValue = {2}) in",
                                    thread.Name, registerIndex, newValue);
                }
                IJobService svc = _control.ServiceBroker.GetService<IJobService>();
                IJob job = svc.CreateJob("WriteMSRJob");
                IBuilderArchReg builder = svc.GetBuilder<IBuilderArchReg>(job.Main);
                builder.Write(string.Format("msr._address('0x{0:x}')", registerIndex), newValue);
                _control.ExecuteJobNoData(job, thread);
                _log.Debug("Msr() out");
            }
            /// <summary>
            /// Queues one read per index in one job, so all MSRs are read in a single execution.
            /// </summary>
            public BitData[] Msrs(LNodeThread thread, UInt32[] registerIndices)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                if (registerIndices == null) { throw new ArgumentNullException("registerIndices"); }
                #region log
                    if (_log.IsDebugEnabled)
                    {
                        StringBuilder sb = new StringBuilder();
                        for(int id=0;id<registerIndices.Length;id++)
                        {
                            if (id > 0) sb.Append(",");
                            sb.AppendFormat("{0}", registerIndices[id]);
                        }
                        _log.DebugFormat("Msrs(thread = '{0}', registerIndices = [{1}]) in", thread.Name, sb);
                    }
                #endregion
                IJobService svc = _control.ServiceBroker.GetService<IJobService>();
                IJob job = svc.CreateJob("ReadMSRsJob");
                IBuilderArchReg builder = svc.GetBuilder<IBuilderArchReg>(job.Main);
                for (int id = 0; id < registerIndices.Length; id++)
                {
                    builder.Read(string.Format("msr._address('0x{0:x}')", registerIndices[id]));
                }
                IStateNav data = _control.ExecuteJob(job, thread);
                BitData[] value = new BitData[registerIndices.Length];
                // Results are taken by position, relying on the returned nodes appearing in the
                // order the reads were queued.
                IStateNavIterator nodeEnumerator = data.GetNextGenNodes();
                for (int id = 0; id < registerIndices.Length; id++)
                {
                    IStateNav node = ((IEnumerable<IStateNav>)nodeEnumerator).ElementAt(id);
                    value[id] = (BitData)node.Read();
                    ((System.Collections.IEnumerator)nodeEnumerator).MoveNext();
                }
                #region log
                    if (_log.IsDebugEnabled)
                    {
                        StringBuilder sb = new StringBuilder();
                        for (int id = 0; id < value.Length; id++)
                        {
                            if (id > 0) sb.Append(",");
                            sb.AppendFormat("{0}", value[id]);
                        }
                        _log.DebugFormat("Msrs() out, returning [{0}]", sb);
                    }
                #endregion
                return value;
            }
            /// <summary>
            /// Writes all MSRs in one job; index and value arrays are paired by position.
            /// </summary>
            public void Msrs(LNodeThread thread, UInt32[] registerIndices, BitData[] values)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                if (registerIndices == null) { throw new ArgumentNullException("registerIndices"); }
                if (values == null) { throw new ArgumentNullException("values"); }
                // Mismatched lengths are rejected before any job is built, so nothing is written.
                if (registerIndices.Length != values.Length)
                {
                    throw new ArgumentException(string.Format("The number of register indices ({0}) does not match the number of values to write ({1}).",
                                                              registerIndices.Length,
                                                              values.Length));
                }
                #region log
                    if (_log.IsDebugEnabled)
                    {
                        StringBuilder sb = new StringBuilder();
                        for (int id = 0; id < registerIndices.Length; id++)
                        {
                            if (id > 0) sb.Append(",");
                            sb.AppendFormat("{0}", registerIndices[id]);
                        }
                        StringBuilder sb2 = new StringBuilder();
                        for (int id = 0; id < values.Length; id++)
                        {
                            if (id > 0) sb2.Append(",");
                            sb2.AppendFormat("{0}", values[id]);
                        }
                        _log.DebugFormat("Msrs(thread = '{0}', registerIndices = [{1}], values = [{2}]) in",
                                            thread.Name, sb, sb2);
                    }
                #endregion
                IJobService svc = _control.ServiceBroker.GetService<IJobService>();
                IJob job = svc.CreateJob("WriteMSRsJob");
                IBuilderArchReg builder = svc.GetBuilder<IBuilderArchReg>(job.Main);
                for (int id = 0; id < registerIndices.Length; id++)
                {
                    builder.Write(string.Format("msr._address('0x{0:x}')", registerIndices[id]), values[id]);
                }
                _control.ExecuteJobNoData(job, thread);
                _log.Debug("Msrs() out");
            }
            /// <summary>
            /// Builds the read job once and runs it on each enabled thread in turn, producing one
            /// "[thread] value" line per thread.
            /// </summary>
            public virtual string Msrall(UInt32 registerIndex)
            {
                LNodeThread[] threads = _control.GetGlobalContextEnabledThreads();
                IJobService svc = _control.ServiceBroker.GetService<IJobService>();
                IJob job = svc.CreateJob("ReadMSRJob");
                IBuilderArchReg builder = svc.GetBuilder<IBuilderArchReg>(job.Main);
                builder.Read(string.Format("msr._address('0x{0:x}')", registerIndex));
                StringBuilder output = new StringBuilder();
                foreach (LNodeThread thread in threads)
                {
                    // Each execution returns its own state, so values do not mix between threads.
                    IStateNav data = _control.ExecuteJob(job, thread);
                    BitData value = data.Read("msr") as BitData;
                    output.AppendFormat("[{0}] {1}\n", thread.Name, value);
                }
                return output.ToString();
            }
            /// <summary>
            /// Writes the same value to the same MSR on each enabled thread, reusing one job.
            /// </summary>
            public virtual void Msrall(UInt32 registerIndex, BitData newValue)
            {
                if (newValue == null) { throw new ArgumentNullException("newValue"); }
                LNodeThread[] threads = _control.GetGlobalContextEnabledThreads();
                IJobService svc = _control.ServiceBroker.GetService<IJobService>();
                IJob job = svc.CreateJob("WriteMSRJob");
                IBuilderArchReg builder = svc.GetBuilder<IBuilderArchReg>(job.Main);
                builder.Write(string.Format("msr._address('0x{0:x}')", registerIndex), newValue);
                foreach (LNodeThread thread in threads)
                {
                    _control.ExecuteJobNoData(job, thread);
                }
            }
        #endregion Msr

        #region Pins
            /// <summary>
            /// Reads the "Pins" state of the device in one job and returns the state tree
            /// unformatted.
            /// </summary>
            private IStateNav _GetPinsStateNav(LNode device)
            {
                IJobService svc = _control.ServiceBroker.GetService<IJobService>();
                IJob job = svc.CreateJob("PinsJob");
                IBuilderState builder = svc.GetBuilder<IBuilderState>(job.Main);
                builder.Read("Pins");
                IStateNav data = _control.ExecuteJob(job, device);
                return data;
            }
            private string _GetFormattedPins(LNode device)
            {
                IStateNav data = _GetPinsStateNav(device);
                // Formatting of names and values is left to the control.
                return _control.GetFormattedStateWithValues(data);
            }
            public virtual string Pins(LNode device)
            {
                if (device == null) { throw new ArgumentNullException("device"); }
                return _GetFormattedPins(device);
            }
            /// <summary>
            /// A non-empty package name is rejected with an exception; only a null or empty name
            /// reaches the pins read.
            /// </summary>
            public virtual string Pins(LNode device, string packageName)
            {
                if (device == null) { throw new ArgumentNullException("device"); }
                if (!string.IsNullOrEmpty(packageName))
                {
                    throw new ArgumentNullException("packageName");
                }
                return _GetFormattedPins(device);
            }
        #endregion Pins

        #region Polling
            /// <summary>
            /// True only if pin events are active on each enabled debug port; with no debug ports
            /// the result stays true.
            /// </summary>
            public virtual bool Polling()
            {
                bool overallRetVal = true;
                _log.DebugFormat("Polling() in");
                IServiceTargetTopology svc = _control.ServiceBroker.GetService<IServiceTargetTopology>();
                List<PNodeDebugPort> debugPortList = svc.PhysicalRoot.FindDescendants<PNodeDebugPort>();  // default to only enabled nodes being accessed
                foreach (PNodeDebugPort node in debugPortList)
                {
                    bool value = svc.QueryPinEventsActive(node);
                    _log.DebugFormat("Polling(): debug port {0} polling: {1}", node.HardwareID, value);
                    if (!value)
                    {
                        overallRetVal = false;
                    }
                }
                _log.DebugFormat("Polling() out: value = {0}", overallRetVal);
                return overallRetVal;
            }
            /// <summary>
            /// Single-port query; the port is passed straight to the topology service without a
            /// null check here.
            /// </summary>
            public virtual bool Polling(PNodeDebugPort debugPort)
            {
                IServiceTargetTopology svc = _control.ServiceBroker.GetService<IServiceTargetTopology>();
                bool retVal = svc.QueryPinEventsActive(debugPort);
                return retVal;
            }
            /// <summary>
            /// Turns pin event reporting on or off for one port.
            /// </summary>
            public virtual void Polling(PNodeDebugPort debugPort, bool enable)
            {
                IServiceTargetTopology svc = _control.ServiceBroker.GetService<IServiceTargetTopology>();
                svc.SetPinEventsActive(debugPort, enable);
            }
            /// <summary>
            /// Applies the same enable setting to each enabled debug port.
            /// </summary>
            public virtual void Polling(bool enable)
            {
                IServiceTargetTopology svc = _control.ServiceBroker.GetService<IServiceTargetTopology>();
                List<PNodeDebugPort> debugPortList = svc.PhysicalRoot.FindDescendants<PNodeDebugPort>();  // default to only enabled nodes being accessed
                foreach (PNodeDebugPort node in debugPortList)
                {
                    svc.SetPinEventsActive(node, enable);
                }
            }
        #endregion Polling

        #region Port
            /// <summary>
            /// 8-bit I/O read; any port up to 0xffff is allowed.
            /// </summary>
            public virtual BitData Port(LNodeThread thread, UInt32 portNumber)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                return _IORead(thread, portNumber, EAccessWidth.WIDTH_8);
            }
            public virtual void Port(LNodeThread thread, UInt32 portNumber, byte newValue)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                // The byte widens to UInt32 and is written as an 8-bit access.
                _IOWrite(thread, portNumber, EAccessWidth.WIDTH_8, newValue);
            }
            public virtual void Port(LNodeThread thread, UInt32 portNumber, BitData newValue)
            {
                if (thread == null) { throw new ArgumentNullException("thread"); }
                _IOWrite(thread, portNumber, EAccessWidth.WIDTH_8, (UInt32)newValue);
            }
        #endregion Port

        #region Pulsepwrgood

            /// <summary>
            /// Polls the "reconfiginprogress" control variable every 500 ms, up to 120 times, so it
            /// waits about 60 seconds at most before throwing.
            /// </summary>
            private void _WaitForPendingReconfig(string fromWhere)
            {
                _log.Debug("_waitForPendingReconfig(): started");
                int start = Environment.TickCount;
                int MaxCt = 120;
                bool reconfiginprogress;
                do
                {
                    // The comparison is an exact, case-sensitive match against "True".
                    reconfiginprogress = (_control.GetControlVariable("reconfiginprogress").CompareTo("True") == 0);
                    if (reconfiginprogress)
                    {
                        Thread.Sleep(500);
                        MaxCt--;
                    }
                } while (reconfiginprogress && MaxCt > 0);
                // Still in progress after the last poll: the error includes the elapsed
                // milliseconds from TickCount.
                if (reconfiginprogress)
                {
                    string error = string.Format("Warning: Reconfiguration is still in progress. Must finish before {0} command can be issued. Waited for ~ {1} ms",
                                    fromWhere, Environment.TickCount - start);
                    _log.ErrorFormat(error);
                    throw new ApplicationException(error);
                }
                _log.DebugFormat("{0}: Reconfig finished (after ~ {1} ms)", fromWhere, Environment.TickCount - start);
                _log.Debug("_waitForPendingReconfig(): completed");
            }

            /// <summary>
            /// Pulses the PwrGood pin, does not return until the target is power-cycled.
            /// </summary>
            public virtual void Pulsepwrgood()
            {
                _log.Debug("Pulsepwrgood() start");
                // Passes null, so the debug port is looked up with GetDebugPort.
                Pulsepwrgood(null);
                _log.DebugFormat("Pulsepwrgood() done. ");
            }
            public virtual void Pulsepwrgood(PNodeDebugPort debugPort)
            {
                _log.Debug("Pulsepwrgood(PNodeDebugPort debugPort) start");
                // All timing parameters null, so each falls back to the value carried by the pins'
                // scan object.
                Pulsepwrgood(debugPort, null, null, null, null);
                _log.DebugFormat("Pulsepwrgood(PNodeDebugPort debugPort) done. ");
            }
            /// <summary>
            /// Sequence: resolve the port, refuse if PwrGood is forced, release halted processors,
            /// wait for reconfiguration, fill missing parameters, register for the power-on event,
            /// then hold the hook pin until power is lost. The finally block pulses the hook if
            /// power is off and waits for restore; afterwards the method waits for reconfiguration
            /// and for threads to leave the power-off state.
            /// </summary>
            public virtual void Pulsepwrgood(PNodeDebugPort debugPort, /*in milliseconds*/UInt32? aTimeOut,
                                             /*in milliseconds*/UInt32? aSleep, UInt32? aCount, UInt32? aHookPin)
            {
                _log.Debug("Pulsepwrgood(PNodeDebugPort debugPort, UInt32 aTimeOut, UInt32 aSleep, UInt32 aCount, UInt32 aHookPin) start");
                if (debugPort == null)
                {
                    _log.Debug("DebugPort is null, try to look it up.");
                    debugPort = GetDebugPort();
                }
                _log.DebugFormat("debugPort debugPort = 0x{0:x8}).",
                                    debugPort.HardwareID);
                _log.DebugFormat("...TimeOut = {0}. ",
                                    aTimeOut);
                _log.DebugFormat("...Sleep = {0}. ",
                                    aSleep);
                _log.DebugFormat("...Count = {0}. ",
                                    aCount);
                _log.DebugFormat("...HookPin = {0}. ",
                                    aHookPin);

                IServiceTargetTopology targetTopology = _control.ServiceBroker.GetService<IServiceTargetTopology>();
                // A forced PwrGood pin would keep power from ever appearing lost, so the pulse is
                // refused up front.
                if (targetTopology.QueryPinIsForced(debugPort, "PwrGood"))
                {
                    throw new CommandsErrorException(string.Format("Unable to perform pulsepwrgood command while ignorepowergood is set"));
                }

                #region Check Arguments
                _log.Debug("Check arguments");
                // Pulsepwrgood handles null args by falling back to the defaults
                #endregion

                #region Check Preconditions
                _log.Debug("Wait for any reconfig in process");
                // Processors are resumed before the reconfiguration wait; both are done before the
                // pins list is read.
                _ReleaseProcessors("Pulsepwrgood");
                _WaitForPendingReconfig("Pulsepwrgood");
                #endregion

                // Defaulting Arguments
                _log.Debug(string.Format("Checking for PNodePins. Debug Port = (0x{0:x8}). {1:HH mm ss FF}", debugPort.HardwareID, DateTime.Now));
                // The pins node carries the default timing values; without one there is nowhere to
                // get them from.
                List<PNodePins> pinList = debugPort.FindDescendants<PNodePins>();
                if ((pinList == null) || (pinList.Count == 0))
                {
                    throw new CommandsErrorException(string.Format("No reconfiginprogress but still no PNodePins available. Debug Port = (0x{0:x8}). {1:HH mm ss FF}", 
                                                                    debugPort.HardwareID, DateTime.Now));
                }
                _log.Debug(string.Format("Found PNodePins. Debug Port = (0x{0:x8}). {1:HH mm ss FF}", 
                                         debugPort.HardwareID,
                                         DateTime.Now));
                // Only the first pins node is used; each null argument is filled from its scan
                // object, so callers can override any subset.
                CScanHwRdpi hwrdpi = pinList[0].ScanHwRdpi;
                if (aTimeOut == null)
                {
                    _log.DebugFormat("TimeOut was defaulted get from CScanRDPI");
                    aTimeOut = hwrdpi.PulsePwrGoodTimeOut;
                }
                if (aSleep == null)
                {
                    _log.DebugFormat("Sleep was defaulted get from CScanRDPI");
                    aSleep = hwrdpi.PulsePwrGoodSleep;
                }
                if (aCount == null)
                {
                    _log.DebugFormat("aCount was defaulted get from CScanRDPI");
                    aCount = hwrdpi.PulsePwrGoodCount;
                }
                if (aHookPin == null)
                {
                    _log.DebugFormat("aHookPin was defaulted get from CScanRDPI");
                    aHookPin = hwrdpi.PulsePwrGoodHookPin;
                }

                _log.Debug(	"Pulsepwrgood(PNodeDebugPort debugPort) calling with following parameters. ");
                _log.Debug(string.Format( "Pulsepwrgood(debugPort = 0x{0:x8}) ", debugPort.HardwareID));
                _log.Debug(string.Format( "...TimeOut = {0}. ",aTimeOut));
                _log.Debug(string.Format( "...Sleep = {0}. ",  aSleep));
                _log.Debug(string.Format( "...Count = {0}. ",  aCount));
                _log.Debug(string.Format( "...HookPin = {0}. ",aHookPin));

                // Hook commands come from the control as a command set; the cast assumes the
                // control implements ICommandSets.
                IHooksCommands hookscmds = ((this._control as ICommandSets)).GetHooksCommands();

                _log.Debug("Pulsepwrgood(PNodeDebugPort debugPort) Lookup PNodeDomain. ");
                debugPort.FindAncestor<PNodeDomain>();

                // The helper needs DalControl for its event broker and debug port ID lookup.
                PulsePowerGoodHelper helper = new PulsePowerGoodHelper(_control as DalControl);
                try
                {
                    // Registration happens before any pin change, so a power-on event arriving
                    // quickly is not missed.
                    helper.RegisterForPowerOnEvent(debugPort);

                    // Only when power is present does the method wait for a loss; otherwise it
                    // goes straight to the finally block.
                    if (targetTopology.QueryPinAsserted(debugPort, "PwrGood"))
                    {
                        _log.DebugFormat("Pulsepwrgood(): PwrGood on hardware ID 0x{0:x8} true",
                                            debugPort.HardwareID);

                        // begin the wait for power loss
                        Thread WaitLoss = new Thread(_WaitForPowerLoss);
                        // The watcher runs as a background thread so it cannot keep the process
                        // alive if it is left behind.
                        WaitLoss.IsBackground = true;
                        WaitLoss.Start(debugPort);
                        // hold PREQ until the reset is done
                        hookscmds.Holdhook(debugPort, (uint)aHookPin, true);

                        // Join waits up to aTimeOut milliseconds and returns false if the watcher
                        // is still running; the hook is released either way.
                        bool thread_timeout = WaitLoss.Join(Convert.ToInt32(aTimeOut));
                        hookscmds.Holdhook(debugPort, (uint)aHookPin, false);

                        // On timeout the watcher is interrupted, which its handler treats as a
                        // normal exit, and the error text depends on the port's hardware type.
                        if (!thread_timeout)
                        {
                            WaitLoss.Interrupt();
                            StringBuilder sb = new StringBuilder();
                            if (debugPort.HardwareType == "Intel DbC")
                            {
                                sb.AppendFormat("This command has timed out. If using DbC3, this failure is expected (not architecturally supported).  If using DbC2 then this failure is not expected");
                                _log.ErrorFormat("Pulsepwrgood(): {0}", sb.ToString());
                                throw new CommandsErrorException(sb.ToString());
                            }
                            else
                            {
                                sb.AppendFormat("ERROR! Timed out waiting for power loss (hardware ID: 0x{0:x8})", debugPort.HardwareID);
                                _log.ErrorFormat("Pulsepwrgood(): {0}", sb.ToString());
                                throw new CommandsErrorException(sb.ToString());
                            }
                        }
                        else
                        {
                            // After power loss, waits aSleep milliseconds before the finally block
                            // pulses the hook.
                            Thread.Sleep((int)aSleep);
                        }
                    }
                    else
                    {
                        _log.Debug("Pulsepwrgood(): Power is already off.");
                    }
                }
                finally
                {
                    // Runs on success and on failure: if power is off, the hook pin is pulsed
                    // aCount times to bring it back.
                    if (!targetTopology.QueryPinAsserted(debugPort, "PwrGood"))
                    {
                        _log.DebugFormat("Pulsepwrgood(): PwrGood on hardware ID 0x{0:x8} false",
                                            debugPort.HardwareID);

                        hookscmds.Pulsehook(debugPort, (uint)aHookPin, true, (uint)aCount);
                    }
                    else
                    {
                        _log.Debug("Pulsepwrgood(): Power is on.");
                    }

                    // A restore timeout is only logged, not thrown; the helper is unsubscribed
                    // regardless.
                    bool isPwrGood = helper.WaitForPowerRestore((int)aTimeOut);
                    helper.UnregisterForPowerOnEvent();
                    if (!isPwrGood)
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendFormat("ERROR! Timed out waiting for power restore (hardware ID: 0x{0:x8})", debugPort.HardwareID);
                        _log.ErrorFormat("Pulsepwrgood(): {0}", sb.ToString());
                    }
                }

                // After a power cycle the target may reconfigure; a timeout here publishes a
                // warning and does not fail the command.
                string reconfigin_progress = _control.GetControlVariable("reconfiginprogress");
                if (!string.IsNullOrEmpty(reconfigin_progress) && reconfigin_progress.ToUpper() == "TRUE")
                {
                    int iTimeout = _control.GetReconfigTimeout();
                    if (!_control.WaitForReconfigToComplete(iTimeout))
                    {
                        _log.WarnFormat("Pulsepwrgood(): Timed out waiting for reconfiguration to complete within {0} milliseconds.", iTimeout);
                        _control.PublishWarning("Warning: Timed out waiting for reconfiguration to complete after pulsepwrgood().  Device list may not be accurate.");
                    }
                }

                {
                    // The counter is shared across threads, so the five 200 ms tries, about one
                    // second, are a budget for all threads together; once it runs out, one warning
                    // is published and the loop stops.
                    int lcounter = 0;
                    foreach (LNodeThread lnodeThread in targetTopology.FindAllThreadsOnTheSameDebugPort(debugPort))
                    {
                        // Each thread's execution service is fetched once, and polling continues
                        // while that thread still reports POWER_OFF.
                        for (IServiceExecutionControl execService = lnodeThread.GetService<IServiceExecutionControl>();
                                  (execService.ExecutionState == EExecutionState.POWER_OFF)
                                  && lcounter < 5;
                             lcounter++)
                        {
                            Thread.Sleep(200);
                        }
                        if (lcounter >= 5)
                        {
                            string warningMsg = string.Format("Warning: Timed out waiting for all the threads to report they are out of PowerOff State (hardware ID: 0x{0:x8})", 
                                                            debugPort.HardwareID);
                            _log.ErrorFormat("Pulsepwrgood(): {0}", warningMsg);
                            _control.PublishWarning(warningMsg);
                            break;
                        }
                    }
                }

                _log.Debug("Pulsepwrgood(PNodeDebugPort debugPort, Int32 aTimeOut, Int32 aSleep, UInt32 aCount, UInt32 aHookPin) done");
            }
            /// <summary>
            /// Waits until the PwrGood pin of the debug port is no longer asserted.
            /// </summary>
            /// <param name="debugPort">The debug port node to watch</param>
            private void _WaitForPowerLoss(object debugPort)
            {
                // Thread entry point, so the port arrives as object; null and wrong types are
                // rejected before polling.
                PNodeDebugPort pndp = null;
                if (debugPort == null)
                {
                    throw new ArgumentNullException("debugPort");
                }
                try
                {
                    pndp = (PNodeDebugPort)debugPort;
                }
                catch (InvalidCastException)
                {
                    throw new ArgumentException("debugPort could not be cast to PNodeDebugPort");
                }
                IServiceTargetTopology targetTopology = _control.ServiceBroker.GetService<IServiceTargetTopology>();
                try
                {
                    // Polls PwrGood every 10 ms until it drops; returning ends the Join in
                    // Pulsepwrgood.
                    while (targetTopology.QueryPinAsserted(pndp, "PwrGood"))
                    {
                        Thread.Sleep(10);   // 10ms sleep
                    }
                }
                catch (ThreadInterruptedException)
                {
                    // The caller gave up after its Join timeout and interrupted the wait.
                }
            }

            /// <summary>
            /// Turns a hardware event into a waitable signal for one debug port during a
            /// Pulsepwrgood call. Call order is Register, then WaitForPowerRestore, then
            /// Unregister.
            /// </summary>
            private class PulsePowerGoodHelper
            {
                /// <summary>
                /// ID of the watched port; 0 when no port was given.
                /// </summary>
                private int _poweronDebugPortId;
                private DalControl _control;
                /// <summary>
                /// Starts unsignalled; set only by the event handler.
                /// </summary>
                private ManualResetEvent _powerRestored = new ManualResetEvent(false);

                public PulsePowerGoodHelper(DalControl control)
                {
                    _control = control;
                }

                /// <summary>
                /// Signals only for the specific event code and for the watched port's ID; other
                /// events are ignored.
                /// </summary>
                private void _HardwareEventHandler(HardwareEventArgs args)
                {
                    // power on event for the watched debug port
                    if ((args.iEvent == 3) && (_poweronDebugPortId == args.iDebugPort))
                    {
                        _powerRestored.Set();
                    }
                }

                /// <summary>
                /// Looks up the port's ID, clears any earlier signal, then subscribes, so a stale
                /// signal cannot satisfy the next wait.
                /// </summary>
                public void RegisterForPowerOnEvent(PNodeDebugPort debugPort)
                {
                    _poweronDebugPortId = 0;
                    if (debugPort != null)
                    {
                        _poweronDebugPortId = _control.GetIDForDebugPort(debugPort);
                    }
                    _powerRestored.Reset();
                    _control.EventBroker.GetEventByDiscriminatorInstance<HardwareEventTopic, ICmdLibControl>(_control)
                                        .Subscribe(new Action<HardwareEventArgs>(_HardwareEventHandler));
                }

                /// <summary>
                /// Unsubscribes through the same event topic used in registration.
                /// </summary>
                public void UnregisterForPowerOnEvent()
                {
                    _control.EventBroker.GetEventByDiscriminatorInstance<HardwareEventTopic, ICmdLibControl>(_control)
                                        .Unsubscribe(new Action<HardwareEventArgs>(_HardwareEventHandler));
                }

                /// <summary>
                /// Returns true if the power-on signal arrives within the timeout in milliseconds.
                /// </summary>
                public bool WaitForPowerRestore(int msTimeout)
                {
                    return _powerRestored.WaitOne(msTimeout);
                }
            }

        #endregion

        #region Regs
            /// <summary>
            /// Fixed table of 32-bit register names handed to PrintRegs; the last line goes to
            /// PrintRegs' iopl branch because its first name contains "iopl".
            /// </summary>
            public string Regs(LNodeThread thread)
            {
                string[][] reglines = {
                new string[] {"eax", "ebx", "ecx", "edx"},
                new string[] {"esi", "edi", "ebp", "esp"},
                new string[] {"eip"},
                new string[] {"cs", "ss", "ds", "es", "fs", "gs"},
                new string[] {"eflags"},
                new string[] {"rflags.iopl"}
                    };
                return PrintRegs(thread, reglines);
            }
            /// <summary>
            /// Resolves a debug port the same way GetDebugPort does, but reports failure through
            /// ExceptionHelper, then delegates to the two-argument form.
            /// </summary>
            public virtual void Reset(string resetcommand)
            {
                _log.DebugFormat("Reset(resetcommand='{0}') in", resetcommand);
                if (resetcommand == null)
                {
                    throw new ArgumentNullException("resetcommand", "The reset command parameter is null.");
                }
                // First choice is the debug port above the first related uncore's pins; the
                // single-enabled-port fallback follows.
                PNodeDebugPort debugPort = null;
                IServiceTargetTopology svc = _control.ServiceBroker.GetService<IServiceTargetTopology>();
                List<LNodeUncore> relatedUncores = svc.LogicalRoot.FindRelatedLNodeUncores();
                if (relatedUncores.Count >= 1)
                {
                    PNodePins pins = relatedUncores[0].Pins;

                    if (pins != null)
                    {
                        // add in a null check to avoid failure
                        debugPort = pins.FindAncestor<PNodeDebugPort>();    // find the debug port that these pins are related to
                    }
                }

                if (debugPort == null)
                {
                    List<PNodeDebugPort> debugNodes = svc.PhysicalRoot.FindDescendants<PNodeDebugPort>(); // default to enabled nodes
                    if (debugNodes.Count == 1)
                    {
                        debugPort = debugNodes[0];
                    }
                }
                if (debugPort == null)
                {
                    string message = "ERROR! Unable to determine debug port, one must be specified!";
                    _log.ErrorFormat("Reset(): {0}", message);
                    throw ExceptionHelper.CreateException(message);
                }
                Reset(resetcommand, debugPort);
                _log.DebugFormat("Reset(resetcommand='{0}') out", resetcommand);
            }
            /// <summary>
            /// Dispatches on the command word: "target" resets through the debug port, "tap" resets
            /// each JTAG node under it, and anything else throws.
            /// </summary>
            public virtual void Reset(string resetcommand, PNodeDebugPort debugPort)
            {
                if (resetcommand == null)
                {
                    throw new ArgumentNullException("resetcommand", "The reset command parameter is null.");
                }
                if (debugPort == null)
                {
                    throw new ArgumentNullException("debugPort", "The debug port node parameter is null.");
                }
                _log.DebugFormat("Reset(resetcommand='{0}', debugPort={1}) in", resetcommand, debugPort.HardwareID);

                IServiceTargetTopology svc = _control.ServiceBroker.GetService<IServiceTargetTopology>();
                IJobService jobSvc = _control.ServiceBroker.GetService<IJobService>();

                // The match is exact and case-sensitive, so "Target" is not accepted.
                if (resetcommand.Equals("target"))
                {
                    ResetTarget(debugPort);
                }
                else if (resetcommand.Equals("tap"))
                {
                    // A port without JTAG nodes is an error rather than a silent no-op.
                    List<PNodeJtag> jtagNodes = debugPort.FindDescendants<PNodeJtag>();
                    if (jtagNodes.Count == 0)
                    {
                        string message = "ERROR! Unable to find a JTAG node to operate on!";
                        _log.ErrorFormat("Reset(): {0}", message);
                        throw ExceptionHelper.CreateException(message);
                    }
                    foreach (PNodeJtag jtagnode in jtagNodes)
                    {
                        ResetTap(jtagnode);
                    }
                    _log.Debug("Reset(): executed reset tap job");
                }
                else
                {
                    throw new CommandsErrorException(string.Format("'{0}' is not a recognized option for reset.", resetcommand));
                }
                _log.DebugFormat("Reset(resetcommand='{0}', debugPort={1}) out", resetcommand, debugPort.HardwareID);
            }

            #region Release processors
            /// <summary>
            /// Releases a processor from the outermost break I/O instruction state
            /// </summary>
            /// <param name="modeMsg">The message to be published to warn the break has been released.</param>
            private void _ReleaseProcessors(string modeMsg)
            {
                // Resumes halted threads before a disruptive operation and publishes a warning
                // naming it. All errors are logged and swallowed so the caller can continue.
                try
                {
                    _log.DebugFormat("_ReleaseProcessorsBeforeResettingTheTarget) in");
                    IServiceTargetTopology svc = _control.ServiceBroker.GetService<IServiceTargetTopology>();
                    IJobService jobSvc = _control.ServiceBroker.GetService<IJobService>();


                    // get the threads
                    List<LNodeThread> threads = svc.LogicalRoot.FindRelatedLNodeThreads();
                    // build a return list of threads that need to be released
                    // that are currently halted
                    List<Node> nodesToRelease = new List<Node>();
                    // Only threads currently HALTED are collected; running threads are left alone.
                    foreach (LNode thread in threads)
                    {
                        if (thread.GetService<IServiceExecutionControl>().ExecutionState == EExecutionState.HALTED)
                        {
                            nodesToRelease.Add(thread);
                        }
                    }

                    // check that we have halted threads to operate on
                    if (nodesToRelease.Count > 0)
                    {
                        try
                        {
                            _log.Debug("Releasing the processors before" + modeMsg);
                            // build up a warning message announcing the execution control release
                            string warningMsg = string.Format("Processor(s) found in halted state, releasing them before " + modeMsg);
                            _control.PublishWarning(warningMsg);

                            // GoAll resumes through the execution command set rather than per
                            // thread; the control must implement IServiceCommandsLibrary for this
                            // cast.
                            IExecutionCommands core = ((IServiceCommandsLibrary)_control).CommandSets.GetExecutionCommands();
                            core.GoAll();
                        }
                        catch (Exception e1)
                        {
                            _log.ErrorFormat("Encountered an error while releasing the processors:{0}{1}", Environment.NewLine, e1);
                        }
                    }
                }
                catch (Exception e0)
                {
                    // Outer catch covers failures while finding or querying threads.
                    _log.ErrorFormat("Encountered an error while releasing the processors:{0}{1}", Environment.NewLine, e0);
                }
                _log.DebugFormat("_ReleaseProcessors out");
            }
            #endregion
            /// <summary>
            /// Moves one JTAG chain's TAP to the reset state with a single job, after warning if
            /// any domain defers idle state transitions.
            /// </summary>
            public void ResetTap(PNodeJtag jtagNode)
            {
                if (jtagNode == null)
                {
                    throw new ArgumentNullException("jtagNode", "The Jtag node being requested to be reset is null.");
                }
                IServiceTargetTopology svc = _control.ServiceBroker.GetService<IServiceTargetTopology>();
                IJobService jobSvc = _control.ServiceBroker.GetService<IJobService>();

                bool deferred_idle_transitions = false;
                // Each domain in the physical tree is checked; one with deferred idle transitions
                // is enough to publish the warning.
                foreach (PNodeDomain domain in _control.GetPhysicalDeviceTree().FindDescendants<PNodeDomain>())
                {
                    IServicePreScanMediator preScanMediator = domain.GetService<IServicePreScanMediator>();
                    if (preScanMediator.DeferIdleStateTransitions)
                    {
                        deferred_idle_transitions = true;
                    }
                }
                if (deferred_idle_transitions)
                {
                    // warn about the deferred Idle transition mode
                    string warningMsg = "Warning: Manual scans mode is enabled; results may not be as expected.  Use 'itp.cv.manualscans = 0' first.";
                    _control.PublishWarning(warningMsg);
                }

                // reset the TAP state -- build the job and execute it
                IJob job = jobSvc.CreateJob("TAPReset");
                IBuilderJtag builder = jobSvc.GetBuilder<IBuilderJtag>(job.Main);
                // The job only drives the TAP state machine; it runs on the JTAG node itself.
                builder.GoToState(EJtagState.RESET, 8, EWait.NO);
                _log.Debug("Reset(): executing reset tap job...");
                _control.ExecuteJobNoData(job, jtagNode);
            }
            /// <summary>
            /// Refuses unsupported setups first, then resumes halted threads, drives a reset
            /// through the debug port and waits for reconfiguration.
            /// </summary>
            public void ResetTarget(PNodeDebugPort debugPort)
            {
                if (debugPort == null)
                {
                    throw new ArgumentNullException("debugPort", "The debug port node being requested to be reset is null.");
                }
                IServiceTargetTopology svc = _control.ServiceBroker.GetService<IServiceTargetTopology>();
                IJobService jobSvc = _control.ServiceBroker.GetService<IJobService>();

                // check for DBR not wired
                List<PNodePins> pinList = debugPort.FindDescendants<PNodePins>();
                // Only the first pins node is checked for an unwired DBR pin.
                if ((pinList.Count > 0) && (pinList[0].ScanHwRdpi.DbrPinNotWired))
                {
                    string errString = "ERROR: Resettarget is not supported. DBR pin is not wired";
                    _log.ErrorFormat("ResetTarget(): {0}", errString);
                    throw ExceptionHelper.CreateException(errString);
                }
                // Domains whose device type starts with "TNG_" are refused before any target
                // action.
                if ((debugPort.FindAncestor<PNodeDomain>()).DeviceType.StartsWith("TNG_"))
                {
                    string errString = string.Format("ResetTarget(): ERROR: Resettarget is not supported by this platform: {0}", "TNG_");
                    _log.ErrorFormat(errString);
                    throw ExceptionHelper.CreateException(errString);
                }

                // Threads must be resumed before the reset job runs, since this happens before the
                // driver reset.
                _ReleaseProcessors("reset target");

                #region Driver Reset
                // driver reset -- build the job and execute it
                IServiceBreakManager svcBreakMgr = debugPort.GetService<IServiceBreakManager>();
                // The break state is read before the reset, because the reset itself could change
                // it.
                bool breakActive = svcBreakMgr.IsBreakActive("RESETBREAK");
                IJob jobPulsePG = jobSvc.CreateJob("DriveReset");
                IBuilderExecutionControl builderExec = jobSvc.GetBuilder<IBuilderExecutionControl>(jobPulsePG.Main);
                builderExec.Reset(false);
                _log.Debug("ResetTarget(): executing reset target job...");
                _control.ExecuteJobNoData(jobPulsePG, debugPort);
                _log.Debug("ResetTarget(): executed reset target job.");
                // With the reset break active, waits two seconds after the reset before checking
                // reconfiguration.
                if (breakActive)
                {
                    _log.Debug("ResetTarget(): resetbreak set, pausing for 2 seconds after resetting target.");
                    System.Threading.Thread.Sleep(2000);
                }
                #endregion

                #region Reconfigure Target
                // Same reconfiguration wait as after Pulsepwrgood; a timeout only publishes a
                // warning.
                string reconfigin_progress = _control.GetControlVariable("reconfiginprogress");
                if (!string.IsNullOrEmpty(reconfigin_progress) && reconfigin_progress.ToUpper() == "TRUE")
                {
                    int iTimeout = _control.GetReconfigTimeout();
                    if (!_control.WaitForReconfigToComplete(iTimeout))
                    {
                        _log.WarnFormat("ResetTarget(): Timed out waiting for reconfiguration to complete within {0} milliseconds.", iTimeout);
                        _control.PublishWarning("Warning: Timed out waiting for reconfiguration to complete after resettarget().  Device list may not be accurate.");
                    }
                }
                #endregion
            }
        #endregion Reset

            #region Register display
                /// <summary>
                /// Renders register lines for Regs and Xmregs. EFLAGS is read once up front and
                /// used for both the flag names and the iopl field. Other lines print "name=value"
                /// pairs separated by four spaces.
                /// </summary>
                private string PrintRegs(LNodeThread thread, string[][] lines)
                {
                    StringBuilder regBuffer = new StringBuilder();

                    #region Read/Infer state
                    // Gets EFLAGS information
                    BitData reg = _control.GetRegister(thread, "archreg.eflags");
                    // The flag definition supplies the component list used for names and for
                    // locating iopl.
                    RegisterDefinition flagsDef = _control.GetRegisterDefinition("eflags");

                    #endregion

                    #region Display buffer
                    foreach (string[] line in lines)
                    {
                        // A line whose first name contains "eflags" prints the names of the
                        // nonzero flag fields, space separated; iopl and flags are skipped because
                        // they are not single-bit flags.
                        if (line[0].Contains("eflags"))  // Print out eflags bits
                        {
                            regBuffer.Append("eflags: ");
                            string s = "";
                            foreach (RegisterDefinition def in flagsDef.Components)
                            {
                                // ignore IOPL and flags fields
                                if ((def.Name != "iopl") && (def.Name != "flags"))
                                {
                                    // Each component's bits are pulled from the value read once,
                                    // so all flags come from one snapshot.
                                    UInt32 value = reg.Extract((int)def.StartBit, (int)def.BitSize);
                                    if (value != 0)
                                    {
                                        if (!string.IsNullOrEmpty(s))
                                        {   // prefix the string with a space after the first name
                                            s += " ";
                                        }
                                        s += def.Name;
                                    }
                                }
                            }
                            regBuffer.AppendFormat("{0}\n", s);
                        }
                        else if (line[0].Contains("iopl"))
                        {
                            // get the format of the iopl field first
                            RegisterDefinition ioplDef = _control.GetRegisterDefinition("iopl", flagsDef.Components);
                            // The iopl field is cut out of EFLAGS and printed without prefix using
                            // its own width.
                            string iopl = _FormatAsHexString(ioplDef, reg, ioplDef.StartBit, ioplDef.BitSize, false);
                            regBuffer.AppendFormat("iopl={0}\n", iopl);
                        }
                        else
                        {
                            StringBuilder sb2 = new StringBuilder();
                            foreach (string regName in line)
                            {
                                #region Create register prefix
                                // lookup the register name
                                RegisterDefinition regDef = _control.GetRegisterDefinition(regName);

                                // Unknown names are shown as given; known ones use the
                                // definition's name, right-aligned to 3 characters, so "r8" prints
                                // as " r8=".
                                string regDisplay = string.IsNullOrEmpty(regDef.Name) ? regName : regDef.Name;
                                if (sb2.Length > 0) sb2.Append("    ");   // spacing format
                                sb2.Append(string.Format("{0,3}=", regDisplay));
                                #endregion

                                #region Append register value
                                // Only registers with a definition are read from the thread, under
                                // "archreg."; unknown ones print "<???>" without a target access.
                                if (!string.IsNullOrEmpty(regDef.Name))
                                {
                                    BitData value = _control.GetRegister(thread, string.Format("archreg.{0}", regName));
                                    sb2.Append(_FormatAsHexString(regDef, value, false));
                                }
                                else
                                {
                                    sb2.Append("<???>");
                                }
                                #endregion
                            }
                            // flush the contents of the string buffer
                            regBuffer.AppendFormat("{0}\n", sb2.ToString()); // add new line
                        }
                    }
                    #endregion
                    return regBuffer.ToString();
                }
                /// <summary>
                /// Pairs a top parent register name with the name to display.
                /// </summary>
                struct DisplayRegs
                {
                    public DisplayRegs(string parent, string display)
                    {
                        topParentReg = parent;
                        displayReg = display;
                    }

                    public string topParentReg;
                    public string displayReg;
                }
            #endregion

        #region Status
            /// <summary>
            /// Appends a status block for devices that expose execution control; devices without
            /// that service add nothing. Any failure is wrapped in CommandsErrorException with the
            /// device type and the inner message.
            /// </summary>
            private void _StatusForDevice(LNode device, StringBuilder output, string packageName)
            {
                if (!string.IsNullOrEmpty(packageName))
                {
                    throw new NotImplementedException("Support for packages is not available at this time.");
                }
                try
                {
                    IServiceExecutionControl exec = device.GetService<IServiceExecutionControl>();
                    // Null execution service means there is nothing to report for this node.
                    if (exec != null)
                    {
                        EExecutionState execState = exec.ExecutionState;
                        output.AppendFormat("{0,-17}: {1}\n", "Status for", device.Name);

                        // show the processor status
                        output.AppendFormat("  {0,-15}: {1}\n", "Processor", execState);
                        // Only show the processor mode if the state is halted
                        if (execState == EExecutionState.HALTED)
                        {// Show the processor mode
                            // Mode is only queried while halted; the cast assumes the control is a
                            // DalControl.
                            EOperatingMode operatingMode = (_control as DalControl).GetOperatingMode(device);
                            output.AppendFormat("  {0,-15}: {1}\n", "Processor mode", operatingMode);
                        }
                        else
                        {// Show processor mode is not available if the processor is not in a halted state
                            // Otherwise the state name in lower case explains why the mode is
                            // missing.
                            output.AppendFormat("  {0,-15}: {1}\n", "Processor mode", "Unavailable while " + execState.ToString().ToLower());
                        }
                    }
                }
                catch (Exception e)
                {
                    throw new CommandsErrorException(string.Format("Cannot get status for device of type {0} ({1})",
                                                                                        device.GetType().Name, e.Message),
                                                        e);
                }
            }
            /// <summary>
            /// Provides information on the current target being used by the commands engine.
            /// </summary>
            /// <returns>The status text of all threads.</returns>
            public virtual string Status()
            {
                // Reports each thread the control knows about in one text block, in the order the
                // control returns them.
                StringBuilder output = new StringBuilder();

                // iterate over the threads
                List<LNodeThread> globalThreads = _control.GetThreads().ToList();
                foreach (LNodeThread item in globalThreads)
                {
                    _StatusForDevice(item, output, null);
                }

                return output.ToString();
            }
            /// <summary>
            /// Provides status information on a specific logical node
            /// </summary>
            /// <param name="device">The logical device to obtain status information about</param>
            /// <returns>The status text of the device.</returns>
            public virtual string Status(LNode device)
            {
                if (device == null) { throw new ArgumentNullException("device"); }
                StringBuilder output = new StringBuilder();
                _StatusForDevice(device, output, null);
                return output.ToString();
            }
            /// <summary>
            /// Passes the package name through, where a non-empty value throws
            /// NotImplementedException.
            /// </summary>
            public virtual string Status(LNode device, string packageName)
            {
                if (device == null) { throw new ArgumentNullException("device"); }
                StringBuilder output = new StringBuilder();
                _StatusForDevice(device, output, packageName);
                return output.ToString();
            }
        #endregion Status

            #region Tapport
            /// <summary>
            /// Returns the device's position on its JTAG chain; devices whose Jtag object is not an
            /// IJtagDevice throw.
            /// </summary>
            public virtual int Tapport(LNode device)
            {
                if (device == null) { throw new ArgumentNullException("device"); }

                int retVal;
                IJtagDevice jtagDevice = device.Jtag as IJtagDevice;
                if (jtagDevice == null)
                {
                    throw new CommandsErrorException(string.Format("The device {0} does not have a tap port.", device.Name));
                }
                retVal = (int)jtagDevice.TapPosition;
                return retVal;
            }
            #endregion

            #region Tapresetidcodes
            /// <summary>
            /// Forces a TAP reset on each JTAG chain of each debug port and lists the captured ID
            /// codes. Device numbers run on across chains and ports, so the first code on the
            /// second chain continues after the last code on the first.
            /// </summary>
            public virtual string Tapresetidcodes()
            {
                _log.Debug("Tapresetidcodes() in");
                IServiceTargetTopology svc = _control.ServiceBroker.GetService<IServiceTargetTopology>();

                // find all the Debug Ports in the system
                PNodeDebugPort[] debugPorts = _control.GetDebugPorts();

                // then walk all the JTAG ports on each debug port
                // then capture each idcode on the JTAG port after a forced TAP reset

                StringBuilder output = new StringBuilder();
                // iterate over all the idcodes counting them for the device numbering
                uint totalDevNums = 0;

                _log.DebugFormat("Tapresetidcodes(): # of debug ports = {0}", debugPorts.Length);
                foreach (PNodeDebugPort debugPortItem in debugPorts)
                {
                    // count the number of chains on each debug port
                    List<PNodeJtag> jtagChainList = debugPortItem.FindDescendants<PNodeJtag>();
                    _log.DebugFormat("Tapresetidcodes(): # of chains on debug port {0:x8} = {1}", debugPortItem.HardwareID, jtagChainList.Count);
                    foreach (PNodeJtag jtagChain in jtagChainList)
                    {
                        // query each jtag port using capturetapreset
                        List<UInt32?> idcodes;
                        ETdiTdoContinuity tdoStreamContinuity;
                        // Each capture returns a list with an entry per device found, with null
                        // where no code was seen, and a continuity result that is only logged.
                        svc.CaptureTapReset(jtagChain, 100, out idcodes, out tdoStreamContinuity);
                        _log.DebugFormat("Tapresetidcodes(): # of idcodes on chain {0} = {1}", jtagChain.Chain, idcodes.Count);
                        _log.DebugFormat("Tapresetidcodes(): continuity on chain {0} = {1}", jtagChain.Chain, tdoStreamContinuity);

                        // iterate over all the idcodes and display
                        for (int subIndex = 0; subIndex < idcodes.Count; subIndex++)
                        {
                            string devNumString = string.Format("Device {0} = ", totalDevNums);

                            string idCodeString = "";
                            // Null entries print "<no idcode>" but still take a device number.
                            if (idcodes[subIndex] != null)
                            {
                                idCodeString = string.Format("{0:x8}", idcodes[subIndex]);
                            }
                            else
                            {
                                idCodeString = "<no idcode>";
                            }
                            _log.DebugFormat("Tapresetidcodes(): {0}{1}", devNumString, idCodeString);
                            output.AppendFormat("{0}{1}\n", devNumString, idCodeString);
                            totalDevNums++;
                        }
                    }
                }

                _log.Debug("Tapresetidcodes() out");
                return output.ToString();
            }
            /// <summary>
            /// Same capture walk as Tapresetidcodes, adding up entry counts instead of formatting
            /// them; each call resets every chain again.
            /// </summary>
            public virtual int Tapresetidcodescount()
            {
                _log.Debug("Tapresetidcodescount() in");

                IServiceTargetTopology svc = _control.ServiceBroker.GetService<IServiceTargetTopology>();

                // find all the Debug Ports in the system
                PNodeDebugPort[] debugPorts = _control.GetDebugPorts();

                // then walk all the JTAG ports on each debug port
                // then capture each idcode on the JTAG port after a forced TAP reset

                // iterate over all the idcodes counting them for the device numbering
                int totalDevNums = 0;

                _log.DebugFormat("Tapresetidcodescount(): # of debug ports = {0}", debugPorts.Length);
                foreach (PNodeDebugPort debugPortItem in debugPorts)
                {
                    // count the number of chains on each debug port
                    List<PNodeJtag> jtagChainList = debugPortItem.FindDescendants<PNodeJtag>();
                    _log.DebugFormat("Tapresetidcodescount(): # of chains on debug port {0:x8} = {1}", debugPortItem.HardwareID, jtagChainList.Count);
                    foreach (PNodeJtag jtagChain in jtagChainList)
                    {
                        // query each jtag port using capturetapreset
                        List<UInt32?> idcodes;
                        ETdiTdoContinuity tdoStreamContinuity;
                        svc.CaptureTapReset(jtagChain, 100, out idcodes, out tdoStreamContinuity);
                        _log.DebugFormat("Tapresetidcodescount(): # of idcodes on chain {0} = {1}", jtagChain.Chain, idcodes.Count);
                        _log.DebugFormat("Tapresetidcodescount(): continuity on chain {0} = {1}", jtagChain.Chain, tdoStreamContinuity);

                        // Null entries are counted too, matching the numbering in Tapresetidcodes.
                        totalDevNums += idcodes.Count;
                    }
                }

                _log.Debug("Tapresetidcodescount() out");
                return totalDevNums;
            }
            #endregion Tapresetidcodes

            #region Upload
            /// <summary>
            /// Transfers the selected type of data starting at a logical user memory address from the target to the host system.
            /// </summary>
            public virtual void Upload(LNodeThread thread, string filename, Address address, Address toAddress, bool overwrite)
            {
                // Converts an end address into an inclusive byte length, then delegates to the
                // length form; the start must not be above the end.
                _log.DebugFormat("Upload(thread = '{0}', filename = '{1}', address = '{2}', toAddress = '{3}', overwrite = '{4}') in",
                                 thread.Name, filename, address, toAddress, overwrite);
                if (address == null) { throw new ArgumentNullException("address"); }
                if (toAddress == null) { throw new ArgumentNullException("toAddress"); }

                TargAddr physicalAddress = AddressConverter.EvaluateToAddress(thread,
                                                                              address.RawAddress,
                                                                              null, null,
                                                                              _control);
                TargAddr physicalAddress2 = AddressConverter.EvaluateToAddress(thread,
                                                                               toAddress.RawAddress,
                                                                               null, null,
                                                                               _control);
                // check for overflow
                if (physicalAddress2.Offset < physicalAddress.Offset)
                {
                    throw new ArgumentOutOfRangeException(string.Format("toAddress ({0}) must be >= address ({1})",
                                                                        toAddress,
                                                                        address));
                }
                // convert the toAddress into an offset relative to address
                uint toOffset = (uint)((physicalAddress2.Offset - physicalAddress.Offset) + 1);
                // For example 0x1000 to 0x1fff gives 0x1000 bytes.
                Upload(thread, filename, address, toOffset, overwrite);
                _log.Debug("Upload() out");
            }
            /// <summary>
            /// Transfers the selected type of data starting at a logical user memory address with the specified number of 
            /// type units from the target to the host system.
            /// </summary>
            public virtual void Upload(LNodeThread thread, string filename, Address address, UInt32 length, bool overwrite)
            {
                // Copies target memory to a file in 4 KiB reads; a read that returns nothing ends
                // the copy early without an error.
                if (thread == null) { throw new ArgumentNullException("thread"); }
                _log.DebugFormat("Upload(thread = '{0}', filename = '{1}', address = '{2}', length = '{3}', overwrite = '{4}') in",
                                 thread.Name, filename, address, length, overwrite);
                if (string.IsNullOrEmpty(filename)) { throw new ArgumentNullException("filename"); }
                if (address == null) { throw new ArgumentNullException("address"); }

                if (length > int.MaxValue)
                {
                    string error = string.Format("The length must be less than {0} bytes", int.MaxValue);
                    throw new ArgumentOutOfRangeException("length", error);
                }
                else
                { 
                    // Counts bytes as size-1 elements for the large-transfer warning.
                    _CheckMemAccessLimit(length, 1);
                    // Read from the memory area and write into the file
                    FileStream outFile = null;
                    // Same file mode choice as Memsave: CreateNew when not overwriting.
                    FileMode mode = (overwrite) ? FileMode.Create : FileMode.CreateNew;
                    try
                    {
                        TargAddr physicalAddress = AddressConverter.EvaluateToAddress(thread,
                                                                              address.RawAddress,
                                                                              null, null,
                                                                              _control);
                        outFile = new FileStream(filename, mode, FileAccess.Write);
                        MemoryAccess ma = new MemoryAccess(_control);
                        // Smaller chunks than Memblock; this loop does not check the cancel flag.
                        int chunkSize = 4096;  // read the memory in 4k chunks at a time
                        long bytesWritten = 0;

                        # region Write bytes to the file
                        // Example: length 10000 reads 4096, 4096, then 1808 bytes.
                        while (bytesWritten < length)
                        {
                            if (bytesWritten + chunkSize > length)
                            {
                                chunkSize = (int)length - (int)bytesWritten;
                            }
                            BitData memory = ma.ReadMemory(thread, physicalAddress, (uint)chunkSize);
                            // A null or empty read stops the loop; the file keeps what was written
                            // so far.
                            if ((memory == null) || (memory.BitSize == 0))
                            {
                                break;
                            }
                            // write data out to the file with the selected mode
                            int bytesRead = (memory.BitSize + 7) / 8;
                            // Writes exactly the bytes returned, which can be fewer than
                            // requested.
                            outFile.Write(memory.ReadByteArray(0, bytesRead), 0, bytesRead);
                            bytesWritten += bytesRead;

                            // Advances by the bytes actually read, so the next read continues
                            // where this one ended.
                            physicalAddress.Offset += (uint)bytesRead;
                        }
                        _log.DebugFormat("Upload(): bytes read from memory: {0}", bytesWritten);
                        # endregion
                    }
                    catch (Exception e)
                    {
                        _log.Error(e);
                        // On error the partly written file is closed and deleted, then the
                        // exception is rethrown.
                        if (outFile != null)
                        {   // try to delete the file since it's a bit weird to have a zero byte file
                            try
                            {
                                // on an early exit we cleanup the file
                                outFile.Close();
                                File.Delete(filename);
                                // if we get this far, we no longer try to close the file
                                outFile = null;
                            }
                            catch (Exception e2)
                            {
                                _log.ErrorFormat("Error closing and deleting {0}:{1}{2}", filename, Environment.NewLine, e2);
                            }
                        }
                        throw;
                    }
                    finally
                    {
                        if (outFile != null)
                        {
                            try
                            {
                                outFile.Flush();
                                outFile.Close();
                            }
                            finally
                            {
                                ((IDisposable)outFile).Dispose();
                            }
                        }
                    }
                }
                _log.Debug("Upload() out");
            }
            #endregion Upload

            #region Wait
                /// <summary>
                /// ORs every EventType value into a mask and rejects any bit outside it. For
                /// instance, with members on bits 0 to 2 the mask would be 7, and an argument of 8
                /// would throw.
                /// </summary>
                private void _ValidateEventType(int events)
                {
                    int eventMask = 0;
                    foreach (EventType item in Enum.GetValues(typeof(EventType)))
                    {
                        eventMask |= (int)item;
                    }

                    if ((~eventMask & events) != 0)
                    {
                        throw new ArgumentOutOfRangeException("events", "EventType is not valid");
                    }
                }
            /// <summary>
            /// Integer form for callers without the enum; the value may combine several flags.
            /// </summary>
            public virtual bool WaitForEvent(int events)
            {
                _ValidateEventType(events);
                // convert the type
                EventType type = (EventType)events;
                return Wait(type);
            }
            public virtual bool WaitForEvent(int events, UInt32 seconds)
            {
                _ValidateEventType(events);
                // convert the type
                EventType type = (EventType)events;
                return Wait(type, seconds);
            }
            /// <summary>
            /// -1 cast to UInt32 is the "no timeout" marker that the overloads test with
            /// (int)seconds == -1.
            /// </summary>
            public virtual void Wait()
            {
                int waitFor = -1;
                Wait((UInt32)waitFor);
            }
            /// <summary>
            /// Passes the same -1 marker, so the wait has no deadline.
            /// </summary>
            public virtual bool Wait(EventType eEvent)
            {
                int timeout = -1;
                return Wait(eEvent, (UInt32)timeout);
            }
            /// <summary>
            /// Waits for each requested kind in turn against one shared deadline: TARGET with the
            /// full time, then TAP with what remains, then any other flags through the control.
            /// </summary>
            public virtual bool Wait(EventType eEvents, UInt32 seconds)
            {
                DateTime startTime = DateTime.Now;
                bool success = false;
                // TARGET and TAP both use the thread-halt wait; only the remaining flags go to
                // WaitForEventComplete.
                if ( (eEvents & EventType.TARGET) == EventType.TARGET)
                {
                    success = Wait(seconds);
                }
                int wait = -1;

                TimeSpan elapsed = DateTime.Now.Subtract(startTime);
                UInt32 elapsedSeconds = (UInt32)elapsed.TotalSeconds;
                // Remaining seconds after the previous step. With 10 seconds and a 4-second target
                // wait, 6 remain; once time is used up, later steps are skipped and the earlier
                // result is returned.
                UInt32 remaining = ((int)seconds == wait) ? ((UInt32)wait) : ((seconds > elapsedSeconds) ? (seconds - elapsedSeconds) : 0);
                if ((remaining > 0) && ((eEvents & EventType.TAP) == EventType.TAP))
                {
                    success = Wait(remaining);
                }

                elapsed = DateTime.Now.Subtract(startTime);
                elapsedSeconds = (UInt32)elapsed.TotalSeconds;
                remaining = ((int)seconds == wait) ? ((UInt32)wait) : ((seconds > elapsedSeconds) ? (seconds - elapsedSeconds) : 0);
                // Other flags are only waited for if any bit besides TARGET and TAP is set.
                if ((remaining > 0) && ((eEvents & ~(EventType.TARGET | EventType.TAP)) != 0))
                {
                    // Seconds become milliseconds; the no-timeout marker becomes -1 after the int
                    // cast.
                    UInt32 millisec = ((int)seconds == wait) ? ((UInt32)wait) : (remaining * (UInt32)1000);

                    // the "Wait" command returns true if the event occurred within the timeout period
                    success = _control.WaitForEventComplete(eEvents, (int)millisec);
                }
                return success;
            }
            /// <summary>
            /// Null thread means "wait on the enabled threads, or the uncores if there are none".
            /// </summary>
            public virtual bool Wait(UInt32 seconds)
            {
                LNodeThread thread = null;
                return Wait(thread, seconds);
            }
            public virtual void Wait(LNodeThread thread)
            {
                int waitFor = -1;
                Wait(thread, (UInt32)waitFor);
            }
            /// <summary>
            /// Repeats one-second wait jobs until the target reports halted or a wait-type state,
            /// or the deadline passes. With seconds 0 one iteration still runs, because the first
            /// check compares the start time with itself.
            /// </summary>
            public virtual bool Wait(LNodeThread thread, UInt32 seconds)
            {
                bool success = false;
                int waitFor = -1;
                DateTime stime = DateTime.Now;
                // The -1 marker gives a deadline of DateTime.MaxValue, so only success ends the
                // loop.
                DateTime wtime = ((int)seconds == waitFor) ? DateTime.MaxValue : stime.AddSeconds((double)seconds);

                // setup loop variables and timing
                UInt32 ms = 1000; // 1 sec wait time

                // spin in a loop
                for (; stime <= wtime && !success; stime = DateTime.Now)
                {
                    // issue wait for 1 second
                    IJobService svc = _control.ServiceBroker.GetService<IJobService>();
                    IJob job = svc.CreateJob(string.Format("Wait {0} millisecs Job", ms));
                    IBuilderExecutionControl builderEc = svc.GetBuilder<IBuilderExecutionControl>(job.Main);
                    IBuilderFlowControl builderFlow = svc.GetBuilder<IBuilderFlowControl>(job.Main);
                    // The wait step sits in a safe-cancel section so it can be interrupted
                    // cleanly.
                    builderFlow.SafeCancelSectionStart();
                    builderEc.Wait(ms);
                    // Filled only when no thread is given; the check below uses the same list that
                    // ran the job.
                    List<Node> threads = null; // select the enabled threads at this moment
                    try
                    {
                        if (thread != null)
                        {   // Execute the wait on a single Node
                            _control.ExecuteJob(job, thread);
                        }
                        else    // if thread is null select the default nodes
                        {   // Execute the wait on a Pod
                            // With no enabled threads, the wait runs on the uncores instead.
                            threads = new List<Node>(_control.GetGlobalContextEnabledThreads());
                            if (threads.Count == 0)
                            {
                                List<Node> uncores = new List<Node>(_control.GetUncores());
                                _control.ExecuteJob(job, uncores);
                            }
                            else
                            {
                                _control.ExecuteJobMultiPod(job, threads);
                            }
                        }
                    }
                    catch (Exception e)
                    {   // break can happen on a wait
                        // Errors such as a break during the wait are logged, not thrown, so the
                        // state check below still runs.
                        _log.ErrorFormat("Encountered an error in wait() command, but continuing to wait for probe mode entry :{0}{1}", Environment.NewLine, e);
                    }
                    // check value
                    if (thread == null)
                    {
                        // Success needs every node in the chosen group to qualify; the first
                        // failure stops the check for this round.
                        if (threads.Count == 0)
                        {
                            foreach (LNodeUncore uncore in _control.GetUncores())
                            {
                                success = _CheckExecutionState(uncore);
                                if (!success)
                                {
                                    break;
                                }
                            }
                        }
                        else
                        {
                            foreach (Node node in threads)
                            {
                                success = _CheckExecutionState(node);
                                if (!success)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Single-thread wait checks only that thread.
                        success = _CheckExecutionState(thread);
                    }
                }
                return success;
            }
            /// <summary>
            /// HALTED counts as stopped, as does any state in the enum range from WAITING to
            /// ERROR_COMMS, so the result depends on the enum's member order.
            /// </summary>
            private bool _CheckExecutionState(Node device)
            {
                bool breakRetVal = false;
                EExecutionState execState = device.GetService<IServiceExecutionControl>().ExecutionState;
                if ((execState == EExecutionState.HALTED) ||
                        ((execState >= EExecutionState.WAITING) &&
                         (execState <= EExecutionState.ERROR_COMMS)))
                {
                    breakRetVal = true;
                }
                return breakRetVal;
            }
            #endregion Wait

        #region Wport
        /// <summary>
        /// 16-bit I/O read; the port must be at most 0xfffe.
        /// </summary>
        public virtual BitData Wport(LNodeThread thread, UInt32 portNumber)
        {
            if (thread == null) { throw new ArgumentNullException("thread"); }
            return _IORead(thread, portNumber, EAccessWidth.WIDTH_16);
        }
        public virtual void Wport(LNodeThread thread, UInt32 portNumber, ushort newValue)
        {
            if (thread == null) { throw new ArgumentNullException("thread"); }
            // The ushort widens to UInt32 and is written as a 16-bit access.
            _IOWrite(thread, portNumber, EAccessWidth.WIDTH_16, newValue);
        }
        public virtual void Wport(LNodeThread thread, UInt32 portNumber, BitData newValue)
        {
            if (thread == null) { throw new ArgumentNullException("thread"); }
            // Explicit BitData to UInt32 conversion, then a 16-bit access.
            _IOWrite(thread, portNumber, EAccessWidth.WIDTH_16, (UInt32)newValue);
        }
        #endregion

        #region Xmregs
        /// <summary>
        /// 64-bit register table passed to PrintRegs; segment entries use dotted definition paths,
        /// and the final "iopl" line goes to the iopl branch.
        /// </summary>
        public String Xmregs(LNodeThread thread)
        {
            // register string to exchange
            string[][] reglines = 
                {
                new string[] {"rip", "rax", "rbx"},
                new string[] {"rcx", "rdx", "rsi"},
                new string[] {"rdi", "rbp", "rsp"},
                new string[] {"r8", "r9", "r10"},
                new string[] {"r11", "r12", "r13"},
                new string[]{"r14", "r15"},
                new string[] {"csas.cs", "ssas.ss", "dsas.ds", "esas.es", "fsas.fs", "gsas.gs"},
                new string[] {"eflags"},
                new string[] {"iopl"}
                };
            return PrintRegs(thread, reglines );
        }
        #endregion
        #endregion
    }
}
