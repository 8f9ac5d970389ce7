// Stand-in for the host framework's run-control manager. It is not the real host: it keeps the
// run-control settings of the simulated platform and its debug port.
using System;
using System.Collections.Generic;

using Intel.DAL.Services.TargetTopology;
using Simulation;

namespace Intel.DAL.Services.RunControlManager
{
    /// <summary>
    /// How the probe learns that a thread broke.
    /// </summary>
    public enum EBreakDetectionMethod
    {
        Pin,
        Tap,
    }

    /// <summary>
    /// The host's run-control manager of the logical root.
    /// </summary>
    public interface IServiceRunControlManager
    {
        /// <summary>The devices whose state is saved on a break.</summary>
        List<string> InterestingDevices { get; set; }

        /// <summary>How the probe on a port learns that a thread broke.</summary>
        EBreakDetectionMethod GetBreakDetectionMethod(PNodeDebugPort debugPort);

        /// <summary>Sets how the probe on a port learns that a thread broke.</summary>
        void SetBreakDetectionMethod(PNodeDebugPort debugPort, EBreakDetectionMethod breakDetectionMethod);

        /// <summary>Whether every device is of interest when none is listed.</summary>
        void SetDefaultInterestingDeviceToAll(bool value);

        /// <summary>Takes a change of the port's wiring into account.</summary>
        void UpdateJtagConfiguration(PNodeDebugPort debugPort, CScanHwRdpi.EPinsNotWired state);

        /// <summary>Takes a change of the port's polling interval into account.</summary>
        void UpdatePollingInterval(PNodeDebugPort debugPort);
    }

    /// <summary>
    /// The stand-in run-control manager.
    /// </summary>
    public class RunControlManagerService : IServiceRunControlManager
    {
        private readonly SimTarget _target;

        /// <summary>
        /// The manager of the logical root.
        /// </summary>
        public RunControlManagerService(LNodeRoot root)
        {
            _target = root.Topology.Target;
        }

        /// <summary>
        /// The list the user set (the same object), else every thread or none as
        /// SetDefaultInterestingDeviceToAll chose.
        /// </summary>
        public List<string> InterestingDevices
        {
            get { return _target.CurrentInterestingDevices; }
            set { _target.InterestingDevices = value; }
        }

        /// <inheritdoc/>
        public EBreakDetectionMethod GetBreakDetectionMethod(PNodeDebugPort debugPort)
        {
            return (EBreakDetectionMethod)Enum.Parse(typeof(EBreakDetectionMethod), debugPort.SimDebugPort.BreakDetectionMethod);
        }

        /// <inheritdoc/>
        public void SetBreakDetectionMethod(PNodeDebugPort debugPort, EBreakDetectionMethod breakDetectionMethod)
        {
            debugPort.SimDebugPort.BreakDetectionMethod = breakDetectionMethod.ToString();
        }

        /// <inheritdoc/>
        public void SetDefaultInterestingDeviceToAll(bool value)
        {
            _target.DefaultInterestingDevicesToAll = value;
        }

        /// <inheritdoc/>
        public void UpdateJtagConfiguration(PNodeDebugPort debugPort, CScanHwRdpi.EPinsNotWired state)
        {
            debugPort.SimDebugPort.PinsNotWired = state.ToString();
        }

        /// <summary>
        /// Nothing to update: the simulated port is not polled, threads report their breaks at once.
        /// </summary>
        public void UpdatePollingInterval(PNodeDebugPort debugPort)
        {
        }
    }
}
