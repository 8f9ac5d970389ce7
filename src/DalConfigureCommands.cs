/*
 * Implements configure commands for a debug target. It turns autoconfig option strings or bitmasks
 * into auto-reconfigure settings on the target topology service, and it starts a forced
 * reconfiguration and waits for it to finish. It also reads or changes JTAG pin wiring, polling
 * and memory scan settings. Every method that takes a Node first resolves a debug port with
 * _FindDebugPort, then either reads the first enabled pins node's CScanHwRdpi or pushes a change
 * through the run control manager found on the topology's logical root. Autoconfig state travels
 * as a 32-bit BitData whose bit positions are the constants below, shared by parsing, reporting
 * and applying.
 */
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.CommandsLibrary;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.ExpressionEvaluator;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.DfxHooks;
using Intel.DAL.Services.RunControlManager;
using Intel.DAL.Builders.TapCmdReg;
using Intel.DAL.Builders.ArchReg;
using Intel.DAL.Builders.MemAddr;
using Intel.DAL.Builders.RegBus;
using Intel.DAL.Builders.State;
using Intel.DAL.Services.CommandsLibrary.Private;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    public class DalConfigureCommands : MarshalByRefObject, IConfigureCommands
    {
        /// <summary>
        /// Logger for this class; most methods log "in" and "out" markers at debug level with the
        /// debug port's HardwareID.
        /// </summary>
        private readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(DalConfigureCommands));

        /// <summary>
        /// Command library control object: it supplies the service broker, the device list, control
        /// variables, reconfiguration waiting and warning publication.
        /// </summary>
        protected ICmdLibControl _control;
        /// <summary>
        /// Topology service captured once in the constructor; the run control manager is fetched
        /// from its LogicalRoot, while the autoconfig and reconfigure methods look the topology up
        /// again through the broker on each call.
        /// </summary>
        protected IServiceTargetTopology _topology
        {
            get;
            private set;
        }

        /// <summary>
        /// Bit positions inside the 32-bit autoconfig BitData, e.g. power plus resettarget gives
        /// bits 1 and 2, a value of 6.
        /// </summary>
        private const int INVOKE_BIT = 0;
        private const int POWER_RESTORE_BIT = 1;
        private const int RESET_TARGET_BIT = 2;
        private const int RESET_TAP_BIT = 3;

        /// <summary>
        /// Stores the control object and resolves the topology service immediately, so the broker
        /// must already offer IServiceTargetTopology when this object is built.
        /// </summary>
        public DalConfigureCommands(ICmdLibControl control)
        {
            _control = control;
            _topology = _control.ServiceBroker.GetService<IServiceTargetTopology>();
        }

        #region IConfigureCommands Members

        public Device[] Devicelist
        {
            get
            {
                // Each read asks the control object again, so the array reflects the latest
                // reconfiguration.
                return _control.GetDevices();
            }
        }

        /// <summary>
        /// Parses option words into a bitmask and removes every recognized word from the caller's
        /// list, leaving only unrecognized ones so the caller can report them; matching ignores
        /// case and surrounding whitespace.
        /// </summary>
        protected virtual BitData _ProcessAutoConfigOptions(List<string> configTypes)
        {
            // The joined option list is built only when debug logging is on, so nothing is
            // formatted otherwise.
            if (_log.IsDebugEnabled)
            {
                var sb = new StringBuilder();
                for (int i = 0; i < configTypes.Count; ++i)
                {
                    if (sb.Length > 0) sb.Append(", ");
                    sb.Append(configTypes[i]);
                }
                _log.DebugFormat("_ProcessAutoConfigOptions(configTypes=[{0}]) in", sb);
            }

            var bd = new BitData(32, 0);
            // Iterates over a copy because items are removed from configTypes inside the loop;
            // enumerating the list itself while removing would throw InvalidOperationException.
            foreach (var item in configTypes.ToArray())
            {
                // The switch compares the trimmed lower-case form, but Remove uses the original
                // string, which always matches that exact entry; with duplicates such as
                // "power,power" each pass removes one occurrence, so both go.
                switch (item.Trim().ToLower())
                {
                    case "power":
                        bd.SetBit(POWER_RESTORE_BIT, 1);
                        configTypes.Remove(item);
                        _log.DebugFormat("_ProcessAutoConfigOptions(): recognized 'power' option");
                        break;
                    case "resettarget":
                        bd.SetBit(RESET_TARGET_BIT, 1);
                        configTypes.Remove(item);
                        _log.DebugFormat("_ProcessAutoConfigOptions(): recognized 'resettarget' option");
                        break;
                    case "resettap":
                        configTypes.Remove(item);
                        _log.DebugFormat("_ProcessAutoConfigOptions(): recognized 'resettap' option");
                        break;
                    case "invoke":
                        configTypes.Remove(item);
                        _log.DebugFormat("_ProcessAutoConfigOptions(): recognized 'invoke' option");
                        break;
                    case "off":
                        configTypes.Remove(item);
                        _log.DebugFormat("_ProcessAutoConfigOptions(): recognized 'off' option");
                        break;
                    case "allevents":
                        configTypes.Remove(item);
                        // "allevents" writes 0xFFFF through Deposit32 at position 0 instead of
                        // setting a single bit, so it touches several flag positions at once.
                        bd.Deposit32(0, 0xFFFF);
                        _log.DebugFormat("_ProcessAutoConfigOptions(): recognized 'allevents' option");
                        break;
                }
            }

            // Anything still in configTypes here was not recognized, e.g. an empty entry left by a
            // trailing comma in "power,".
            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat("_ProcessAutoConfigOptions() out, returning {0}", bd);
                if (configTypes.Count > 0)
                {
                    var sb = new StringBuilder();
                    for (int i = 0; i < configTypes.Count; ++i)
                    {
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append(configTypes[i]);
                    }
                    _log.DebugFormat("_ProcessAutoConfigOptions(): configTypes list has unrecognized items: [{0}]", sb);
                }
            }

            return bd;
        }

        /// <summary>
        /// Returns the scan settings of the first enabled PNodePins descendant, or null when the
        /// port has none; callers treat null as default or "normal" values.
        /// </summary>
        private CScanHwRdpi _GetPinsRdpiForDebugPort(PNodeDebugPort debugPort)
        {
            var list = debugPort.FindDescendants<PNodePins>(EEnabledType.Enabled);
            CScanHwRdpi ret = null;
            if (list.Count > 0)
                ret = list[0].ScanHwRdpi;
            return ret;
        }
        /// <summary>
        /// Resolves any node to its debug port: a debug port is returned as is, an LNode goes
        /// through its Jtag PNode, a PNode is used directly, and the debug port is then searched
        /// among the ancestors.
        /// </summary>
        private PNodeDebugPort _FindDebugPort(Node node)
        {
            if (node == null)
                throw new ArgumentNullException("node", "The node provided must not be null.");

            PNodeDebugPort debugPort = node as PNodeDebugPort;
            if (debugPort == null)
            {
                PNode pnode;
                var lnode = (node as LNode);
                if (lnode != null)
                {
                    pnode = lnode.Jtag;
                }
                else
                {
                    pnode = (node as PNode);
                }

                // Reached when the node is neither an LNode nor a PNode, or when an LNode has no
                // Jtag node.
                if (pnode == null)
                    throw ExceptionHelper.CreateException(
                        "ERROR: Failed to locate PNode object in order to find debug port."
                        );

                debugPort = pnode.FindAncestor<PNodeDebugPort>();
            }
            if (debugPort == null)
                throw ExceptionHelper.CreateException(
                    "ERROR: Failed to locate debug port."
                    );

            return debugPort;
        }

        /// <summary>
        /// Returns the current settings as bits rather than text, using the same layout that the
        /// BitData and uint Autoconfig overloads accept.
        /// </summary>
        public virtual BitData AutoconfigRaw(PNodeDebugPort debugPort)
        {
            return _GetAutoconfigRaw(debugPort);
        }
        /// <summary>
        /// Renders the current settings as words joined by " | " in the fixed order power,
        /// resettarget, invoke; e.g. bits 0 and 1 set give "power | invoke", and no bits give an
        /// empty string.
        /// </summary>
        public virtual string Autoconfig(PNodeDebugPort debugPort)
        {
            var raw = _GetAutoconfigRaw(debugPort);

            string options = "";
            if (raw.IsBitOn(POWER_RESTORE_BIT))
            {
                if (options != "")
                    options += " | ";
                options += "power";
            }
            if (raw.IsBitOn(RESET_TARGET_BIT))
            {
                if (options != "")
                    options += " | ";
                options += "resettarget";
            }
            if (raw.IsBitOn(INVOKE_BIT))
            {
                if (options != "")
                    options += " | ";
                options += "invoke";
            }

            return options;
        }
        /// <summary>
        /// Accepts words separated by ',' or '|', e.g. "power|resettarget" sets bits 1 and 2; a
        /// null configType throws NullReferenceException at Split.
        /// </summary>
        public virtual void Autoconfig(PNodeDebugPort debugPort, string configType)
        {
            _log.DebugFormat("AutoConfig(debugPort='{0}', configType='{1}') in", debugPort?.HardwareID, configType);

            var configTypes = new List<string>(configType.Split(',', '|'));
            var bd = _ProcessAutoConfigOptions(configTypes);
            // Any leftover word rejects the whole request before anything is applied, so a bad
            // option never leaves the settings half changed.
            if (configTypes.Count > 0)
            {
                var unrecognizedOptions = string.Join(",", configTypes.ToArray());
                string errorMsg = string.Format("Unrecognized autoconfig option(s): {0}", unrecognizedOptions);
                _log.ErrorFormat("AutoConfig() Error: {0}", errorMsg);
                throw new CommandsErrorException(errorMsg);
            }
            _HandleAutoconfigOptions(debugPort, bd);

            _log.DebugFormat("AutoConfig() out");
        }
        /// <summary>
        /// Wraps the number as a 32-bit BitData, e.g. 6 means power and resettarget.
        /// </summary>
        public void Autoconfig(PNodeDebugPort debugPort, uint configType)
        {
            this.Autoconfig(debugPort, new BitData(32, configType));
        }
        public virtual void Autoconfig(PNodeDebugPort debugPort, BitData configType)
        {
            _HandleAutoconfigOptions(debugPort, configType);
        }

        /// <summary>
        /// With a null port it reads the topology-wide power and reset flags; otherwise it queries
        /// the port's "PwrGood" and "Reset" events. The invoke bit always comes from the
        /// topology-wide tree-access setting.
        /// </summary>
        private BitData _GetAutoconfigRaw(PNodeDebugPort debugPort)
        {
            BitData ret = new BitData(32, 0);
            var topology = _control.ServiceBroker.GetService<IServiceTargetTopology>();
            bool power = debugPort == null ? topology.AutoReconfigOnPowerEvent : topology.QueryAutoReconfigOnEvent(debugPort, "PwrGood");
            bool reset = debugPort == null ? topology.AutoReconfigOnResetEvent : topology.QueryAutoReconfigOnEvent(debugPort, "Reset");
            if (power)
                ret.SetBit(POWER_RESTORE_BIT, 1);
            if (reset)
                ret.SetBit(RESET_TARGET_BIT, 1);
            if (topology.AutoconfigOnTreeAccess)
                ret.SetBit(INVOKE_BIT, 1);
            return ret;
        }

        /// <summary>
        /// Reads the "forcereconfigtimeout" control variable, multiplies it by 1000 to get
        /// milliseconds ("5" gives 5000), and treats 0 as "use the control's own reconfig timeout";
        /// a non-numeric value makes int.Parse throw FormatException.
        /// </summary>
        private int _GetReconfigTimeout()
        {
            int timeout = int.Parse(_control.GetControlVariable("forcereconfigtimeout"));
            if (timeout == 0)
                timeout = _control.GetReconfigTimeout();
            else
                timeout *= 1000;
            return timeout;
        }

        /// <summary>
        /// Only the power and reset bits are applied, as the "PwrGood" and "Reset" events of the
        /// port; the port may be null here, as it is in _GetAutoconfigRaw.
        /// </summary>
        protected virtual void _HandleAutoconfigOptions(PNodeDebugPort debugPort, BitData data)
        {
            var topology = _control.ServiceBroker.GetService<IServiceTargetTopology>();
            topology.SetAutoReconfigOnEvent(debugPort, "PwrGood", data.IsBitOn(POWER_RESTORE_BIT));
            topology.SetAutoReconfigOnEvent(debugPort, "Reset", data.IsBitOn(RESET_TARGET_BIT));
        }

        public virtual void Forcereconfig()
        {
            _log.Debug("Forcereconfig() in");

            var topology = _control.ServiceBroker.GetService<IServiceTargetTopology>();
            // Starts reconfiguration first; the wait below then blocks until it completes or the
            // timeout expires.
            topology.Autoconfig();

            int timeout = _GetReconfigTimeout();

            _log.InfoFormat("Forcereconfig(): Using timeout of {0} milliseconds", timeout);

            // A timeout does not throw; it logs and publishes a warning, so callers continue with
            // a device list that may be stale.
            if (!_control.WaitForReconfigToComplete(timeout))
            {
                _log.WarnFormat("Forcereconfig(): Timed out waiting for reconfiguration to finish after {0} milliseconds.", timeout);
                _control.PublishWarning("Warning: Timed out waiting for reconfiguration to complete after forcereconfig().  Device list may not be accurate.");
            }

            _log.Debug("Forcereconfig() out");
        }

        public virtual void Forcereconfig(string filename)
        {
            // An empty name is rejected with ArgumentNullException as well as null.
            if (string.IsNullOrEmpty(filename))
                throw new ArgumentNullException("filename", "Filename cannot be null or empty.");

            _log.DebugFormat("Forcereconfig(filename = '{0}') in", filename);

            var ls = _control.ServiceBroker.GetService<IServiceTargetTopology>();
            // Loading the device file starts reconfiguration, which is then awaited with the same
            // timeout rule as the parameterless overload.
            ls.LoadTargetDevices(filename);

            int timeout = _GetReconfigTimeout();

            _log.InfoFormat("Forcereconfig(string): Using timeout of {0} milliseconds", timeout);

            if (!_control.WaitForReconfigToComplete(timeout))
            {
                _log.WarnFormat("Forcereconfig(string): Timed out waiting for reconfiguration to finish after {0} milliseconds.", timeout);
                _control.PublishWarning("Warning: Timed out waiting for reconfiguration to complete after forcereconfig().  Device list may not be accurate.");
            }

            _log.Debug("Forcereconfig(string) out");
        }

        /// <summary>
        /// Sends a manual TAP list for one JTAG chain to the topology and waits using the caller's
        /// timeout in milliseconds, not the control variable; it returns false only when the wait
        /// times out.
        /// </summary>
        public virtual bool DefineJtagChainContents(PNodeJtag pnodeJtag, List<ManualTap> tapList, int timeout)
        {
            bool ret = true;

            if (pnodeJtag == null)
                throw new ArgumentNullException("pnodeJtag", "pnodeJtag cannot be null.");

            _log.Debug("DefineJtagChainContents(pnodeJtag, tapList, timeout) in");

            var topology = _control.ServiceBroker.GetService<IServiceTargetTopology>();
            topology.DefineJtagChainContents(pnodeJtag, tapList);

            if (!_control.WaitForReconfigToComplete(timeout))
            {
                _log.WarnFormat("DefineJtagChainContents(): Timed out waiting for reconfiguration to finish after {0} milliseconds.", timeout);
                _control.PublishWarning("Warning: Timed out waiting for reconfiguration to complete after forcereconfig(<with arguments>).  Device list may not be accurate.");
                ret = false;
            }

            _log.Debug("DefineJtagChainContents(pnodeJtag, tapList, timeout) out");

            return ret;
        }

        /// <summary>
        /// Builds a six-line report: JTAG mode, then the DBR, PRDY, PREQ, Reset and PwrGood pins. A
        /// port without a pins node reports "Partially Modified" for the mode and "Normal
        /// Operation" for every pin.
        /// </summary>
        public virtual string JtagOnlyModeStatus(Node node)
        {
            var debugPort = _FindDebugPort(node);

            _log.DebugFormat("JtagOnlyModeStatus(debugPort='{0}') in", debugPort.HardwareID);

            StringBuilder ret = new StringBuilder();

            var rdpi = _GetPinsRdpiForDebugPort(debugPort);
            string state;
            // JTAG_ONLY and NORMAL_OPERATION get fixed labels; any other value, or no settings at
            // all, falls through to "Partially Modified".
            if (rdpi != null && rdpi.PinsNotWired == CScanHwRdpi.EPinsNotWired.JTAG_ONLY)
                state = "5-Pin Only";
            else if (rdpi != null && rdpi.PinsNotWired == CScanHwRdpi.EPinsNotWired.NORMAL_OPERATION)
                state = "Normal Operation";
            else
                state = "Partially Modified";
            ret.AppendFormat("[JTAG Mode  ] {0}{1}", state, Environment.NewLine);

            if (rdpi != null && rdpi.DbrPinNotWired)
                state = "itp.resettarget disabled";
            else
                state = "Normal Operation";
            ret.AppendFormat("[Pin DBR    ] {0}{1}", state, Environment.NewLine);

            // When PRDY is not wired, the report shows the polling interval and memory scan delay
            // in place of the usual wording.
            if (rdpi != null && rdpi.PrdyPinNotWired)
            {
                ret.AppendFormat("[Pin PRDY   ] Run control polling of TAPs every {0} milliseconds{1}", rdpi.JtagPollingInterval, Environment.NewLine);
                ret.AppendFormat("              Memory Scan Delay of {0} milliseconds{1}", rdpi.JtagMemoryScanDelay, Environment.NewLine);
            }
            else
            {
                ret.AppendLine("[Pin PRDY   ] Normal Operation");
            }

            if (rdpi != null && rdpi.PreqPinNotWired)
                ret.AppendLine("[Pin PREQ   ] All processors are using TAP based Core probe mode entry method.");
            else
                ret.AppendLine("[Pin PREQ   ] Normal Operation");

            if (rdpi != null && rdpi.ResetPinNotWired)
                ret.AppendLine("[Pin Reset  ] Deasserted");
            else
                ret.AppendLine("[Pin Reset  ] Normal Operation");

            if (rdpi != null && rdpi.PwrGoodPinNotWired)
                state = "Asserted";
            else
                state = "Normal Operation";
            ret.AppendFormat("[Pin PwrGood] {0}{1}", state, Environment.NewLine);

            _log.DebugFormat("JtagOnlyModeStatus(debugPort='{0}') out", debugPort.HardwareID);

            return ret.ToString();
        }
        /// <summary>
        /// True only when the port has pin settings and they equal exactly JTAG_ONLY.
        /// </summary>
        public virtual bool JtagOnlyMode(Node node)
        {
            var debugPort = _FindDebugPort(node);

            _log.DebugFormat("JtagOnlyMode(debugPort='{0}') in", debugPort.HardwareID);

            var rdpi = _GetPinsRdpiForDebugPort(debugPort);
            bool ret = (rdpi != null) ? rdpi.PinsNotWired == CScanHwRdpi.EPinsNotWired.JTAG_ONLY : false;

            _log.DebugFormat("JtagOnlyMode(debugPort='{0}') out", debugPort.HardwareID);

            return ret;
        }
        /// <summary>
        /// Applies the change through the run control manager rather than by writing the pin
        /// settings directly; false selects NORMAL_OPERATION.
        /// </summary>
        public virtual void JtagOnlyMode(Node node, bool enabled)
        {
            var debugPort = _FindDebugPort(node);

            _log.DebugFormat("JtagOnlyMode(debugPort='{0}', enabled='{1}') in", debugPort.HardwareID, enabled);

            var rs = ((Node)_topology.LogicalRoot).GetService<IServiceRunControlManager>();
            CScanHwRdpi.EPinsNotWired state;
            if (enabled)
                state = CScanHwRdpi.EPinsNotWired.JTAG_ONLY;
            else
                state = CScanHwRdpi.EPinsNotWired.NORMAL_OPERATION;
            rs.UpdateJtagConfiguration(debugPort, state);

            _log.DebugFormat("JtagOnlyMode(debugPort='{0}', enabled='{1}') out", debugPort.HardwareID, enabled);
        }

        /// <summary>
        /// Converts the run control manager's break detection type to its alias text.
        /// </summary>
        public string BreakDetectionMethod(Node node)
        {
            var debugPort = _FindDebugPort(node);

            _log.DebugFormat("BreakDetection(debugPort='{0}') in", debugPort.HardwareID);

            var rs = ((Node)_topology.LogicalRoot).GetService<IServiceRunControlManager>();
            string ret = ControlVariableHelpers._GetBreakDetectionMethodAliasByType(rs.GetBreakDetectionMethod(debugPort));

            _log.DebugFormat("BreakDetection(debugPort='{0}') out", debugPort.HardwareID);

            return ret;
        }
        public void BreakDetectionMethod(Node node, string value)
        {
            var debugPort = _FindDebugPort(node);

            _log.DebugFormat("BreakDetection(debugPort='{0}', value='{1}') in", debugPort.HardwareID, value);

            // A null result from the alias lookup means the text names no known method, and the
            // request fails before anything changes.
            var val = ControlVariableHelpers._GetBreakDetectionMethodByAlias(value);
            if (val == null)
                throw new CommandsErrorException(string.Format("'{0}' is not a valid option for break detection method.", value));

            var rs = ((Node)_topology.LogicalRoot).GetService<IServiceRunControlManager>();
            rs.SetBreakDetectionMethod(debugPort, val.Value);

            _log.DebugFormat("BreakDetection(debugPort='{0}', value='{1}') out", debugPort.HardwareID, value);
        }

        /// <summary>
        /// Returns the run control manager's own list object, so changes made to it by the caller
        /// reach the manager.
        /// </summary>
        public List<string> InterestingDevices()
        {
            _log.Debug("InterestingDevices() in");

            var rs = ((Node)_topology.LogicalRoot).GetService<IServiceRunControlManager>();

            _log.Debug("InterestingDevices() out");

            return rs.InterestingDevices;
        }
        /// <summary>
        /// The list, including null, is handed to the run control manager as given.
        /// </summary>
        public void InterestingDevices(List<string> devices)
        {
            _log.DebugFormat("InterestingDevices(lstDevices='{0}') in", (devices == null) ? "<null>" : devices.Count.ToString());

            var rs = ((Node)_topology.LogicalRoot).GetService<IServiceRunControlManager>();
            rs.InterestingDevices = devices;

            _log.DebugFormat("InterestingDevices(lstDevices='{0}') out", (devices == null) ? "<null>" : devices.Count.ToString());
        }

        /// <summary>
        /// Returns 0 when the port has no pin settings.
        /// </summary>
        public virtual uint PollingInterval(Node node)
        {
            var debugPort = _FindDebugPort(node);

            _log.DebugFormat("PollingInterval(debugPort='{0}') in", debugPort.HardwareID);

            var rdpi = _GetPinsRdpiForDebugPort(debugPort);
            int ret = (rdpi != null) ? (int)rdpi.JtagPollingInterval : 0;

            _log.DebugFormat("PollingInterval(debugPort='{0}') out", debugPort.HardwareID);

            return (uint)ret;
        }
        /// <summary>
        /// The new interval is stored only if pin settings exist, yet the run control manager is
        /// always told to refresh the port's polling interval.
        /// </summary>
        public virtual void PollingInterval(Node node, uint delay)
        {
            var debugPort = _FindDebugPort(node);

            _log.DebugFormat("PollingInterval(debugPort='{0}', delay='{1}') in", debugPort.HardwareID, delay);

            var rdpi = _GetPinsRdpiForDebugPort(debugPort);
            if (rdpi != null)
                rdpi.JtagPollingInterval = delay;

            var rs = ((Node)_topology.LogicalRoot).GetService<IServiceRunControlManager>();
            rs.UpdatePollingInterval(debugPort);

            _log.DebugFormat("PollingInterval(debugPort='{0}', delay='{1}') out", debugPort.HardwareID, delay);
        }

        /// <summary>
        /// Returns 0 when the port has no pin settings.
        /// </summary>
        public virtual uint MemoryScanDelay(Node node)
        {
            var debugPort = _FindDebugPort(node);

            _log.DebugFormat("MemoryScanDelay(debugPort='{0}') in", debugPort.HardwareID);

            var rdpi = _GetPinsRdpiForDebugPort(debugPort);
            int ret = (rdpi != null) ? (int)rdpi.JtagMemoryScanDelay : 0;

            _log.DebugFormat("MemoryScanDelay(debugPort='{0}') out", debugPort.HardwareID);

            return (uint)ret;
        }
        /// <summary>
        /// Writes only the pin settings object and notifies no service; without pin settings the
        /// call changes nothing.
        /// </summary>
        public virtual void MemoryScanDelay(Node node, uint delay)
        {
            var debugPort = _FindDebugPort(node);

            _log.DebugFormat("MemoryScanDelay(debugPort='{0}', delay='{1}') in", debugPort.HardwareID, delay);

            var rdpi = _GetPinsRdpiForDebugPort(debugPort);
            if (rdpi != null)
                rdpi.JtagMemoryScanDelay = delay;

            _log.DebugFormat("MemoryScanDelay(debugPort='{0}', delay='{1}') out", debugPort.HardwareID, delay);
        }
        /// <summary>
        /// Returns false when the port has no pin settings.
        /// </summary>
        public virtual bool ForceMemoryScanDelay(Node node)
        {
            var debugPort = _FindDebugPort(node);

            _log.DebugFormat("ForceMemoryScanDelay(debugPort='{0}') in", debugPort.HardwareID);

            var rdpi = _GetPinsRdpiForDebugPort(debugPort);
            bool ret = (rdpi != null) ? rdpi.JtagForceMemoryScanDelay : false;

            _log.DebugFormat("ForceMemoryScanDelay(debugPort='{0}') out", debugPort.HardwareID);

            return ret;
        }
        /// <summary>
        /// Writes only the pin settings object; without pin settings the call changes nothing.
        /// </summary>
        public virtual void ForceMemoryScanDelay(Node node, bool forcedSetting)
        {
            var debugPort = _FindDebugPort(node);

            _log.DebugFormat("ForceMemoryScanDelay(debugPort='{0}', forcedSetting='{1}') in", debugPort.HardwareID, forcedSetting);

            var rdpi = _GetPinsRdpiForDebugPort(debugPort);
            if (rdpi != null)
                rdpi.JtagForceMemoryScanDelay = forcedSetting;

            _log.DebugFormat("ForceMemoryScanDelay(debugPort='{0}', forcedSetting='{1}') out", debugPort.HardwareID, forcedSetting);
        }

        /// <summary>
        /// Returns an empty string when the port has no pin settings; otherwise the enum's name
        /// text.
        /// </summary>
        public virtual string PinsNotWired(Node node)
        {
            var debugPort = _FindDebugPort(node);

            _log.DebugFormat("PinsNotWired(debugPort='{0}') in", debugPort.HardwareID);

            var rdpi = _GetPinsRdpiForDebugPort(debugPort);

            string ret;
            if (rdpi == null)
                ret = "";
            else
                ret = rdpi.PinsNotWired.ToString();

            _log.DebugFormat("PinsNotWired(debugPort='{0}') out", debugPort.HardwareID);

            return ret;
        }
        public virtual void PinsNotWired(Node node, string pinsnotwired)
        {
            var debugPort = _FindDebugPort(node);

            _log.DebugFormat("PinsNotWired(debugPort='{0}', pinsnotwired='{1}') in", debugPort.HardwareID, pinsnotwired);

            CScanHwRdpi.EPinsNotWired value;

            try
            {
                // '|' is turned into ',' because Enum.Parse combines comma-separated names, e.g.
                // "a|b" is parsed as "a,b"; case is ignored, and numeric text is also accepted by
                // Enum.Parse.
                value = (CScanHwRdpi.EPinsNotWired)Enum.Parse(typeof(CScanHwRdpi.EPinsNotWired), pinsnotwired.Replace("|", ","), true);
            }
            catch
            {
                // Any parse failure, including a null argument failing at Replace inside the try,
                // is reported as ArgumentOutOfRangeException listing the valid names.
                var names = Enum.GetNames(typeof(CScanHwRdpi.EPinsNotWired));
                string message = string.Format(
                    "{0}\tValid values are \"{1}\"{0}\tYou provided \"{2}\".",
                    Environment.NewLine,
                    string.Join(", ", names),
                    pinsnotwired
                    );
                throw new ArgumentOutOfRangeException("pinsnotwired", message);
            }

            var rs = ((Node)_topology.LogicalRoot).GetService<IServiceRunControlManager>();
            rs.UpdateJtagConfiguration(debugPort, value);

            _log.DebugFormat("PinsNotWired(debugPort='{0}', pinsnotwired='{1}') out", debugPort.HardwareID, pinsnotwired);
        }
        #endregion
    }
}
