/*
 * Serves debugger control variables. It validates and applies the choice of active core group,
 * keeps a per-thread assembly mode, reads the actions of redirection breaks, and switches scan
 * options on services of the physical device tree. A change of core group runs prescans for the
 * new group before the active list is rebuilt under the devices writer lock. Asm modes live in a
 * map keyed by thread name and get the enum default the first time they are read. Scan settings
 * are written to services on enabled domains, taps and tap selects, and read back by checking
 * whether any of them has the flag set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.DAL.Builders;
using Intel.DAL.Services.AsmDasm;
using Intel.DAL.Services.BreakManager;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.PreScan;
using Intel.DAL.Services.TapCmdReg;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.Composite.Interface;
using log4net;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    /// <summary>
    /// Implementation of the general dal commands module interface including control and memory
    /// </summary>
    public partial class DalControl : MarshalByRefObject, IServiceCommandsLibrary, ICmdLibControl, ICommandSets
    {
        /// <summary>
        /// Sentinel that stands for the first entry of _coreGroups; it is matched
        /// case-insensitively and may not be combined with other names.
        /// </summary>
        private const string DEFAULT_CORE_GROUPS = "default";
        private int _forcereconfigTimeout;

        /// <summary>
        /// Shared Control Variables (contains ConnectParams and connect modes)
        /// </summary>
        protected ControlVariables _controlVariables;

        #region Private Members
        private const int WRITER_LOCK_TIMEOUT = 5000;
        private const int READER_LOCK_TIMEOUT = 5000;

        private const ControlType _controlType = ControlType.DalControl;
        private bool _isInitialized = false;
        private bool _isInitializing = false;
        private bool _operationCanceled = false;
        private IServiceRegistry _serviceBroker = null;
        private IEventBroker _eventBroker = null;
        private IExecutionReceipt _currentJobReceipt = null;
        private string _eventDiscriminator = null;
        private string _currentDomainName = null;
        private uint _devicetreeChangeIndicator = 0;
        private bool _reconfigInProgress = false;

        private List<Break>[] _tempBreakpoints = null;
        private List<Break>[] _hiddenBreakpoints = null;

        /// <summary>
        /// The Dal Registers object
        /// </summary>
        protected Registers _registers = null;
        private ISupportControl _supportControl = null;
        private Dictionary<UInt32, LNode> _nodesByDeviceID = null;

        /// <summary>
        /// If not empty, the control variable only uses the coregroups in this list.  Can be set using the control variable "coregroups"
        /// </summary>
        private List<string> CoreGroupsControlVariable
        {
            // Reading an empty selection stores "default" in the backing list, so a read can
            // change state and callers never see an empty list.
            get
            {
                if (_CoreGroupsControlVariableList.Count == 0)
                {
                    _CoreGroupsControlVariableList.Add(DEFAULT_CORE_GROUPS);
                }
                return _CoreGroupsControlVariableList;
            }
            set
            {

                List<string> invalid = new List<string>();
                List<string> valid = new List<string>();
                bool found = false;;

                // The Contains check ignores case but does not trim, so "Default" is accepted and
                // stored as the lowercase constant, while {"default", "cg1"} throws.
                if (value.Contains(DEFAULT_CORE_GROUPS, StringComparer.InvariantCultureIgnoreCase))
                {
                    if (value.Count > 1)
                        throw new CommandsErrorException(string.Format("'{0}' cannot be combined with other group names", DEFAULT_CORE_GROUPS));

                    valid.Add(DEFAULT_CORE_GROUPS);
                }
                else
                {
                    // Each name is trimmed and compared case-insensitively with the known core
                    // groups, and the group's own spelling is stored, so " CG1 " is saved under
                    // the node's exact name.
                    foreach (string s in value)
                    {
                        found = false;

                        string trimmed = s.Trim();
                        foreach (var gNode in _coreGroups)
                        {
                            if (trimmed.Equals(gNode.Name, StringComparison.InvariantCultureIgnoreCase))
                            {
                                valid.Add(gNode.Name);
                                found = true;
                                break;
                            }
                        }

                        // Unknown names are collected rather than thrown at once, so a single
                        // error can list them all, for example "'x', 'y' are not valid core group
                        // names".
                        if (!found)
                        {
                            invalid.Add(String.Format("'{0}'", trimmed));
                        }
                    }
                }
                if (invalid.Count > 0)
                {
                    if (invalid.Count == 1)
                        throw new CommandsErrorException(string.Format("{0} is not a valid core group name", invalid[0]));
                    else
                        throw new CommandsErrorException(string.Format("{0} are not valid core group names", string.Join(", ", invalid)));
                }

                // Only one group may be selected even though the input is a list; this test runs
                // after name validation, so unknown names are reported before the count.
                if (valid.Count > 1)
                    throw new CommandsErrorException(string.Format("2 or more Core Groups are currently not supported!"));


                // The comparison is ordinal and order-sensitive; assigning the stored selection
                // again does nothing, so no prescans run and no lock is taken.
                if (!_CoreGroupsControlVariableList.SequenceEqual(valid))
                {
                    _CoreGroupsControlVariableList.Clear();
                    _CoreGroupsControlVariableList.AddRange(valid);

                    //this core group is going to become 'active', execute any coregroup change prescans
                    ExecuteCoregroupChangePrescans(valid[0]);

                    // The active list is rebuilt under the devices writer lock and released in
                    // finally, so an exception during the rebuild does not leave the lock held.
                    _AcquireDevicesWriterLock("Updating _coreGroupsActive list");
                    try
                    {
                        _coreGroupsActive.Clear();

                        // Reads back through the getter, which now holds the new selection;
                        // "default" activates _coreGroups[0] only if any core groups exist, and
                        // otherwise the active list stays empty.
                        if (CoreGroupsControlVariable.Count > 0 && CoreGroupsControlVariable[0].Equals(DEFAULT_CORE_GROUPS, StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (_coreGroups.Count > 0)
                            {
                                _log.DebugFormat("set_CoreGroupsControlVariable(): 'coregroups' is 'default', so coregroup '{0}' is active", _coreGroups[0].Name);
                                _coreGroupsActive.Add(_coreGroups[0]);  //the default is corgroup[0]
                            }
                        }
                        else
                        {
                            // Active groups keep _coreGroups order and are matched by exact name,
                            // which works because the setter stored each node's own name.
                            foreach (var gNode in _coreGroups)
                            {
                                if (CoreGroupsControlVariable.Contains(gNode.Name))
                                {
                                    _log.DebugFormat("set_CoreGroupsControlVariable(): coregroup '{0}' is active", gNode.Name);
                                    _coreGroupsActive.Add(gNode);
                                }
                            }
                        }
                    }
                    finally
                    {
                        _ReleaseDevicesWriterLock();
                    }
                }
            }

        }

        /// <summary>
        /// Gets the ControlVariableDefinition object for a control variable, or throws an exception if it is not found or is not supported
        /// </summary>
        /// <param name="varName">The name of the control variable</param>
        /// <returns></returns>
        protected ControlVariableDefinition _GetControlVariableDefinition(string varName)
        {
            // Linear search with String.Compare, which is case-sensitive; the first match wins.
            ControlVariableDefinition controlVariableDefinition = null;

            // Locate the control variable using the name.
            foreach (var cvDef in ControlVariableDefinitions)
            {
                if (String.Compare(cvDef.Name, varName) == 0)
                {
                    controlVariableDefinition = cvDef;
                    break;
                }
            }
            // An unknown name raises ArgumentException, while a known but unsupported one raises
            // NotImplementedException, so callers can tell the two cases apart.
            if (controlVariableDefinition == null)
            {
                throw new ArgumentException(String.Format("There is no control variable by the name '{0}'.", varName));
            }
            if (!controlVariableDefinition.Supported)
            {
                throw new System.NotImplementedException(String.Format("The control variable '{0}' is not currently supported.", varName));
            }
            return controlVariableDefinition;
        }

        #endregion

        /// <summary>
        /// Sets the asm mode of a thread from one of its aliases
        /// </summary>
        public void _SetAsmMode(LNodeThread thread, string value)
        {
            _log.DebugFormat("_SetAsmMode(thread = '{0}', value = '{1}') in", thread.Name, value);

            // Unknown alias text yields null and becomes a CommandsErrorException; the mode is
            // stored under the thread's name, so threads with the same name share one mode.
            EInstrType? asmMode = ControlVariableHelpers._GetAsmModeTypeByAlias(value);
            if (!asmMode.HasValue)
            {
                throw new CommandsErrorException(string.Format("'{0}' is not a valid asm mode.", value));
            }

            _log.DebugFormat("_SetAsmMode(): asm mode to use: '{0}'", asmMode.Value);
            _asmmode[thread.Name] = asmMode.Value;

            _log.Debug("_SetAsmMode() out");
        }

        /// <summary>
        /// Gets the asm mode of a thread, storing the default value if none is set yet
        /// </summary>
        public EInstrType GetAsmModeAsType(LNodeThread thread)
        {
            _log.DebugFormat("GetAsmModeAsType(thread = '{0}') in", thread.Name);

            EInstrType asmMode;
            // The first read stores the enum default in the map, so a later read returns the same
            // value even if the default handling changes elsewhere.
            if (!_asmmode.TryGetValue(thread.Name, out asmMode))
            {
                asmMode = default(EInstrType);
                _log.DebugFormat("GetAsmModeAsType(): setting default value: {0}", asmMode);
                _asmmode[thread.Name] = asmMode;
            }

            _log.DebugFormat("GetAsmModeAsType() out: value = {0}", asmMode);
            return asmMode;
        }

        /// <summary>
        /// Alias form of the thread's mode; like the raw-value form below, it goes through
        /// GetAsmModeAsType and so also initialises a missing entry.
        /// </summary>
        private string _GetAsmModeFormatted(LNodeThread thread)
        {
            return ControlVariableHelpers._GetAsmModeAliasByType(GetAsmModeAsType(thread));
        }

        private string _GetAsmMode(LNodeThread thread)
        {
            return ControlVariableHelpers._GetAsmModeValueByType(GetAsmModeAsType(thread));
        }

        /// <summary>
        /// Gets the value of a redirection break, or 0 if the break does not exist
        /// </summary>
        protected ulong _GetRedirectBreakValue(LNodeThread thread, string breakName)
        {
            // Reports 0 when no break of that name exists. This checks only that the break exists,
            // not that it is active, unlike _GetBreakAction.
            IServiceBreakManager breakManager = thread.GetService<IServiceBreakManager>();
            ulong breakValue = 0;

            if (breakManager.CheckIfBreakExists(breakName))
            {
                breakValue = (breakManager.GetBreakByName(breakName) as RedirectionBreak).BreakValue;
            }
            return breakValue;
        }

        /// <summary>
        /// Gets the action of a redirection break, or the default action if the break is not active
        /// </summary>
        protected EBreakAction _GetBreakAction(string breakName, LNode node)
        {
            // An existing but inactive break reports the default EBreakAction, the same as a
            // missing one.
            IServiceBreakManager breakManager = node.GetService<IServiceBreakManager>();
            EBreakAction action = default(EBreakAction);

            if (breakManager.IsBreakActive(breakName))
            {
                action = (breakManager.GetBreakByName(breakName) as RedirectionBreak).Action;
            }
            return action;
        }

        /// <summary>
        /// The control-variable name is first mapped to a break name through
        /// _ControlVariableToBreakName, and the action is then rendered as its alias.
        /// </summary>
        protected string _GetBreakActionAsAlias(string controlVarName, LNode node)
        {
            return ControlVariableHelpers._GetResetBreakAliasByType(_GetBreakAction(_ControlVariableToBreakName[controlVarName], node));
        }

        /// <summary>
        /// Same lookup as the alias form, rendered as the raw value string instead.
        /// </summary>
        protected string _GetBreakActionAsValue(string controlVarName, LNode node)
        {
            return ControlVariableHelpers._GetResetBreakValueByType(_GetBreakAction(_ControlVariableToBreakName[controlVarName], node));
        }

        private string _GetResetBreakActionAsAlias(string controlVarName, LNode node)
        {
            return ControlVariableHelpers._GetResetBreakAliasByType(_GetBreakAction(_ControlVariableToBreakName[controlVarName], node));
        }

        /// <summary>
        /// Joins the active group names with commas and no spaces, for example "cg0", or an empty
        /// string when nothing is active.
        /// </summary>
        private string _GetCoreGroupsActiveString()
        {
            int count = _coreGroupsActive.Count;
            string[] names = new string[count];
            for (int i = 0; i < count; i++)
            {
                names[i] = _coreGroupsActive[i].Name;
            }
            return string.Join(",", names);
        }

        private string _GetResetBreakActionAsValue(string controlVarName, LNode node)
        {
            return ControlVariableHelpers._GetResetBreakValueByType(_GetBreakAction(_ControlVariableToBreakName[controlVarName], node));
        }

        /// <summary>
        /// Builds a job named "SetExecAddressJob" whose main builder sets the execution point, then
        /// runs it on the given thread with no returned data; exceptions other than
        /// ShadowRegisterException pass through without being logged.
        /// </summary>
        private void _SetExecutionAddress(LNodeThread thread, TargAddr address)
        {
            try
            {
                IJobService jobService = ServiceBroker.GetService<IJobService>();
                IJob job = jobService.CreateJob("SetExecAddressJob");
                jobService.GetBuilder<IBuilderExecutionControl>(job.Main).SetExecutionPoint(address);
                // A ShadowRegisterException is logged and rethrown, so the caller learns that the
                // address was not changed.
                ExecuteJobNoData(job, thread);
            }
            catch (ShadowRegisterException)
            {
                _log.Error("An exception encountered in _SetExecutionAddress()");
                throw;
            }
        }

        private bool _IsBoundaryScanValidate()
        {
            _log.Debug("in _IsBoundaryScanValidate()");
            bool enabled = false;

            // The flag lives on the target topology service as one global setting, not per domain
            // or tap.
            enabled = ServiceBroker.GetService<IServiceTargetTopology>().BoundaryScanValidate;

            _log.DebugFormat("_IsBoundaryScanValidate() out: boundary scan validation is enabled: {0}", enabled);
            return enabled;
        }

        private void _EnableManualScans(bool enable)
        {
            _log.DebugFormat("_EnableManualScans(enable = {0}) in", enable);

            // Manual scans here means deferring idle-state transitions on the prescan mediator of
            // every enabled domain; disabled domains are left unchanged.
            foreach (PNodeDomain domain in GetPhysicalDeviceTree().FindDescendants<PNodeDomain>(EEnabledType.Enabled))
            {
                domain.GetService<IServicePreScanMediator>().DeferIdleStateTransitions = enable;
            }

            _log.Debug("_EnableManualScans() out");
        }

        private bool _IsManualScansEnabled()
        {
            bool enabled = false;

            // The loop does not stop early and reports true if any enabled domain defers, so a
            // mixed state reads as enabled.
            foreach (PNodeDomain domain in GetPhysicalDeviceTree().FindDescendants<PNodeDomain>(EEnabledType.Enabled))
            {
                if (domain.GetService<IServicePreScanMediator>().DeferIdleStateTransitions)
                {
                    enabled = true;
                }
            }
            return enabled;
        }

        private void _EnableShiftVerify(bool enable)
        {
            _log.DebugFormat("_EnableShiftVerify(enable = {0}) in", enable);

            // Only the enabled domain whose name equals GetCurrentDomain() is changed; if no
            // domain matches, the call silently does nothing. Both taps and tap selects get the
            // flag.
            PNodeDomain currentDomain = GetPhysicalDeviceTree().FindDescendants<PNodeDomain>(EEnabledType.Enabled).Find(d => d.Name == GetCurrentDomain());
            if (currentDomain != null)
            {
                foreach (PNodeTap tap in currentDomain.FindDescendants<PNodeTap>(EEnabledType.Enabled))
                {
                    tap.GetService<IServiceTapCmdReg>().ForceShiftVerify = enable;
                }
                foreach (PNodeTapSelect tapSelect in currentDomain.FindDescendants<PNodeTapSelect>(EEnabledType.Enabled))
                {
                    tapSelect.GetService<IServiceTapCmdReg>().ForceShiftVerify = enable;
                }
            }

            _log.Debug("_EnableShiftVerify() out");
        }

        private bool _IsShiftVerifyEnabled()
        {
            // Returns true as soon as one enabled tap or tap select in the current domain forces
            // shift verify, and false when the current domain is not found.
            PNodeDomain currentDomain = GetPhysicalDeviceTree().FindDescendants<PNodeDomain>(EEnabledType.Enabled).Find(d => d.Name == GetCurrentDomain());
            if (currentDomain != null)
            {
                foreach (PNodeTap tap in currentDomain.FindDescendants<PNodeTap>(EEnabledType.Enabled))
                {
                    if (tap.GetService<IServiceTapCmdReg>().ForceShiftVerify)
                    {
                        return true;
                    }
                }
                foreach (PNodeTapSelect tapSelect in currentDomain.FindDescendants<PNodeTapSelect>(EEnabledType.Enabled))
                {
                    if (tapSelect.GetService<IServiceTapCmdReg>().ForceShiftVerify)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private void _EnableBoundaryScanValidate(bool enable)
        {
            _log.DebugFormat("_EnableBoundaryScanValidate(enable = {0}) in", enable);

            // Writes the same global topology flag that _IsBoundaryScanValidate reads.
            ServiceBroker.GetService<IServiceTargetTopology>().BoundaryScanValidate = enable;

            _log.Debug("_EnableBoundaryScanValidate() out");
        }

        public string GetControlVariable(string varName)
        {
            // The cast picks the node overload, and a null node leads to the global lookup.
            return GetControlVariable(varName, (Node)null);
        }

        public string GetControlVariableFormatted(string varName)
        {
            return GetControlVariableFormatted(varName, (Node)null);
        }

        private string FormatBreakCauseCode(uint breakCode, string breakCause)
        {
            // Code 0x1F with cause "halt" gives "(0x001f) halt": lowercase hex padded to at least
            // four digits.
            return string.Format("(0x{0:x4}) {1}", breakCode, breakCause);
        }

        /// <summary>
        /// Gets a control variable for a thread, a core group or, with no such node, globally
        /// </summary>
        public virtual string GetControlVariable(string varName, Node node)
        {
            // The name is checked before dispatch, so every branch receives a non-empty name.
            if (string.IsNullOrEmpty(varName))
            {
                throw new ArgumentException("varName is null or empty");
            }

            // A thread takes precedence over a core group, and any other node type, or null, falls
            // through to the global lookup.
            LNodeThread thread = node as LNodeThread;
            GNodeCoreGroup coreGroup = node as GNodeCoreGroup;

            if (thread != null)
            {
                return _GetControlVariableThread(varName, thread);
            }
            if (coreGroup != null)
            {
                return _GetControlVariableCoreGroup(varName, coreGroup);
            }
            return _GetControlVariableGlobal(varName);
        }
    }
}
