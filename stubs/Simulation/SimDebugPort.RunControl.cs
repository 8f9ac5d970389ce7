// Run-control settings and link calibration of the simulated debug port. It is not a real probe:
// settings are kept as given, and a calibration runs its steps at once from the port's state
// (a hanging device leaves a full calibration in progress until it is stopped).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Simulation
{
    /// <summary>
    /// State of a link calibration.
    /// </summary>
    public enum SimCalibrationState
    {
        Stopped,
        InProgress,
        Succeeded,
        Failed,
        Error,
    }

    /// <summary>
    /// The calibration of one interface (OBS, JTAG TCK, I2C) of a debug port.
    /// </summary>
    public class SimCalibration
    {
        private readonly SimDebugPort _port;
        private readonly bool _jtag;

        /// <summary>
        /// Creates the calibration of an interface; jtag tells the JTAG clock interface, which is
        /// the only one wired in JTAG-only mode.
        /// </summary>
        public SimCalibration(SimDebugPort port, bool jtag)
        {
            _port = port;
            _jtag = jtag;
        }

        /// <summary>Where the calibration stands.</summary>
        public SimCalibrationState State { get; private set; }

        /// <summary>Percent done.</summary>
        public uint Progress { get; private set; }

        /// <summary>What went wrong when State is Error; else null.</summary>
        public string Error { get; private set; }

        /// <summary>Whether a full calibration succeeded since the link last failed.</summary>
        public bool Passed { get; private set; }

        /// <summary>Whether the device hangs: a full calibration then stays in progress at 0% until stopped.</summary>
        public bool Hangs { get; set; }

        /// <summary>
        /// Runs a full calibration: it needs target power and a wired interface.
        /// </summary>
        public void Start()
        {
            Progress = 0;
            if (Hangs)
            {
                State = SimCalibrationState.InProgress;
            }
            else if (_Check())
            {
                Progress = 100;
                Passed = true;
                State = SimCalibrationState.Succeeded;
            }
        }

        /// <summary>
        /// Checks the last calibration still holds: succeeds only after a passed calibration.
        /// </summary>
        public void Verify()
        {
            if (_Check())
            {
                State = Passed ? SimCalibrationState.Succeeded : SimCalibrationState.Failed;
                Progress = Passed ? 100u : 0u;
            }
        }

        /// <summary>
        /// Stops the calibration.
        /// </summary>
        public void Stop()
        {
            State = SimCalibrationState.Stopped;
        }

        private bool _Check()
        {
            Error = null;
            if (!_port.PowerGood)
            {
                Error = "Target power is off.";
                State = SimCalibrationState.Error;
            }
            else if (!_jtag && _port.PinsNotWired == "JTAG_ONLY")
            {
                State = SimCalibrationState.Failed;
            }
            else
            {
                return true;
            }
            Passed = false;
            return false;
        }
    }

    public partial class SimDebugPort
    {
        private readonly Dictionary<string, SimCalibration> _calibrations = new Dictionary<string, SimCalibration>();

        /// <summary>
        /// How the probe learns that a thread broke: "Pin" or "Tap".
        /// </summary>
        public string BreakDetectionMethod { get; set; } = "Pin";

        /// <summary>
        /// Which pins are not wired: "NORMAL_OPERATION", "JTAG_ONLY" or the pins' names ("DBR, PRDY").
        /// </summary>
        public string PinsNotWired { get; set; } = "NORMAL_OPERATION";

        /// <summary>
        /// The calibration of an interface (by name), created on first use.
        /// </summary>
        public SimCalibration Calibration(string interfaceName, bool jtag)
        {
            lock (Target.Lock)
            {
                SimCalibration calibration;
                if (!_calibrations.TryGetValue(interfaceName, out calibration))
                {
                    _calibrations[interfaceName] = calibration = new SimCalibration(this, jtag);
                }
                return calibration;
            }
        }
    }

    public partial class SimUncore
    {
        /// <summary>
        /// Execution-control settings of the uncore.
        /// </summary>
        public SimRunSettings RunSettings { get; } = new SimRunSettings();
    }

    public partial class SimTarget
    {
        /// <summary>
        /// The devices whose state is saved on a break as the user listed them; null: none listed.
        /// </summary>
        public List<string> InterestingDevices { get; set; }

        /// <summary>
        /// Whether every thread is of interest when the user listed none.
        /// </summary>
        public bool DefaultInterestingDevicesToAll { get; set; } = true;

        /// <summary>
        /// The devices of interest: the user's list, else every thread or none.
        /// </summary>
        public List<string> CurrentInterestingDevices
        {
            get { return InterestingDevices ?? (DefaultInterestingDevicesToAll ? Threads.Select(t => t.Name).ToList() : new List<string>()); }
        }
    }
}
