// Stand-in for the host framework's builders: procedures that record operations, the builder
// interfaces, break objects, target addresses. It is not the real host: each recorded operation
// is a small serializable object that changes or reads the simulated target when its job runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.DfxHooks;
using Intel.DAL.Services.RegBus;
using Intel.DAL.Services.TargetTopology;
using Simulation;

namespace Intel.DAL.Builders
{
    /// <summary>
    /// A list of operations that a job runs.
    /// </summary>
    public interface IProcedure
    {
    }

    /// <summary>
    /// The stand-in procedure: recorded operations in order; serializable so that a saved scan
    /// message loads and runs again.
    /// </summary>
    [Serializable]
    public class Procedure : IProcedure
    {
        /// <summary>
        /// The recorded operations.
        /// </summary>
        public List<Operation> Operations { get; } = new List<Operation>();
    }

    /// <summary>
    /// One recorded operation.
    /// </summary>
    [Serializable]
    public abstract class Operation
    {
        /// <summary>
        /// Applies the operation to the target of the context and adds what it reads to the
        /// context's result.
        /// </summary>
        public abstract void Run(OperationContext context);
    }

    /// <summary>
    /// What an operation runs on: the node, the simulated target, the result tree.
    /// </summary>
    public class OperationContext
    {
        private readonly CancellationToken _cancel;

        /// <summary>
        /// A context for running a job on a node.
        /// </summary>
        public OperationContext(Node node, StateTreeNode result, CancellationToken cancel)
        {
            Node = node;
            Result = result;
            _cancel = cancel;
        }

        /// <summary>
        /// The node the job runs on.
        /// </summary>
        public Node Node { get; private set; }

        /// <summary>
        /// The root of the state tree the job gives back.
        /// </summary>
        public StateTreeNode Result { get; private set; }

        /// <summary>
        /// The simulated target of the node.
        /// </summary>
        public SimTarget Target
        {
            get { return Node.Topology.Target; }
        }

        /// <summary>
        /// The simulated thread of a thread node; null for other nodes.
        /// </summary>
        public SimThread Thread
        {
            get { return Node is LNodeThread ? ((LNodeThread)Node).SimThread : null; }
        }

        /// <summary>
        /// The simulated thread of a thread node; throws for other nodes.
        /// </summary>
        public SimThread RequireThread()
        {
            if (Thread == null)
            {
                throw new ArgumentException(String.Format("'{0}' is not a thread", Node.Name));
            }
            return Thread;
        }

        /// <summary>
        /// Stops the job when it was asked to stop.
        /// </summary>
        public void ThrowIfCanceled()
        {
            _cancel.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Adds a node with a value to the result and returns it.
        /// </summary>
        public StateTreeNode Add(string name, object value = null)
        {
            return Result.Add(name, value);
        }
    }

    /// <summary>
    /// Base of the stand-in builders: records operations into a procedure.
    /// </summary>
    public abstract class BuilderBase
    {
        /// <summary>
        /// A builder recording into a procedure.
        /// </summary>
        protected BuilderBase(Procedure procedure)
        {
            Procedure = procedure;
        }

        /// <summary>
        /// The procedure recorded into.
        /// </summary>
        public Procedure Procedure { get; private set; }

        /// <summary>
        /// Records an operation.
        /// </summary>
        protected void Add(Operation operation)
        {
            Procedure.Operations.Add(operation);
        }
    }

    #region enums

    /// <summary>
    /// Kind of access an address is used for.
    /// </summary>
    public enum EAccessType
    {
        Data,
        Code,
        Stack,
    }

    /// <summary>
    /// Width of one memory or I/O access, in bytes.
    /// </summary>
    public enum EAccessWidth
    {
        W_BYTE = 1,
        WIDTH_8 = W_BYTE,
        W_WORD = 2,
        WIDTH_16 = W_WORD,
        W_DWORD = 4,
        WIDTH_32 = W_DWORD,
        W_QWORD = 8,
        W_OWORD = 16,
    }

    /// <summary>
    /// Kind of a target address.
    /// </summary>
    public enum EAddressType
    {
        Logical,
        LINEAR = Logical,
        eLin = Logical,
        Physical,
        ePhysical = Physical,
        PHYSICAL_DATA = Physical,
        PHYSICAL_WITH_COVERAGE,
        GuestPhysical,
        GUEST_PHYSICAL = GuestPhysical,
        Virtual2Fld,
        TWO_FIELD_VIRTUAL = Virtual2Fld,
        VIRTUAL = Virtual2Fld,
        eVirtual = Virtual2Fld,
        Virtual3Fld,
        THREE_FIELD_VIRTUAL = Virtual3Fld,
        CodeVirtual2Fld,
        CODE_VIRTUAL = CodeVirtual2Fld,
        DataVirtual2Fld,
        DATA_VIRTUAL = DataVirtual2Fld,
        StackVirtual2Fld,
        STACK_VIRTUAL = StackVirtual2Fld,
        LOGICAL_CODE,
        LOGICAL_DATA,
        LOGICAL_SS,
        LOGICAL_TSS,
    }

    /// <summary>
    /// What a redirection break does when it triggers.
    /// </summary>
    public enum EBreakAction
    {
        Continue,
        Break,
        Restart,
    }

    /// <summary>
    /// Break-all setting of a platform.
    /// </summary>
    public enum EBreakAll
    {
        None,
        NONE = None,
        Off = None,
        Global,
        Unknown,
    }

    /// <summary>
    /// Which threads a hardware break applies to.
    /// </summary>
    public enum EHwBreakScope
    {
        Any,
        Local,
        Thread,
    }

    /// <summary>
    /// What a hardware break triggers on.
    /// </summary>
    public enum EHwBreakType
    {
        Execute,
        ExecuteTriggerOnly,
        DataWriteOnly,
        DataReadOnly,
        DataTriggerOnly,
        IoTrigger,
        CofBranch,
        CofCall,
        CofRET,
        CofIRET,
    }

    /// <summary>
    /// States of the JTAG TAP controller.
    /// </summary>
    public enum EJtagState
    {
        RESET,
        RunTestIdle,
        CaptureDR,
        ShiftDR,
        PauseDR,
        CaptureIR,
        ShiftIR,
        IR_SHIFT = ShiftIR,
        PauseIR,
    }

    /// <summary>
    /// Whether the bits shifted in at TDI came out at TDO.
    /// </summary>
    public enum ETdiTdoContinuity
    {
        Continuous,
        Broken,
    }

    /// <summary>
    /// What a JTAG state change waits on.
    /// </summary>
    public enum EWait
    {
        None,
        NO = None,
        Jtck,
    }

    #endregion

    #region exceptions

    /// <summary>
    /// Base of the builders' exceptions.
    /// </summary>
    public class BuilderException : Exception
    {
        /// <summary>
        /// Creates the exception with its message.
        /// </summary>
        public BuilderException(string message) : base(message)
        {
        }
    }

    /// <summary>Thrown when a register is a shadow that cannot be written.</summary>
    public class ShadowRegisterException : BuilderException
    {
        /// <summary>Creates the exception.</summary>
        public ShadowRegisterException(string message) : base(message) { }
    }

    /// <summary>Thrown when an architectural register is a shadow that cannot be written.</summary>
    public class ArchRegShadowRegisterException : BuilderException
    {
        /// <summary>Creates the exception.</summary>
        public ArchRegShadowRegisterException(string message) : base(message) { }
    }

    /// <summary>Thrown when writing back an operation's result fails.</summary>
    public class BuilderProcessWritebackException : BuilderException
    {
        /// <summary>Creates the exception.</summary>
        public BuilderProcessWritebackException(string message) : base(message) { }
    }

    /// <summary>Thrown when execution control fails inside.</summary>
    public class ExecutionControlInternalException : BuilderException
    {
        /// <summary>Creates the exception.</summary>
        public ExecutionControlInternalException(string message) : base(message) { }
    }

    /// <summary>Thrown when a run-control procedure is already running.</summary>
    public class ExecutionControlProcAlreadyRunningException : BuilderException
    {
        /// <summary>Creates the exception.</summary>
        public ExecutionControlProcAlreadyRunningException(string message) : base(message) { }
    }

    /// <summary>Thrown when not every thread could be started.</summary>
    public class ExecutionControlUnableToGoAllException : BuilderException
    {
        /// <summary>Creates the exception.</summary>
        public ExecutionControlUnableToGoAllException(string message) : base(message) { }
    }

    /// <summary>Thrown when a VMCS field encoding is not valid.</summary>
    public class MemoryInvalidVMCSEncodingException : BuilderException
    {
        /// <summary>Creates the exception.</summary>
        public MemoryInvalidVMCSEncodingException(string message) : base(message) { }
    }

    /// <summary>Thrown when a VMCS access needs VMX operation.</summary>
    public class MemoryNotInVMXModeException : BuilderException
    {
        /// <summary>Creates the exception.</summary>
        public MemoryNotInVMXModeException(string message) : base(message) { }
    }

    /// <summary>Thrown when an operation needs a halted thread.</summary>
    public class ProcessorNotHaltedException : BuilderException
    {
        /// <summary>Creates the exception.</summary>
        public ProcessorNotHaltedException(string message) : base(message) { }
    }

    /// <summary>Thrown when the target signals an RDPI error.</summary>
    public class RDPIErrorSignalReceivedException : BuilderException
    {
        /// <summary>Creates the exception.</summary>
        public RDPIErrorSignalReceivedException(string message) : base(message) { }
    }

    /// <summary>Thrown when an address text has no known type.</summary>
    public class UnsupportedAddressException : BuilderException
    {
        /// <summary>Creates the exception.</summary>
        public UnsupportedAddressException(string message) : base(message) { }
    }

    #endregion

    #region builder interfaces

    /// <summary>Reads and writes architectural registers.</summary>
    public interface IBuilderArchReg
    {
        /// <summary>Reads a register; the result is a child named after its last name segment.</summary>
        void Read(string registerName);

        /// <summary>Writes a register.</summary>
        void Write(string registerName, BitData newValue);
    }

    /// <summary>Requests, releases, enables and disables breaks.</summary>
    public interface IBuilderBreakManager
    {
        /// <summary>Disables a break by name.</summary>
        void DisableBreak(string breakpointName);

        /// <summary>Enables a break by name.</summary>
        void EnableBreak(string breakpointName);

        /// <summary>Removes a break by name.</summary>
        void ReleaseBreak(string name);

        /// <summary>Removes every hardware break.</summary>
        void RemoveHardwareBreaks();

        /// <summary>Removes every software break.</summary>
        void RemoveSoftwareBreaks();

        /// <summary>Adds a break (or replaces the one of the same name).</summary>
        void RequestBreak(Break rBreak);
    }

    /// <summary>Requests and parameterizes DFx hooks.</summary>
    public interface IBuilderDfxHooks
    {
        /// <summary>Sets a parameter of a hook.</summary>
        void PutParameter(string key, string item, DfxValue value);

        /// <summary>Releases a hook.</summary>
        void ReleaseDfxHook(string key);

        /// <summary>Requests a hook.</summary>
        void RequestDfxHook(string key);
    }

    /// <summary>Run control of threads.</summary>
    public interface IBuilderExecutionControl
    {
        /// <summary>Enters probe mode.</summary>
        void EnterProbeMode();

        /// <summary>Enters probe mode through the pre-scan path.</summary>
        void EnterProbeModePreScan();

        /// <summary>Leaves probe mode.</summary>
        void ExitProbeMode();

        /// <summary>Reads the execution point into "ExecutionPoint".</summary>
        void GetExecutionPoint(object addressType);

        /// <summary>Reads the operating mode into "OperatingMode".</summary>
        void GetOperatingMode();

        /// <summary>Starts the thread.</summary>
        void Go();

        /// <summary>Stops the thread.</summary>
        void Halt();

        /// <summary>Resets the target.</summary>
        void Reset(bool stopAtResetVector);

        /// <summary>Restores the state saved on probe mode entry.</summary>
        void RestoreState();

        /// <summary>Saves the minimum state.</summary>
        void SaveMinState(string value);

        /// <summary>Sets the execution point.</summary>
        void SetExecutionPoint(TargAddr address);

        /// <summary>Waits for the thread to halt.</summary>
        void Wait(uint haltTimeout, bool throwOnTimeout);

        /// <summary>Waits some milliseconds.</summary>
        void Wait(uint ms);
    }

    /// <summary>Flow control of a procedure.</summary>
    public interface IBuilderFlowControl
    {
        /// <summary>Marks where a cancel may safely stop the procedure.</summary>
        void SafeCancelSectionStart();
    }

    /// <summary>I2C transfers.</summary>
    public interface IBuilderI2C
    {
        /// <summary>Reads bytes from an I2C address.</summary>
        void Read(BitData addressData, uint readBytes, bool hiSpeed);

        /// <summary>Writes bytes to an I2C address.</summary>
        void Write(BitData addressData, BitData writeData, bool hiSpeed);
    }

    /// <summary>JTAG scans.</summary>
    public interface IBuilderJtag
    {
        /// <summary>Moves the TAP controller to a state.</summary>
        void GoToState(EJtagState jtagState, int clocks, EWait wait);

        /// <summary>Shifts bits through the whole chain.</summary>
        void RawShift(EJtagState jtagState, uint bitCount, BitData writeData, bool readData);

        /// <summary>Shifts bits through the TAP of the node.</summary>
        void Shift(EJtagState jtagState, uint bitCount, BitData writeData, bool readData);

        /// <summary>Shifts a register of unknown length.</summary>
        void ShiftAuto(EJtagState jtagState, BitData writeData, bool readData);

        /// <summary>Shifts, replacing the masked bits of what is read with what is written.</summary>
        void ShiftReplace(EJtagState jtagState, uint bitCount, BitData writeData, BitData maskData, bool readData);

        /// <summary>Shifts and checks what comes back.</summary>
        void ShiftVerify(EJtagState jtagState, uint bitCount, BitData writeData, bool readData);
    }

    /// <summary>Memory, I/O and address operations.</summary>
    public interface IBuilderMemAddr
    {
        /// <summary>Reads enclave memory for debug.</summary>
        void EDbgRead(TargAddr addr);

        /// <summary>Writes enclave memory for debug.</summary>
        void EDbgWrite(TargAddr addr, BitData bdWriteVal);

        /// <summary>Reads an enclave page cache map entry.</summary>
        void GetEPCM(TargAddr addr);

        /// <summary>Reads an enclave control structure.</summary>
        void GetSECS(TargAddr addr);

        /// <summary>Reads a save state area.</summary>
        void GetSSA(TargAddr addr);

        /// <summary>Reads a thread control structure.</summary>
        void GetTCS(TargAddr addr);

        /// <summary>Invalidates the caches, writing them back first when asked.</summary>
        void Invalidate(bool writeBack);

        /// <summary>Reads an I/O port.</summary>
        void IORead(uint portNumber, EAccessWidth accessWidth);

        /// <summary>Writes an I/O port.</summary>
        void IOWrite(uint portNumber, EAccessWidth accessWidth, BitData data);

        /// <summary>Finds the highest readable address.</summary>
        void MemCeiling(TargAddr startAddress);

        /// <summary>Reads count items of a width.</summary>
        void MemRead(TargAddr targetAddress, uint count, EAccessWidth width);

        /// <summary>Reads a number of bytes.</summary>
        void MemRead(TargAddr targetAddress, uint totalSize);

        /// <summary>Writes bytes.</summary>
        void MemWrite(TargAddr address, BitData value);

        /// <summary>Writes items of a width.</summary>
        void MemWrite(TargAddr targetAddress, BitData data, EAccessWidth width);

        /// <summary>Reads a VMCS pointer.</summary>
        void ReadVMCSPointer(string ptr);

        /// <summary>Opts an enclave into debug.</summary>
        void SetDebugOptin(TargAddr addr);

        /// <summary>Translates an address into another type.</summary>
        void TranslateTo(EAddressType destAddrType, TargAddr address);

        /// <summary>Reads a VMCS field.</summary>
        void VMRead(BitData encoding);

        /// <summary>Writes a VMCS field.</summary>
        void VMWrite(BitData encoding, BitData data);

        /// <summary>Writes a VMCS pointer.</summary>
        void WriteVMCSPointer(string ptr, BitData value);
    }

    /// <summary>Pod hook pins.</summary>
    public interface IBuilderPodHooks
    {
        /// <summary>Waits some hook clocks.</summary>
        void HooksWait(uint count);

        /// <summary>Drives a hook.</summary>
        void HooksWrite(string hookName, BitData value);

        /// <summary>Reads the pins.</summary>
        void PinsRead();
    }

    /// <summary>Pre-scan states.</summary>
    public interface IBuilderPreScan
    {
        /// <summary>Forces a pre-scan into a state.</summary>
        void ForceState(object name, string state);

        /// <summary>Makes the node's TAP accessible.</summary>
        void MakeTapAccessible();
    }

    /// <summary>Probe-mode instruction registers.</summary>
    public interface IBuilderProbeReg
    {
        /// <summary>Reads the probe data register.</summary>
        void ReadPDR();

        /// <summary>Submits the written instruction.</summary>
        void SubmitPIR();

        /// <summary>Submits several instructions.</summary>
        void SubmitPIRs(List<string> probeRegInstructions);

        /// <summary>Writes a probe instruction.</summary>
        void WritePIR(string instruction);
    }

    /// <summary>Register-bus accesses.</summary>
    public interface IBuilderRegBus
    {
        /// <summary>Reads a register-bus address.</summary>
        void Read(RegAddress regAddr);

        /// <summary>Writes a register-bus address.</summary>
        void Write(RegAddress regAddr, BitData value);
    }

    /// <summary>Target state by query.</summary>
    public interface IBuilderState
    {
        /// <summary>Finds the nodes a query matches, without values.</summary>
        void QueryTargetState(string stateQuery);

        /// <summary>Reads the node a query names.</summary>
        void Read(string stateQuery);

        /// <summary>Writes a subtree at a query.</summary>
        void Write(string stateQuery, IStateNav stateNav);

        /// <summary>Writes a value at a query.</summary>
        void Write(string stateQuery, BitData value);
    }

    /// <summary>TAP command registers.</summary>
    public interface IBuilderTapCmdReg
    {
        /// <summary>Reads a TAP command register.</summary>
        void RegRead(string register);
    }

    #endregion

    #region breaks

    /// <summary>
    /// A break the break manager keeps.
    /// </summary>
    [Serializable]
    public class Break
    {
        /// <summary>Break number.</summary>
        public uint BreakID { get; set; }

        /// <summary>Whether the break triggers.</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>Break name.</summary>
        public string Name { get; set; }
    }

    /// <summary>
    /// The break-all setting of a platform.
    /// </summary>
    [Serializable]
    public class BreakAllBreak : Break
    {
        /// <summary>Creates the break with its setting.</summary>
        public BreakAllBreak(EBreakAll breakAll)
        {
            BreakAllVal = breakAll;
            Name = "BreakAll";
        }

        /// <summary>The setting.</summary>
        public EBreakAll BreakAllVal { get; private set; }
    }

    /// <summary>
    /// A break on an address by a debug register.
    /// </summary>
    [Serializable]
    public class HardwareBreak : Break
    {
        /// <summary>Creates a break on an address.</summary>
        public HardwareBreak(TargAddr targAddr)
        {
            BreakAddress = targAddr;
        }

        /// <summary>The address.</summary>
        public TargAddr BreakAddress { get; private set; }

        /// <summary>Which threads it applies to.</summary>
        public EHwBreakScope BreakScope { get; set; }

        /// <summary>What it triggers on.</summary>
        public EHwBreakType BreakType { get; set; }

        /// <summary>The debug register that holds it.</summary>
        public string DebugRegister { get; set; }
    }

    /// <summary>
    /// A break by a breakpoint instruction placed in memory.
    /// </summary>
    [Serializable]
    public class SoftwareBreak : Break
    {
        /// <summary>Creates a break on an address.</summary>
        public SoftwareBreak(TargAddr targAddr)
        {
            BreakAddress = targAddr;
        }

        /// <summary>The address.</summary>
        public TargAddr BreakAddress { get; private set; }
    }

    /// <summary>
    /// A target event redirected to probe mode (reset, init, machine check, ...).
    /// </summary>
    [Serializable]
    public class RedirectionBreak : Break
    {
        /// <summary>Creates the break of an event type.</summary>
        public RedirectionBreak(string breakTypeName)
        {
            Name = breakTypeName;
            Action = EBreakAction.Break;
        }

        /// <summary>Creates the break of an event type with its action.</summary>
        public RedirectionBreak(string breakTypeName, EBreakAction breakAction) : this(breakTypeName)
        {
            Action = breakAction;
        }

        /// <summary>What the break does.</summary>
        public EBreakAction Action { get; set; }

        /// <summary>A value the break carries.</summary>
        public ulong BreakValue { get; set; }
    }

    #endregion

    #region target addresses

    /// <summary>
    /// An address on the target. Text forms: "&lt;hex&gt;L" linear, "&lt;hex&gt;P" physical,
    /// "&lt;hex&gt;GP" guest physical, "cs:", "ds:" or "ss:&lt;offset&gt;" in the
    /// thread's current segment, "&lt;seg&gt;:&lt;offset&gt;" and "&lt;ldt&gt;:&lt;seg&gt;:&lt;offset&gt;" virtual.
    /// </summary>
    [Serializable]
    public abstract class TargAddr
    {
        /// <summary>Creates an address of a type.</summary>
        protected TargAddr(EAddressType addressType, ulong offset)
        {
            AddressType = addressType;
            Offset = offset;
        }

        /// <summary>Kind of access.</summary>
        public EAccessType AccessType { get; set; }

        /// <summary>Kind of address.</summary>
        public EAddressType AddressType { get; private set; }

        /// <summary>The offset (the whole address for one-field forms).</summary>
        public ulong Offset { get; set; }

        /// <summary>
        /// Parses an address text; throws UnsupportedAddressException when its type is unknown.
        /// </summary>
        public static TargAddr FromString(string address)
        {
            string text = (address ?? "").Trim();
            string[] fields = text.Split(':');
            if (fields.Length == 2)
            {
                switch (fields[0].Trim().ToLowerInvariant())
                {
                    case "cs":
                        return new TargAddr1FldCodeVirtual(_Hex(fields[1], address));
                    case "ds":
                        return new TargAddr1FldDataVirtual(_Hex(fields[1], address));
                    case "ss":
                        return new TargAddr1FldStackVirtual(_Hex(fields[1], address));
                    default:
                        return new TargAddr2FldVirtual((uint)_Hex(fields[0], address), _Hex(fields[1], address));
                }
            }
            if (fields.Length == 3)
            {
                return new TargAddr3FldVirtual((uint)_Hex(fields[0], address), (uint)_Hex(fields[1], address), _Hex(fields[2], address));
            }
            string upper = text.ToUpperInvariant();
            if (upper.EndsWith("GP"))
            {
                return new TargAddrGuestPhysical(_Hex(text.Substring(0, text.Length - 2), address));
            }
            if (upper.EndsWith("P"))
            {
                return new TargAddrPhysical(_Hex(text.Substring(0, text.Length - 1), address));
            }
            if (upper.EndsWith("L"))
            {
                return new TargAddrLinear(_Hex(text.Substring(0, text.Length - 1), address));
            }
            throw new UnsupportedAddressException(String.Format("Unsupported address type: '{0}'", address));
        }

        /// <summary>The address in the text form FromString reads.</summary>
        public override string ToString()
        {
            return String.Format("0x{0:X}", Offset);
        }

        private static ulong _Hex(string text, string address)
        {
            text = text.Trim();
            if (text.Length == 0 || !Char.IsDigit(text[0]))
            {
                throw new FormatException(String.Format("'{0}' is not an address literal", address));
            }
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(2);
            }
            ulong value;
            if (!UInt64.TryParse(text, System.Globalization.NumberStyles.HexNumber, null, out value))
            {
                throw new FormatException(String.Format("'{0}' is not a hexadecimal address", address));
            }
            return value;
        }
    }

    /// <summary>A linear address.</summary>
    [Serializable]
    public class TargAddrLinear : TargAddr
    {
        /// <summary>Creates the address.</summary>
        public TargAddrLinear(ulong offset) : base(EAddressType.LINEAR, offset) { }

        /// <inheritdoc/>
        public override string ToString() { return base.ToString() + "L"; }
    }

    /// <summary>A physical address.</summary>
    [Serializable]
    public class TargAddrPhysical : TargAddr
    {
        /// <summary>Creates the address.</summary>
        public TargAddrPhysical(ulong address) : base(EAddressType.Physical, address) { }

        /// <inheritdoc/>
        public override string ToString() { return base.ToString() + "P"; }
    }

    /// <summary>A guest physical address.</summary>
    [Serializable]
    public class TargAddrGuestPhysical : TargAddr
    {
        /// <summary>Creates the address.</summary>
        public TargAddrGuestPhysical(ulong offset) : base(EAddressType.GuestPhysical, offset) { }

        /// <inheritdoc/>
        public override string ToString() { return base.ToString() + "GP"; }
    }

    /// <summary>A code address whose segment is the thread's cs.</summary>
    [Serializable]
    public class TargAddr1FldCodeVirtual : TargAddr
    {
        /// <summary>Creates the address.</summary>
        public TargAddr1FldCodeVirtual(ulong offset) : base(EAddressType.CODE_VIRTUAL, offset) { AccessType = EAccessType.Code; }

        /// <inheritdoc/>
        public override string ToString() { return "cs:" + base.ToString(); }
    }

    /// <summary>A data address whose segment is the thread's ds.</summary>
    [Serializable]
    public class TargAddr1FldDataVirtual : TargAddr
    {
        /// <summary>Creates the address.</summary>
        public TargAddr1FldDataVirtual(ulong offset) : base(EAddressType.DATA_VIRTUAL, offset) { AccessType = EAccessType.Data; }

        /// <inheritdoc/>
        public override string ToString() { return "ds:" + base.ToString(); }
    }

    /// <summary>A stack address whose segment is the thread's ss.</summary>
    [Serializable]
    public class TargAddr1FldStackVirtual : TargAddr
    {
        /// <summary>Creates the address.</summary>
        public TargAddr1FldStackVirtual(ulong offset) : base(EAddressType.STACK_VIRTUAL, offset) { AccessType = EAccessType.Stack; }

        /// <inheritdoc/>
        public override string ToString() { return "ss:" + base.ToString(); }
    }

    /// <summary>A segment:offset address.</summary>
    [Serializable]
    public class TargAddr2FldVirtual : TargAddr
    {
        /// <summary>Creates the address; the offset is any integral value.</summary>
        public TargAddr2FldVirtual(uint segSelector, object offset) : base(EAddressType.Virtual2Fld, Convert.ToUInt64(offset))
        {
            SegSelector = segSelector;
        }

        /// <summary>The segment selector.</summary>
        public uint SegSelector { get; private set; }

        /// <inheritdoc/>
        public override string ToString() { return String.Format("0x{0:X}:0x{1:X}", SegSelector, Offset); }
    }

    /// <summary>An ldt:segment:offset address.</summary>
    [Serializable]
    public class TargAddr3FldVirtual : TargAddr
    {
        /// <summary>Creates the address.</summary>
        public TargAddr3FldVirtual(uint ldtSelector, uint segSelector, ulong offset) : base(EAddressType.Virtual3Fld, offset)
        {
            LdtSelector = ldtSelector;
            SegSelector = segSelector;
        }

        /// <summary>The LDT selector.</summary>
        public uint LdtSelector { get; private set; }

        /// <summary>The segment selector.</summary>
        public uint SegSelector { get; private set; }

        /// <inheritdoc/>
        public override string ToString() { return String.Format("0x{0:X}:0x{1:X}:0x{2:X}", LdtSelector, SegSelector, Offset); }
    }

    #endregion
}
