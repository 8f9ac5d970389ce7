/*
 * Implements debug-port commands by resolving services through the control object passed to the
 * constructor and delegating the work to them. Debugport maps a device to its debug port and then
 * to that port's numeric id. Drive_obs turns a set of OBS pin flags into hook names using a static
 * table, queues single-bit hook writes into a new job, and runs that job on the given port. The
 * Transport methods and GetLastPModeValue forward directly to the target topology service. The
 * only instance state is the control object, which every method except _GetHookNamesForObsPins
 * reads and none replaces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Intel.DAL.Services.CommandsLibrary;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.Job;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Builders;
using Intel.DAL.Services.TargetTopology;
using log4net;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    /// <summary>
    /// Derives from MarshalByRefObject, so callers in another application domain reach this
    /// instance through a proxy rather than receiving a copy.
    /// </summary>
    public class DalDebugPortCommands : MarshalByRefObject, IDebugPortCommands
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(DalDebugPortCommands));

        public DalDebugPortCommands(ICmdLibControl control)
        {
            // The control is stored without a null check, so a null value is only noticed when a
            // method first uses it.
            _control = control;
        }

	    /// <inheritdoc/>
        public virtual uint Debugport(LNode device)
        {
            if (null == device)
                throw new ArgumentNullException("device");
            // A device can lack a debug port, so a null result is turned into a command error that
            // names the device.
            PNodeDebugPort debugPort = _control.GetDebugPortForDevice(device);
            if (debugPort == null)
                throw new CommandsErrorException(String.Format("Device '{0}' does not have an associated debug port", device.Name));
            int debugPortId = _control.GetIDForDebugPort(debugPort);
            // The value -1 is the only one treated as an unknown port, and the error shows the
            // port's hardware id in hex; any other value is reinterpreted as uint.
            if (debugPortId == -1)
                throw new CommandsErrorException(String.Format("The debug port '0x{0:x}' is not among those known.", (debugPort.HardwareID)));
            return (uint)debugPortId;
        }

        /// <inheritdoc/>
        public virtual void Drive_obs(PinOperation pinOperation, PNodeDebugPort debugPort, OBSPins pins)
        {
            
            if (null == debugPort)
                throw new ArgumentNullException("debugPort");
            
            _log.DebugFormat("Drive_obs(pinOperation = {0}, debugPort = '{1}', pins = {2}) in", pinOperation, debugPort.HardwareID, pins);
            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            // Each call builds a fresh job, and hook writes are only queued on its main builder
            // until ExecuteJobNoData runs the job below.
            IJob job = jobService.CreateJob("DriveObsJob");
            IBuilderPodHooks hookMain = jobService.GetBuilder<IBuilderPodHooks>(job.Main);

            string[] hookNames = _GetHookNamesForObsPins(pins);
            // The list is empty when pins carries none of the table's flags, for example
            // OBSPins.None, so nothing would be driven.
            if (hookNames.Length == 0)
            {
                string msg = string.Format("No recognized pins found in '{0}'", pins);
                _log.ErrorFormat("Drive_obs() error: {0}", msg);
                throw new CommandsErrorException(msg);
            }

            BitData high = new BitData(1, 1); // Single bit that is 1
            BitData low = new BitData(1, 0);  // Single bit that is 0

            BitData bdOp1 = null;
            BitData bdOp2 = null;
            // DriveHigh and DriveLow each write one bit per hook. DriveHighZ writes 1 and then 0
            // to the same hook within the job.
            switch (pinOperation)
            {
                case PinOperation.DriveHigh:
                    bdOp1 = high;
                    break;
                case PinOperation.DriveLow:
                    bdOp1 = low;
                    break;
                case PinOperation.DriveHighZ:
                    bdOp1 = high;
                    bdOp2 = low;
                    break;
                default:
                    string msg = string.Format("Unknown pin operation: {0}", pinOperation);
                    _log.ErrorFormat("Drive_obs() error: {0}", msg);
                    throw new CommandsErrorException(msg);
            }

            // Hooks are written in table order, not in the order the caller built the flags. For
            // example, ObsDataB1|ObsFNA0 with DriveHighZ writes ObsFNA0=1, ObsFNA0=0, ObsDataB1=1,
            // ObsDataB1=0.
            foreach (string hookName in hookNames)
            {
                hookMain.HooksWrite(hookName, bdOp1);
                if (null != bdOp2)
                    hookMain.HooksWrite(hookName, bdOp2);
            }

            // All queued writes run together on the given debug port, and no result data is read
            // back.
            _control.ExecuteJobNoData(job, debugPort);
            _log.Debug("Drive_obs() out");
        }

        /// <inheritdoc/>
        public void TransportDisable(PNodeDebugPort debugPort)
        {
            if (null == debugPort)
                throw new ArgumentNullException("debugPort");
            _log.DebugFormat("TransportDisable(debugPort = '{0}')", debugPort.HardwareID);
            // The topology service is looked up from the broker on each call rather than cached,
            // as in the other Transport methods.
            IServiceTargetTopology targetTopology = _control.ServiceBroker.GetService<IServiceTargetTopology>();
            targetTopology.TransportDisable(debugPort);
        }

        /// <inheritdoc/>
        public virtual BitData GetLastPModeValue(PNodeDebugPort debugPort)
        {
            if (null == debugPort)
                throw new ArgumentNullException("debugPort");
            _log.DebugFormat("GetLastPModeValue(debugPort = '{0}')", debugPort.HardwareID);
            IServiceTargetTopology targetTopology = _control.ServiceBroker.GetService<IServiceTargetTopology>();
            // Returns whatever the topology service reports for the payload named "PMode" on this
            // port, without interpreting it.
            BitData status = targetTopology.QueryPinPayload(debugPort, "PMode");
            _log.DebugFormat("GetLastPModeValue() out.  LastPModeValue = {0}", status);
            return status;
        }

        /// <inheritdoc/>
        public void TransportEnable(PNodeDebugPort debugPort)
        {
            if (null == debugPort)
                throw new ArgumentNullException("debugPort");
            _log.DebugFormat("TransportEnable(debugPort='{0}') in", debugPort.HardwareID);
            IServiceTargetTopology targetTopology = _control.ServiceBroker.GetService<IServiceTargetTopology>();
            targetTopology.TransportEnable(debugPort);
            _log.DebugFormat("TransportEnable(debugPort='{0}') out", debugPort.HardwareID);
        }

        /// <inheritdoc/>
        public void TransportDisconnect(PNodeDebugPort debugPort)
        {
            if (null == debugPort)
                throw new ArgumentNullException("debugPort");
            _log.DebugFormat("TransportDisconnect(debugPort = '{0}')", debugPort.HardwareID);
            IServiceTargetTopology targetTopology = _control.ServiceBroker.GetService<IServiceTargetTopology>();
            targetTopology.TransportDisconnect(debugPort);
        }

        /// <summary>
        /// Assigned only by the constructor and shared by every command method.
        /// </summary>
        private ICmdLibControl _control = null;

        /// <summary>
        /// Ties one OBS flag to a number and a set of alias names. Only type and aliases[1] are
        /// read in this class.
        /// </summary>
        private class ObsPinInfo
        {
            public ObsPinInfo(OBSPins type, UInt64 numberAlias, params string[] aliases)
            {
                this.type = type;
                this.numberAlias = numberAlias;
                this.aliases = aliases;
            }

            public OBSPins type;
            public UInt64 numberAlias;
            public string[] aliases;
        }

        private string[] _GetHookNamesForObsPins(OBSPins pins)
        {
            List<string> hookNames = new List<string>();

            foreach (ObsPinInfo pinInfo in _obsPinsInfo)
            {
                // A nonzero bitwise AND means this entry's flag is present, so one combined flags
                // value selects several entries.
                if ((pinInfo.type & pins) != OBSPins.None)
                {
                    // Every table entry supplies exactly two aliases, so index 1 always exists
                    // here.
                    hookNames.Add(pinInfo.aliases[1]); // Preferred alias, 'ObsFNA0' for example
                }
            }

            return hookNames.ToArray();
        }

        /// <summary>
        /// Holds 24 entries. Their numberAlias values double from 1 to 8388608, that is 2^0 through
        /// 2^23, in the same order as the pins are listed. This array order fixes the order of hook
        /// writes in Drive_obs.
        /// </summary>
        static private ObsPinInfo[] _obsPinsInfo = new ObsPinInfo[]
        {
            new ObsPinInfo(OBSPins.ObsFNA0, 1, "obsfn_a0", "ObsFNA0"),
            new ObsPinInfo(OBSPins.ObsFNA1, 2, "obsfn_a1", "ObsFNA1"),
            new ObsPinInfo(OBSPins.ObsDataA0, 4, "obsdata_a0", "ObsDataA0"),
            new ObsPinInfo(OBSPins.ObsDataA1, 8, "obsdata_a1", "ObsDataA1"),
            new ObsPinInfo(OBSPins.ObsDataA2, 16, "obsdata_a2", "ObsDataA2"),
            new ObsPinInfo(OBSPins.ObsDataA3, 32, "obsdata_a3", "ObsDataA3"),
            new ObsPinInfo(OBSPins.ObsFNB0, 64, "obsfn_b0", "ObsFNB0"),
            new ObsPinInfo(OBSPins.ObsFNB1, 128, "obsfn_b1", "ObsFNB1"),
            new ObsPinInfo(OBSPins.ObsDataB0, 256, "obsdata_b0", "ObsDataB0"),
            new ObsPinInfo(OBSPins.ObsDataB1, 512, "obsdata_b1", "ObsDataB1"),
            new ObsPinInfo(OBSPins.ObsDataB2, 1024, "obsdata_b2", "ObsDataB2"),
            new ObsPinInfo(OBSPins.ObsDataB3, 2048, "obsdata_b3", "ObsDataB3"),
            new ObsPinInfo(OBSPins.ObsFNC0, 4096, "obsfn_c0", "ObsFNC0"),
            new ObsPinInfo(OBSPins.ObsFNC1, 8192, "obsfn_c1", "ObsFNC1"),
            new ObsPinInfo(OBSPins.ObsDataC0, 16384, "obsdata_c0", "ObsDataC0"),
            new ObsPinInfo(OBSPins.ObsDataC1, 32768, "obsdata_c1", "ObsDataC1"),
            new ObsPinInfo(OBSPins.ObsDataC2, 65536, "obsdata_c2", "ObsDataC2"),
            new ObsPinInfo(OBSPins.ObsDataC3, 131072, "obsdata_c3", "ObsDataC3"),
            new ObsPinInfo(OBSPins.ObsFND0, 262144, "obsfn_d0", "ObsFND0"),
            new ObsPinInfo(OBSPins.ObsFND1, 524288, "obsfn_d1", "ObsFND1"),
            new ObsPinInfo(OBSPins.ObsDataD0, 1048576, "obsdata_d0", "ObsDataD0"),
            new ObsPinInfo(OBSPins.ObsDataD1, 2097152, "obsdata_d1", "ObsDataD1"),
            new ObsPinInfo(OBSPins.ObsDataD2, 4194304, "obsdata_d2", "ObsDataD2"),
            new ObsPinInfo(OBSPins.ObsDataD3, 8388608, "obsdata_d3", "ObsDataD3"),
        };
    }
}
