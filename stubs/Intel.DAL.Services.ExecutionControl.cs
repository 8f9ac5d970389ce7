// Stand-in for the host framework's execution-control service. It is not the real host: a view of
// a simulated thread's (or the uncore's) run state and the execution-control settings kept for it.
using System;
using System.Linq;

using Intel.DAL.Services.AsmDasm;
using Intel.DAL.Services.TargetTopology;
using Simulation;

namespace Intel.DAL.Services.ExecutionControl
{
    /// <summary>
    /// Run state of a thread. Spellings that mean the same state are aliases; the states from
    /// WAITING to ERROR_COMMS are those in which a thread cannot run.
    /// </summary>
    public enum EExecutionState
    {
        Running,
        PRunning = Running,
        RunInProgress,
        InternalDelay,
        Halted,
        HALTED = Halted,
        PHalted = Halted,
        WAITING,
        Stopped,
        PStopped = Stopped,
        Down,
        PowerDownState,
        POWER_OFF = PowerDownState,
        Disabled,
        PThreadDisabled = Disabled,
        ERROR_COMMS,
    }

    /// <summary>
    /// Operating mode flags of a thread.
    /// </summary>
    [Flags]
    public enum EOperatingMode
    {
        Real = 0x1,
        ProtectedModeProtected = 0x2,
        V8086 = 0x4,
        Legacy = 0x8,
        Smm = 0x10,
        VMXModeRoot = 0x20,
        VMXModeNonRoot = 0x40,
    }

    /// <summary>
    /// How probe mode is entered.
    /// </summary>
    public enum EPMEnterMethod
    {
        Pin,
        Uncore,
        Core,
    }

    /// <summary>
    /// Min-state levels every target has.
    /// </summary>
    public enum EMinStateLevelCommon
    {
        DR,
    }

    /// <summary>
    /// The host's execution control of a thread or uncore.
    /// </summary>
    public interface IServiceExecutionControl
    {
        /// <summary>Run state.</summary>
        EExecutionState ExecutionState { get; }

        /// <summary>Whether turbo stays off and the IA frequency frozen as the user set it.</summary>
        bool KeepTurboDisandFreezeIAFreqUserDefined { get; set; }

        /// <summary>How much state is saved on probe-mode entry.</summary>
        string MinStateLevel { get; set; }

        /// <summary>How probe mode is entered.</summary>
        EPMEnterMethod PMEnterMethod { get; set; }

        /// <summary>Whether state is saved only when read.</summary>
        bool SaveStateOnDemand { get; set; }

        /// <summary>Instruction mode of the code at the instruction pointer.</summary>
        EInstrType UseMode { get; }

        /// <summary>False when the thread stopped only because another thread broke.</summary>
        bool ShouldOutputBreakMessage();
    }

    /// <summary>
    /// The stand-in execution control of a thread or of the uncore.
    /// </summary>
    public class ExecutionControlService : IServiceExecutionControl
    {
        private readonly SimTarget _target;
        private readonly SimThread _thread;
        private readonly SimRunSettings _settings;

        /// <summary>
        /// The execution control of a thread.
        /// </summary>
        public ExecutionControlService(LNodeThread thread)
        {
            _thread = thread.SimThread;
            _target = _thread.Target;
            _settings = _thread.RunSettings;
        }

        /// <summary>
        /// The execution control of the uncore: it reports the platform's threads together.
        /// </summary>
        public ExecutionControlService(LNodeUncore uncore)
        {
            _target = uncore.SimUncore.Target;
            _settings = uncore.SimUncore.RunSettings;
        }

        /// <summary>
        /// A thread's state; the uncore is halted when no enabled thread runs, else running.
        /// </summary>
        public EExecutionState ExecutionState
        {
            get
            {
                if (_thread == null)
                {
                    return _target.Threads.Any(t => t.RunState == SimRunState.Running) ? EExecutionState.Running : EExecutionState.Halted;
                }
                switch (_thread.RunState)
                {
                    case SimRunState.Disabled:
                        return EExecutionState.Disabled;
                    case SimRunState.PoweredOff:
                        return EExecutionState.PowerDownState;
                    case SimRunState.Halted:
                        return EExecutionState.Halted;
                    default:
                        return EExecutionState.Running;
                }
            }
        }

        /// <inheritdoc/>
        public bool KeepTurboDisandFreezeIAFreqUserDefined
        {
            get { return _settings.KeepTurboDisandFreezeIAFreqUserDefined; }
            set { _settings.KeepTurboDisandFreezeIAFreqUserDefined = value; }
        }

        /// <inheritdoc/>
        public string MinStateLevel
        {
            get { return _settings.MinStateLevel; }
            set { _settings.MinStateLevel = value; }
        }

        /// <inheritdoc/>
        public EPMEnterMethod PMEnterMethod
        {
            get { return (EPMEnterMethod)_settings.PMEnterMethod; }
            set { _settings.PMEnterMethod = (int)value; }
        }

        /// <inheritdoc/>
        public bool SaveStateOnDemand
        {
            get { return _settings.SaveStateOnDemand; }
            set { _settings.SaveStateOnDemand = value; }
        }

        /// <summary>
        /// 16-bit in real and virtual-8086 mode, else 32-bit (the uncore: its first thread's).
        /// </summary>
        public EInstrType UseMode
        {
            get { return (_thread ?? _target.Threads.First()).Bitness == 16 ? EInstrType.Type16bit : EInstrType.Type32bit; }
        }

        /// <inheritdoc/>
        public bool ShouldOutputBreakMessage()
        {
            return _thread == null || _thread.BreakMessageOwner;
        }
    }
}
