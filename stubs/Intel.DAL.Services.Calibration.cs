// Stand-in for the host framework's link calibration service. It is not the real host: a
// calibration of the simulated debug port runs its steps at once (start, verify, stop) and keeps
// its status, which needs target power and a wired interface to succeed.
using System;
using System.Collections.Generic;

using Intel.Composite.Interface;
using Intel.DAL.Services.TargetTopology;
using Simulation;

namespace Intel.DAL.Services.Calibration
{
    /// <summary>
    /// Where a calibration stands.
    /// </summary>
    public enum ECalibrationStatus
    {
        eInitializing,
        eInProgress,
        eSucceeded,
        eFailed,
        eStopped,
        eError,
    }

    /// <summary>
    /// The live status of the calibration of one interface of a debug port.
    /// </summary>
    public interface ICalibrationStatus
    {
        /// <summary>Where the calibration stands.</summary>
        ECalibrationStatus CalibrationStatus { get; }

        /// <summary>What went wrong when the status is eError.</summary>
        object ErrorInformation { get; }

        /// <summary>Percent done.</summary>
        uint Progress { get; }
    }

    /// <summary>
    /// The host's link calibration service.
    /// </summary>
    public interface ICalibrationService
    {
        /// <summary>The status of a device's interface (the same object on each call).</summary>
        ICalibrationStatus GetStatus(Node deviceNode, EDebugPortInterfaceType interfaceType);

        /// <summary>Runs a full calibration.</summary>
        void Start(Node deviceNode, EDebugPortInterfaceType interfaceType);

        /// <summary>Stops a calibration.</summary>
        void Stop(Node deviceNode, EDebugPortInterfaceType interfaceType);

        /// <summary>Checks that the last calibration still holds.</summary>
        void Verify(Node deviceNode, EDebugPortInterfaceType interfaceType);
    }

    /// <summary>
    /// A view of a simulated calibration.
    /// </summary>
    public class PortCalibrationStatus : ICalibrationStatus
    {
        private readonly SimCalibration _calibration;

        /// <summary>
        /// A view of a calibration.
        /// </summary>
        public PortCalibrationStatus(SimCalibration calibration)
        {
            _calibration = calibration;
        }

        /// <inheritdoc/>
        public ECalibrationStatus CalibrationStatus
        {
            get
            {
                switch (_calibration.State)
                {
                    case SimCalibrationState.InProgress:
                        return ECalibrationStatus.eInProgress;
                    case SimCalibrationState.Succeeded:
                        return ECalibrationStatus.eSucceeded;
                    case SimCalibrationState.Failed:
                        return ECalibrationStatus.eFailed;
                    case SimCalibrationState.Error:
                        return ECalibrationStatus.eError;
                    default:
                        return ECalibrationStatus.eStopped;
                }
            }
        }

        /// <inheritdoc/>
        public object ErrorInformation
        {
            get { return _calibration.Error; }
        }

        /// <inheritdoc/>
        public uint Progress
        {
            get { return _calibration.Progress; }
        }
    }

    /// <summary>
    /// The stand-in calibration service over the simulated debug ports.
    /// </summary>
    public class CalibrationService : ICalibrationService
    {
        private readonly Dictionary<SimCalibration, PortCalibrationStatus> _statuses = new Dictionary<SimCalibration, PortCalibrationStatus>();

        /// <summary>
        /// Built by the registry.
        /// </summary>
        public CalibrationService(IServiceRegistry registry)
        {
        }

        /// <inheritdoc/>
        public ICalibrationStatus GetStatus(Node deviceNode, EDebugPortInterfaceType interfaceType)
        {
            SimCalibration calibration = _Calibration(deviceNode, interfaceType);
            lock (_statuses)
            {
                PortCalibrationStatus status;
                if (!_statuses.TryGetValue(calibration, out status))
                {
                    _statuses[calibration] = status = new PortCalibrationStatus(calibration);
                }
                return status;
            }
        }

        /// <inheritdoc/>
        public void Start(Node deviceNode, EDebugPortInterfaceType interfaceType)
        {
            _Step(deviceNode, interfaceType, c => c.Start());
        }

        /// <inheritdoc/>
        public void Stop(Node deviceNode, EDebugPortInterfaceType interfaceType)
        {
            _Step(deviceNode, interfaceType, c => c.Stop());
        }

        /// <inheritdoc/>
        public void Verify(Node deviceNode, EDebugPortInterfaceType interfaceType)
        {
            _Step(deviceNode, interfaceType, c => c.Verify());
        }

        private static void _Step(Node deviceNode, EDebugPortInterfaceType interfaceType, Action<SimCalibration> step)
        {
            SimCalibration calibration = _Calibration(deviceNode, interfaceType);
            lock (deviceNode.Topology.Target.Lock)
            {
                step(calibration);
            }
        }

        // The calibration of the interface on the debug port that reaches the device.
        private static SimCalibration _Calibration(Node deviceNode, EDebugPortInterfaceType interfaceType)
        {
            if (deviceNode == null)
            {
                throw new ArgumentNullException("deviceNode");
            }
            PNodeDebugPort port = TargetTopologyService.FindDebugPort(deviceNode);
            SimDebugPort simPort = port == null ? deviceNode.Topology.Target.DebugPort : port.SimDebugPort;
            return simPort.Calibration(interfaceType.ToString(), interfaceType == EDebugPortInterfaceType.eDebugPortInterfaceJtagTck);
        }
    }
}
