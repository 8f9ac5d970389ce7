// Run control of the simulated target. It is not a real target: a running thread does not
// execute its instructions, its instruction pointer only moves on by the length of each decoded
// instruction (Iced) until it meets an enabled execution break, a step completes, or it is halted.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Iced.Intel;
using Intel.DAL.Builders;
using Intel.DAL.Builders.MemAddr;

namespace Simulation
{
    /// <summary>
    /// How a thread's run state changed; the numbers are those of the host's run-control event.
    /// </summary>
    public enum SimRunChange
    {
        Halted = 0,
        Started = 1,
    }

    /// <summary>
    /// Run state of a thread as the execution-control service reports it.
    /// </summary>
    public enum SimRunState
    {
        Running,
        Halted,
        PoweredOff,
        Disabled,
    }

    /// <summary>
    /// A change of a thread's run state, with the break message when it halted.
    /// </summary>
    public class SimRunEventArgs : EventArgs
    {
        /// <summary>
        /// Creates the change.
        /// </summary>
        public SimRunEventArgs(SimThread thread, SimRunChange change, string breakMessage)
        {
            Thread = thread;
            Change = change;
            BreakMessage = breakMessage;
        }

        /// <summary>The thread.</summary>
        public SimThread Thread { get; private set; }

        /// <summary>What happened.</summary>
        public SimRunChange Change { get; private set; }

        /// <summary>"[thread] cause at cs:ip" when the thread halted; null otherwise.</summary>
        public string BreakMessage { get; private set; }

        // Starts the run loop of a started thread once the change has been raised, so that the
        // loop's own changes come after it.
        internal Action Launch { get; set; }
    }

    /// <summary>
    /// Why a thread stopped last: the break status code and text of the host's brkstatus/cause.
    /// </summary>
    public class SimBreakReason
    {
        /// <summary>No break yet.</summary>
        public const uint NoBreak = 0x0000;
        /// <summary>The target was reset.</summary>
        public const uint Reset = 0x0006;
        /// <summary>A halt command.</summary>
        public const uint HaltCommand = 0x000a;
        /// <summary>A software breakpoint.</summary>
        public const uint SoftwareBreak = 0x000c;
        /// <summary>A debug-register break on execution; bits 14-15 hold the register number.</summary>
        public const uint ExecuteBreak = 0x100d;
        /// <summary>A branch step.</summary>
        public const uint BranchStep = 0x000e;
        /// <summary>A single step.</summary>
        public const uint SingleStep = 0x0019;
        /// <summary>A fault (here: the code could not be fetched).</summary>
        public const uint Fault = 0x0033;
        /// <summary>Another thread's break with break-all set.</summary>
        public const uint BreakAll = 0x0022;

        /// <summary>
        /// Creates a reason; location is where the thread stopped (null: nowhere).
        /// </summary>
        public SimBreakReason(uint code, string cause, string location)
        {
            Code = code;
            Cause = cause;
            Location = location;
        }

        /// <summary>The break status code.</summary>
        public uint Code { get; private set; }

        /// <summary>The cause text.</summary>
        public string Cause { get; private set; }

        /// <summary>Where the thread stopped, "0xCCCC:IIIIIIIIIIIIIIII".</summary>
        public string Location { get; private set; }

        /// <summary>The cause and where the thread stopped.</summary>
        public override string ToString()
        {
            return Location == null ? Cause : Cause + " at " + Location;
        }
    }

    /// <summary>
    /// Settings of a thread's (or the uncore's) execution control.
    /// </summary>
    public class SimRunSettings
    {
        /// <summary>Whether turbo stays off and the IA frequency frozen as the user set it.</summary>
        public bool KeepTurboDisandFreezeIAFreqUserDefined { get; set; }

        /// <summary>How much state is saved on probe-mode entry.</summary>
        public string MinStateLevel { get; set; } = "Maximum";

        /// <summary>Probe-mode entry method: 0 pin, 1 uncore, 2 core.</summary>
        public int PMEnterMethod { get; set; }

        /// <summary>Whether state is saved only when read.</summary>
        public bool SaveStateOnDemand { get; set; }
    }

    public partial class SimTarget
    {
        /// <summary>
        /// Raised after a thread halted or started, on the thread that caused the change. Handlers
        /// must not block: a reset raises it while its caller still holds the target lock.
        /// </summary>
        public event EventHandler<SimRunEventArgs> RunStateChanged;

        /// <summary>
        /// Starts halted threads at their instruction pointers. With break-all global every
        /// halted thread starts, except when a thread steps (then only the steppers start, or all
        /// when the stepper's break manager releases all threads while stepping). Returns how many
        /// of the given threads started, counting one that runs because another thread's start
        /// took it along (the go that names it next joins that start).
        /// </summary>
        public int Go(IEnumerable<SimThread> threads)
        {
            List<SimRunEventArgs> changes = new List<SimRunEventArgs>();
            int count;
            lock (Lock)
            {
                List<SimThread> given = threads.Where(t => t.Enabled).ToList();
                List<SimThread> joined = given.Where(t => !t.Halted && t.JoinedStart).ToList();
                joined.ForEach(t => t.JoinedStart = false);
                List<SimThread> started = given.Where(t => t.Halted).ToList();
                bool stepping = started.Any(t => t.ActiveStep != null);
                bool releaseAll = started.Any(t => t.ActiveStep != null && t.Breaks.ReleaseAllThreadsWhileStepping);
                List<SimThread> along = new List<SimThread>();
                if (started.Count > 0 && ((BreakAllGlobal && !stepping) || releaseAll))
                {
                    along = Threads.Where(t => t.Halted && t.Enabled).Except(started).ToList();
                }
                foreach (SimThread thread in started.Concat(along))
                {
                    thread.StartLocked(true, changes);
                    thread.JoinedStart = along.Contains(thread);
                }
                count = started.Count + joined.Count;
            }
            RaiseRunStateChanged(changes);
            return count;
        }

        /// <summary>
        /// Halts running threads for a halt command (and, with break-all global, every other
        /// running thread).
        /// </summary>
        public void Halt(IEnumerable<SimThread> threads)
        {
            List<SimRunEventArgs> changes = new List<SimRunEventArgs>();
            lock (Lock)
            {
                foreach (SimThread thread in threads.Where(t => !t.Halted))
                {
                    thread.HaltLocked(SimBreakReason.HaltCommand, "Halt Command break", true, changes);
                }
            }
            RaiseRunStateChanged(changes);
        }

        /// <summary>
        /// Whether the threads stop at the reset vector on the next reset (then cleared).
        /// </summary>
        public bool StopAtNextReset { get; set; }

        /// <summary>
        /// The threads leave reset (reset pin released, power on): every thread gets its reset
        /// register values and then either stops at the reset vector (when asked for this reset, or
        /// when its reset break, else the platform's, is armed) or runs.
        /// </summary>
        public void ResetThreads()
        {
            List<SimRunEventArgs> changes = new List<SimRunEventArgs>();
            lock (Lock)
            {
                foreach (SimThread thread in Threads)
                {
                    RedirectionBreak resetBreak = (thread.Breaks.FindActive("RESETBREAK") ?? PlatformBreaks.FindActive("RESETBREAK")) as RedirectionBreak;
                    thread.ResetLocked(StopAtNextReset || (resetBreak != null && resetBreak.Action == EBreakAction.Break), changes);
                }
                StopAtNextReset = false;
            }
            RaiseRunStateChanged(changes);
        }

        /// <summary>
        /// Halts every other running thread when break-all is global.
        /// </summary>
        internal void BreakAllLocked(SimThread source, List<SimRunEventArgs> changes)
        {
            if (BreakAllGlobal)
            {
                foreach (SimThread thread in Threads.Where(t => t != source && !t.Halted))
                {
                    thread.HaltLocked(SimBreakReason.BreakAll, "BreakAll break", false, changes);
                }
            }
        }

        /// <summary>
        /// Raises RunStateChanged for each change, in order, and starts the run loops of the
        /// started threads.
        /// </summary>
        internal void RaiseRunStateChanged(List<SimRunEventArgs> changes)
        {
            EventHandler<SimRunEventArgs> handler = RunStateChanged;
            foreach (SimRunEventArgs change in changes)
            {
                if (handler != null)
                {
                    handler(this, change);
                }
                if (change.Launch != null)
                {
                    change.Launch();
                }
            }
        }
    }

    public partial class SimThread
    {
        private const int _instructionsPerSlice = 256;
        private static readonly string[] _stepBreaks = { "SSTEP", "BSTEP", "STEPOVER", "STEPOUT" };

        private int _runGeneration;
        private bool _resumeAtBreak;

        // Whether the thread runs because another thread's start took it along (break-all).
        internal bool JoinedStart { get; set; }

        /// <summary>
        /// Why the thread stopped last.
        /// </summary>
        public SimBreakReason LastBreak { get; private set; } = new SimBreakReason(SimBreakReason.NoBreak, "No break cause", null);

        /// <summary>
        /// False when the thread stopped only because another thread broke (break-all).
        /// </summary>
        public bool BreakMessageOwner { get; private set; } = true;

        /// <summary>
        /// Execution-control settings.
        /// </summary>
        public SimRunSettings RunSettings { get; } = new SimRunSettings();

        /// <summary>Whether the thread is in system management mode.</summary>
        public bool InSmm { get; set; }

        /// <summary>
        /// Run state: disabled, powered off (PwrGood deasserted), halted or running.
        /// </summary>
        public SimRunState RunState
        {
            get
            {
                if (!Enabled)
                {
                    return SimRunState.Disabled;
                }
                if (!Target.DebugPort.PowerGood)
                {
                    return SimRunState.PoweredOff;
                }
                return Halted ? SimRunState.Halted : SimRunState.Running;
            }
        }

        /// <summary>Whether EFLAGS.VM is set (virtual-8086 mode).</summary>
        public bool V8086
        {
            get { return !RealMode && Registers["eflags"].IsBitOn(17); }
        }

        /// <summary>Code size of the current mode: 16 in real and virtual-8086 mode and with csar.d set, else 32.</summary>
        public int Bitness
        {
            get { return RealMode || V8086 || Registers["csar"].IsBitOn(0) ? 16 : 32; }
        }

        /// <summary>The code segment selector.</summary>
        public ushort Cs
        {
            get { return (ushort)Registers["cs"].ToUInt32(); }
            set { Registers["cs"].Deposit(0, 16, value); }
        }

        /// <summary>The instruction pointer.</summary>
        public uint Eip
        {
            get { return Registers["eip"].ToUInt32(); }
            set { Registers["eip"].Deposit32(0, value); }
        }

        /// <summary>The linear address of the instruction pointer.</summary>
        public ulong CodeLinearAddress
        {
            get { return SegmentBase(Cs) + Eip; }
        }

        /// <summary>Where the thread stands, "0xCCCC:IIIIIIIIIIIIIIII".</summary>
        public string Location
        {
            get { return String.Format("0x{0:X4}:{1:X16}", Cs, Eip); }
        }

        /// <summary>
        /// The name of the enabled step break (SSTEP, BSTEP, STEPOVER, STEPOUT); null when none is.
        /// </summary>
        public string ActiveStep
        {
            get { return _stepBreaks.FirstOrDefault(name => Breaks.FindActive(name) != null); }
        }

        /// <summary>
        /// Moves the instruction pointer to a linear address, keeping cs when the address lies in
        /// its 64 KiB window (real mode).
        /// </summary>
        public void SetCodeLinearAddress(ulong linear)
        {
            if (RealMode && (linear < SegmentBase(Cs) || linear - SegmentBase(Cs) > 0xFFFF))
            {
                Cs = (ushort)((linear >> 4) & 0xF000);
            }
            Eip = (uint)(linear - SegmentBase(Cs));
        }

        /// <summary>
        /// Decodes the instruction at the instruction pointer (a page fault throws).
        /// </summary>
        public Instruction DecodeAtIp()
        {
            byte[] bytes = Target.Memory.Read(LinearToPhysical(CodeLinearAddress), 15);
            Decoder decoder = Decoder.Create(Bitness, new ByteArrayCodeReader(bytes), Eip);
            Instruction instruction;
            decoder.Decode(out instruction);
            return instruction;
        }

        // resume: the first instruction does not stop at a break on its own address (the thread
        // resumes from that break).
        internal void StartLocked(bool resume, List<SimRunEventArgs> changes)
        {
            Halted = false;
            JoinedStart = false;
            _resumeAtBreak = resume;
            int generation = ++_runGeneration;
            SimRunEventArgs started = new SimRunEventArgs(this, SimRunChange.Started, null);
            started.Launch = () => Task.Factory.StartNew(() => _Run(generation), TaskCreationOptions.LongRunning);
            changes.Add(started);
        }

        // owner: the thread broke on its own, and with break-all global the others halt with it.
        internal void HaltLocked(uint code, string cause, bool owner, List<SimRunEventArgs> changes)
        {
            _Stop(code, cause, owner, changes);
            if (owner)
            {
                Target.BreakAllLocked(this, changes);
            }
        }

        internal void ResetLocked(bool stop, List<SimRunEventArgs> changes)
        {
            ResetRegisters();
            if (stop || !Enabled)
            {
                _Stop(SimBreakReason.Reset, "Reset break", true, changes);
            }
            else
            {
                StartLocked(false, changes);
            }
        }

        private void _Stop(uint code, string cause, bool owner, List<SimRunEventArgs> changes)
        {
            Halted = true;
            JoinedStart = false;
            _runGeneration++;
            LastBreak = new SimBreakReason(code, cause, Location);
            BreakMessageOwner = owner;
            changes.Add(new SimRunEventArgs(this, SimRunChange.Halted, String.Format("[{0}] {1}", Name, LastBreak)));
        }

        private void _Run(int generation)
        {
            while (true)
            {
                List<SimRunEventArgs> changes = new List<SimRunEventArgs>();
                lock (Target.Lock)
                {
                    if (Halted || generation != _runGeneration)
                    {
                        return;
                    }
                    // Without power (or once disabled) the thread makes no progress.
                    for (int i = 0; i < _instructionsPerSlice && RunState == SimRunState.Running; i++)
                    {
                        _StepLocked(changes);
                    }
                }
                Target.RaiseRunStateChanged(changes);
                Thread.Sleep(1);
            }
        }

        // One instruction: stop before it at an enabled break (not on the instruction the thread
        // resumed at), else move past it and stop when a step break is satisfied.
        private void _StepLocked(List<SimRunEventArgs> changes)
        {
            Instruction instruction;
            ulong physical;
            try
            {
                physical = LinearToPhysical(CodeLinearAddress);
                instruction = DecodeAtIp();
            }
            catch (BuilderException)
            {
                HaltLocked(SimBreakReason.Fault, "Fault break", true, changes);
                return;
            }
            bool resumed = _resumeAtBreak;
            _resumeAtBreak = false;
            if (!resumed && _HitBreakLocked(physical, instruction, changes))
            {
                return;
            }
            uint length = (uint)Math.Max(1, instruction.Length);
            Eip = Bitness == 16 ? (ushort)(Eip + length) : Eip + length;
            string step = ActiveStep;
            FlowControl flow = instruction.FlowControl;
            if (step == "SSTEP" || step == "STEPOVER" || (step == "STEPOUT" && flow == FlowControl.Return))
            {
                HaltLocked(SimBreakReason.SingleStep, "Single step break", true, changes);
            }
            else if (step == "BSTEP" && flow != FlowControl.Next)
            {
                HaltLocked(SimBreakReason.BranchStep, "Branch step break", true, changes);
            }
        }

        private bool _HitBreakLocked(ulong physical, Instruction instruction, List<SimRunEventArgs> changes)
        {
            foreach (HardwareBreak hardware in Breaks.Breaks.OfType<HardwareBreak>().Where(b => b.Enabled && _IsAt(b.BreakAddress, physical)))
            {
                if (_Triggers(hardware.BreakType, instruction))
                {
                    uint register = hardware.DebugRegister == null ? 0 : (uint)(hardware.DebugRegister[hardware.DebugRegister.Length - 1] - '0');
                    HaltLocked(SimBreakReason.ExecuteBreak | (register << 14),
                        String.Format("Debug register break on instruction execution only (hw break {0})", register), true, changes);
                    return true;
                }
            }
            if (Target.PlatformBreaks.Breaks.OfType<SoftwareBreak>().Any(b => b.Enabled && _IsAt(b.BreakAddress, physical)))
            {
                HaltLocked(SimBreakReason.SoftwareBreak, "Software break", true, changes);
                return true;
            }
            return false;
        }

        // Whether a break address names the physical address (addresses this thread cannot
        // translate name nothing).
        private bool _IsAt(TargAddr address, ulong physical)
        {
            try
            {
                return address != null && SimAddressing.Physical(this, address) == physical;
            }
            catch (BuilderException)
            {
                return false;
            }
        }

        // Execution breaks trigger on any instruction; change-of-flow breaks on their kind only.
        private static bool _Triggers(EHwBreakType type, Instruction instruction)
        {
            FlowControl flow = instruction.FlowControl;
            bool iret = instruction.Mnemonic == Mnemonic.Iret || instruction.Mnemonic == Mnemonic.Iretd || instruction.Mnemonic == Mnemonic.Iretq;
            switch (type)
            {
                case EHwBreakType.Execute:
                case EHwBreakType.ExecuteTriggerOnly:
                    return true;
                case EHwBreakType.CofBranch:
                    return flow == FlowControl.UnconditionalBranch || flow == FlowControl.ConditionalBranch || flow == FlowControl.IndirectBranch;
                case EHwBreakType.CofCall:
                    return flow == FlowControl.Call || flow == FlowControl.IndirectCall;
                case EHwBreakType.CofRET:
                    return flow == FlowControl.Return && !iret;
                case EHwBreakType.CofIRET:
                    return iret;
                default:
                    return false;
            }
        }
    }
}
