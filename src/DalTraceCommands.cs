/*
 * Calibrates a device's debug port through a shared calibration service and reports whether it
 * passed. Calibrate maps the port name to an interface type and takes a non-blocking lock on the
 * service's status object for that device and port. It then hands the status object to
 * _calSrvcHandler, which runs either a full calibration, or a quick verify that can fall back to a
 * full run. _waitCompletion polls the status while it is initializing or in progress, and stops
 * the service after about 30 seconds without progress. A static list shared by every instance
 * records which status objects last passed; it chooses between a full run and a verify, and it
 * forms the return value.
 */
using System;
using log4net;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.TargetTopology;
using System.Collections.Generic;
using Intel.DAL.Services.Calibration;
using System.Threading;
using System.Diagnostics.CodeAnalysis;

[assembly: SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Scope = "member", Target = "Intel.DAL.Services.CommandsLibrary.Private.DalCommands.DalTraceCommands.#Calibrate(Intel.DAL.Services.TargetTopology.Node,System.String)", Justification = "[CALRINO APPROVED EXCEPTION]Node class is mutable.")]

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    /// <summary>
    /// Provides commands related to Tracing
    /// </summary>
    public class DalTraceCommands : MarshalByRefObject, ITraceCommands
    {
        #region private members

        // Command library control interface member.
        protected ICmdLibControl _control;

        // This instance's logger.
        private readonly ILog _log = LogManager.GetLogger(typeof(DalTraceCommands));

        // Maximum time the Calibration has to progress 
        private const uint _cMaxWaitForProgress = 30000;
        
        // Calibration Service
        private ICalibrationService _calibrationService;
        #endregion

        #region construction

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="control">ICmdLibControl: command library control interface</param>
        public DalTraceCommands(ICmdLibControl control)
        {
            this._control = control;
            // The calibration service is fetched once here, and every GetStatus, Start, Verify and
            // Stop call in this class goes through this reference.
            _calibrationService = _control.ServiceBroker.GetService<ICalibrationService>();
        }
        #endregion

        #region ITraceCommands Members

        /// <summary>
        /// Calibrate the socket
        /// </summary>
        /// <param name="deviceNode">Device to calibrate</param>
        /// <param name="portType">OBS|JTAG|I2C</param>
        /// <returns>Returns after calibration if TRUE </returns>
        [SignalsEvent("ConfigChange")]
        public bool Calibrate(Node deviceNode, string portType)
        {
            if (deviceNode == null)
            {
                throw new System.ArgumentNullException("deviceNode");
            }
            EDebugPortInterfaceType interfaceType;
            // Matching is case-insensitive, so "JTAG" and "Jtag" both select the TCK interface;
            // any other name throws before the service is touched.
            string ptype = portType.ToLowerInvariant();
            switch (ptype)
            {
                case "obs":
                    interfaceType = EDebugPortInterfaceType.eDebugPortInterfaceObs;
                    break;

                case "jtag":
                    interfaceType = EDebugPortInterfaceType.eDebugPortInterfaceJtagTck;
                    break;

                case "i2c":
                    interfaceType = EDebugPortInterfaceType.eDebugPortInterfaceI2c;
                    break;

                default:
                    throw new Exception("Unknown port type passed: " + portType + " expected: obs, jtag, i2c");
            }

            // This status object is both the lock target below and the entry kept in the passed
            // list, so the locking and the pass record depend on the same instance.
            ICalibrationStatus calStatus = _calibrationService.GetStatus(deviceNode, interfaceType);
            bool calibrating = false;
            try
            {
                // Refuses a second run on a device and port that is already calibrating, here or
                // elsewhere, without raising an exception.
                Monitor.TryEnter(calStatus, ref calibrating);
                if (!calibrating || calStatus.CalibrationStatus == ECalibrationStatus.eInProgress)
                {
                    _log.Info("Another calibration is in progress. Multiple calibration to same device is not supported");
                    _control.PublishWarning("Error: Another calibration is in progress. Multiple calibration to same device is not supported");
                    return false;
                }
                _calSrvcHandler(calStatus, deviceNode, interfaceType);
            }
            catch (System.Exception ex)
            {
                _log.ErrorFormat("Exception thrown while calibrating : {0}", ex);
                // An exception drops any earlier pass for this device and port, so the next call
                // does a full range calibration rather than a verify.
                if (_isCalibrationDone(calStatus))
                    _markCalibrationStatusFailed(calStatus);
                throw;
            }
            finally
            {
                // The lock is released only when TryEnter took it, because exiting a monitor this
                // thread does not hold throws SynchronizationLockException.
                if (calibrating)
                    Monitor.Exit(calStatus);
            }
            // True means the status is in the passed list after this run. A failed first
            // calibration returns false, while a verify that ends in a state the handler's switch
            // does not name keeps an earlier pass and returns true.
            return _isCalibrationDone(calStatus);
        }
        #endregion
        #region private function


        // Calibration Status Database
        static private List<ICalibrationStatus> _lstCalibrationStatus = new List<ICalibrationStatus>();

        /// <summary>
        /// A first run, or a run after a failure, does a full calibration and polls once a second.
        /// A device that passed before gets a verify polled every 100 ms. A failed first run is
        /// never listed, and a successful fallback after a stopped or failed verify leaves the
        /// earlier pass in place.
        /// </summary>
        private void _calSrvcHandler(ICalibrationStatus calStatus, Node deviceNode, EDebugPortInterfaceType interfaceType)
        {
            // If Calibration was Never Performed or Failed
            if (!_isCalibrationDone(calStatus))
            {
                _log.Info("Doing a full range calibration");
                // Full Range Calibration
                _calibrationService.Start(deviceNode, interfaceType);
                _waitCompletion(calStatus, deviceNode, interfaceType, 1000);
                if (_checkCalibrationStatus(calStatus))
                    _markCalibrationStatusPassed(calStatus);
                return;
            }

            _log.Info("Calibration already done for this device. Doing a quick verify");
            _calibrationService.Verify(deviceNode, interfaceType);
            _waitCompletion(calStatus, deviceNode, interfaceType, 100);
            // A status not named below, such as one still in progress after the wait, leaves the
            // passed list unchanged.
            switch (calStatus.CalibrationStatus)
            {
                case ECalibrationStatus.eStopped:
                case ECalibrationStatus.eFailed:
                    _log.InfoFormat("Verify: Calibration status is {0}. Hence doing full range calibration",
                        calStatus.CalibrationStatus.ToString());
                    _calibrationService.Start(deviceNode, interfaceType);
                    _waitCompletion(calStatus, deviceNode, interfaceType, 1000);
                    if (!_checkCalibrationStatus(calStatus))
                        _markCalibrationStatusFailed(calStatus);
                    break;
                case ECalibrationStatus.eSucceeded:
                    _log.Info("Verification Passed maintainig the previous skew value");                   
                    break;
                case ECalibrationStatus.eError:
                    _log.Error(calStatus.ErrorInformation);
                    _control.PublishWarning("Calibration Error: " + calStatus.ErrorInformation);
                    _markCalibrationStatusFailed(calStatus);
                    break;
            }
        }

        private void _waitCompletion(ICalibrationStatus calStatus, Node deviceNode, EDebugPortInterfaceType interfaceType, int sleepDelay)
        {
            uint progressStopCount = 0; // Waiting for the progress to stop.
            // This is the number of polls that make up 30 seconds without progress: 30000 / 1000
            // gives 30 polls for a full run, and 30000 / 100 gives 300 polls for a verify.
            uint sleepCount = _cMaxWaitForProgress / (uint)sleepDelay;
            uint continuedProgress = 0;
            uint progressPrev = 0;
            uint progress = 0;
            _control.PublishWarning("Calibration Progress: " + progress + "%");
            // The loop ends when the service leaves the initializing and in-progress states, or
            // after a stall stops it; there is no overall time limit while progress keeps
            // changing.
            while (calStatus.CalibrationStatus == ECalibrationStatus.eInitializing ||
                            calStatus.CalibrationStatus == ECalibrationStatus.eInProgress)
            {
                progress = calStatus.Progress;

                // A stall is counted at any progress, so a run that stays at 0% is stopped too.
                if (progress == progressPrev)
                {
                    progressStopCount++;
                    // Progress has not been changed, Waiting for progress to Stop
                    if (progressStopCount >= sleepCount)
                    {
                        // maximum time (30sec) has been exceeded, stopping the calibration here
                        _control.PublishWarning("Stopping calibration: no progress made in last 30 seconds");
                        _log.Info("Wait: Stopping calibration no progress made in last 30 seconds");
                        _calibrationService.Stop(deviceNode, interfaceType);
                        // Waits until the service leaves the running states (stopped, failed or
                        // error), at most another 30 seconds, and then ends the wait.
                        for (uint stopCount = 0; stopCount < sleepCount && (calStatus.CalibrationStatus == ECalibrationStatus.eInitializing ||
                                        calStatus.CalibrationStatus == ECalibrationStatus.eInProgress); stopCount++)
                        {
                            Thread.Sleep(sleepDelay);
                        }
                        _control.PublishWarning("Calibration has been stopped");
                        _log.Info("Wait: Calibration has been stopped");
                        break;
                    }
                }
                else
                {
                    progressStopCount = 0;
                    progressPrev = progress;
                    // Publish the progress only when Calibration has progressed by at least 5%
                    if (progress - continuedProgress >= 5)
                    {
                        continuedProgress = progress; // Store the last updated progress
                        _control.PublishWarning("Calibration Progress: " + progress + "%");
                    }
                }

                Thread.Sleep((sleepDelay));
            }

        }

        /// <summary>
        /// Only eSucceeded counts as passed; stopped, failed and error all return false, and an
        /// error is also published to the user.
        /// </summary>
        private bool _checkCalibrationStatus(ICalibrationStatus calStatus)
        {
            bool returnStatus = false;

            switch (calStatus.CalibrationStatus)
            {
                case ECalibrationStatus.eStopped:
                    _log.Debug("Calibration failed went to a Stopped state");
                    break;

                case ECalibrationStatus.eFailed:
                    _log.Debug("Calibration failed");
                    break;

                case ECalibrationStatus.eSucceeded:
                    _log.Debug("Calibration passed");
                    returnStatus = true;
                    break;

                case ECalibrationStatus.eError:
                    _log.ErrorFormat("Calibration failed with error {0}", calStatus.ErrorInformation);
                    _control.PublishWarning("Calibration Error: " + calStatus.ErrorInformation);
                    break;
            }

            return returnStatus;
        }

        /// <summary>
        /// _lstCalibrationStatus is static, so a pass recorded by one instance is seen by all of
        /// them, and every access locks the list. Contains matches by the status object's Equals,
        /// so a later call finds the entry only if GetStatus returns an equal object.
        /// </summary>
        private void _markCalibrationStatusPassed(ICalibrationStatus calStatus)
        {
            lock (_lstCalibrationStatus)
                if (!_lstCalibrationStatus.Contains(calStatus))
                    _lstCalibrationStatus.Add(calStatus);
        }

        /// <summary>
        /// Removing an absent entry does nothing, so failing a status that never passed leaves the
        /// list unchanged.
        /// </summary>
        private void _markCalibrationStatusFailed(ICalibrationStatus calStatus)
        {
            lock (_lstCalibrationStatus)
                if (_lstCalibrationStatus.Contains(calStatus))
                    _lstCalibrationStatus.Remove(calStatus);
        }

        private bool _isCalibrationDone(ICalibrationStatus calStatus)
        {
            lock (_lstCalibrationStatus)
                return (_lstCalibrationStatus.Contains(calStatus)) ? true : false;
        }
        
        #endregion
    }
}
