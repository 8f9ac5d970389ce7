/*
 * Keeps cached lists of devices, threads, uncores, debug ports and core groups for the current
 * domain, guarded by a reader/writer lock, and answers lookups from those lists.
 * _UpdateDeviceLists clears and refills every list under the writer lock from the logical,
 * physical and group device trees, and picks the active core groups from the coregroups control
 * variable. After it releases the lock, it publishes core group messages, may force a core group
 * prescan, rebuilds the register definitions and resizes the per-thread temporary breakpoint
 * lists. Initialize calls it until it first succeeds. Helpers also format IStateNav trees as text
 * and strip a device name prefix from state queries.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using System.Diagnostics;
using System.Text;
using System.Linq;

using Intel.Composite.Interface;

using Intel.DAL.Builders;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.TapCmdReg;
using Intel.DAL.Services.PreScan;
using Intel.DAL.Services.CommandsLibrary.Private.DalAccess;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.ArchReg;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.TargetState;
using Intel.DAL.Services.AsmDasm;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.BreakManager;
using Intel.DAL.Services.RunControlManager;
using Intel.DAL.Common.BinaryUtilities;

using log4net;
using System.Management;
using Intel.DAL.Services.SoftwareDebug;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
	public partial class DalControl: MarshalByRefObject, Intel.DAL.Services.CommandsLibrary.Private.DalAccess.IServiceCommandsLibrary, Common.ICmdLibControl, ICommandSets
	{
		#region device caches and locker

		/// <summary>
		/// Takes the writer lock with a 5000 ms timeout. A reader lock already held by this thread
		/// is refused before waiting. A timeout surfaces from ReaderWriterLock as
		/// ApplicationException, which is rethrown as CommandsErrorException naming the operation
		/// so the caller knows which update stalled.
		/// </summary>
		private void _AcquireDevicesWriterLock(string operation)
		{
			if (_deviceLocker.IsReaderLockHeld)
			{
				throw new CommandsErrorException("Read lock is already held by this thread!  Acquiring write lock will lead to a deadlock.");
			}

			try
			{
				_deviceLocker.AcquireWriterLock(5000);
			}
			catch (ApplicationException)
			{
				throw new CommandsErrorException(String.Format("Timed out trying to acquire a lock for {0}.", operation));
			}
		}

		/// <summary>
		/// Releases only when held. ReaderWriterLock throws if asked to release a lock the thread
		/// does not hold, so this check lets finally blocks call it even after a failed acquire.
		/// </summary>
		private void _ReleaseDevicesWriterLock()
		{
			if (_deviceLocker.IsWriterLockHeld == true)
			{
				_deviceLocker.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Mirror of the writer acquire: refuses while this thread holds the writer lock, waits at
		/// most 5000 ms and turns a timeout into CommandsErrorException.
		/// </summary>
		private void _AcquireDevicesReaderLock(string operation)
		{
			if (_deviceLocker.IsWriterLockHeld)
			{
				throw new CommandsErrorException("Write lock is already held by this thread!  Acquiring read lock will lead to a deadlock.");
			}

			try
			{
				_deviceLocker.AcquireReaderLock(5000);
			}
			catch (ApplicationException)
			{
				throw new CommandsErrorException(String.Format("Timed out trying to acquire a lock for accessing device lists.  Specific operation: {0}", operation));
			}
		}

		/// <summary>
		/// Same guard as the writer release, so it can run from any finally block.
		/// </summary>
		private void _ReleaseDevicesReaderLock()
		{
			if (_deviceLocker.IsReaderLockHeld == true)
			{
				_deviceLocker.ReleaseReaderLock();
			}
		}
        /// <summary>
        /// Factory for the register definitions, called by _UpdateDeviceLists after the device lock
        /// is released. It is virtual, so a derived class can return its own Registers.
        /// </summary>
        protected virtual Registers GetRegisters()
        {
            return new Registers(this);
        }
        /// <summary>
        /// Takes the core of the first enabled thread and, if that core's Jtag node defines a
        /// prescan named "SwitchToGpcCoreGroup", forces it by group name. The check uses
        /// case-sensitive String.Contains, so "GPC0" forces "Enabled" and "ATOM0" or "gpc0" forces
        /// "Disabled".
        /// </summary>
        private void ExecuteCoregroupChangePrescans(string ActiveCoregroup)
        {
            IEnumerable<LNodeThread> enabledThread = GetThreads();
            LNodeCore activeCore = null;

            // GetThreads returns a snapshot array taken under the reader lock, so this loop runs
            // without holding the lock.
            if (enabledThread.Count() > 0)
            {
                foreach (LNodeThread thd in enabledThread)
                {
                    if (thd.Enabled)
                    {
                        activeCore = thd.FindAncestor<LNodeCore>();
                        break;
                    }
                }
            }

            // With no enabled thread there is no core, and the method returns without doing
            // anything.
            if (activeCore != null)
            {
                PNode p = activeCore.Jtag;

                // A core without a Jtag node cannot carry the prescan, so this is treated as an
                // internal error rather than skipped.
                if (p == null)
                {
                    throw new ExecutionControlInternalException("Unable to get Jtag PNode from uncore");
                }

                IPreScan preSc;
                // If the prescan is not defined for this node, nothing is built or executed.
                if (p.GetService<IServicePreScan>().TryGetPreScan("SwitchToGpcCoreGroup", out preSc))
                {
                    IJobService jServ = ServiceBroker.GetService<IJobService>();
                //switch to gpc doesn't require the Device to be in Reset state
                    IJob job = jServ.CreateJob("ForceExecutionPreScanState");
                    
                    IBuilderPreScan prescanBuilder = jServ.GetBuilder<IBuilderPreScan>(job.Main);

                    //There should be only two coregroups ATOM and GPC(fitty type products  only).
                    if (!ActiveCoregroup.Contains("GPC"))
                    {
                        //disable gpc execution
                        prescanBuilder.ForceState(preSc.Name, "Disabled");
                    }
                    else
                    {
                        //enable gpc execution
                        prescanBuilder.ForceState(preSc.Name, "Enabled");
                    }

                    // The job is built even when the core is disabled, but it is only executed when
                    // the core is enabled; it is disposed either way.
                    try
                    {
                        if (activeCore.Enabled)
                        {
                            job.Execute(p).WaitCompletion();
                        }
                    }
                    finally
                    {
                        job.Dispose();
                    }
                }
            }
        }
        private void _UpdateDeviceLists() 
		{
			// see if the number or configuration of devices has changed
			// we'll have devices to iterate at the moment of writing devices list, so
			// we have to remind core group objects active status to compare it
			GNodeCoreGroup[] activeCoreGroups = null;
			// The previous active core groups are snapshotted under the writer lock before the
			// lists are cleared, so the later SequenceEqual can tell whether the active set
			// changed.
			_AcquireDevicesWriterLock("Updating device lists");

			try
			{
				// All lists are emptied together under the writer lock, so readers blocked on the
				// reader lock never see a mix of old and new entries.
				_devices.Clear();
				_threads.Clear();
                _uncores.Clear();
				_debugPorts.Clear();
				_coreGroups.Clear();
				activeCoreGroups = _coreGroupsActive.ToArray();
				_coreGroupsActive.Clear();
                // The map is cleared and then dropped to null, so after this method it stays null.
                if (_nodesByDeviceID != null)
                {
                    _nodesByDeviceID.Clear();
                }
                _nodesByDeviceID = null;

                // When no domain is chosen yet, the first enabled LNodeDomain found becomes
                // current. If none exists, the return still runs the finally block but leaves
                // every list empty and skips the messages, register creation and breakpoint list
                // setup that follow it.
                if (String.IsNullOrEmpty(_currentDomainName))
                {
                    List<LNodeDomain> domains = SupportControl.GetLogicalDeviceTree().FindDescendants<LNodeDomain>(EEnabledType.True);
                    if ((domains == null) || (domains.Count == 0))
                    {
                        _log.Debug("_UpdateDeviceLists(): No domains found.  Cannot set current domain");
                        return;
                    }

                    _currentDomainName = domains[0].Name;
                    _log.DebugFormat("_UpdateDeviceLists(): setting current domain to '{0}'", _currentDomainName);
                }

                // The domain lookup may return null. The thread and uncore searches below then use
                // empty lists instead of failing.
                LNodeDomain domain = _GetLNodeDomain(_currentDomainName);
                SupportControl.GetDevices(domain, _devices);

				_log.DebugFormat("_UpdateDeviceLists(): Found {0} devices", _devices.Count);
				if (_log.IsDebugEnabled == true)
				{
					foreach (DalDevice device in _devices)
					{
						_log.DebugFormat("  [{0,20}], deviceId = {1,3}, idcode = {2}", device.name, device.did, device.idcode);
					}
				}

				List<LNodeThread> threads = null;
				// Threads are stored in the order the tree search returns them. That order fixes
				// the slots of the temporary breakpoint arrays and the result order of GetThreads.
				threads = domain != null ? domain.FindDescendants<LNodeThread>(EEnabledType.False) : new List<LNodeThread>();
				_log.DebugFormat("_UpdateDeviceLists(): Found {0} threads in the device tree", threads != null ? threads.Count : 0);
				foreach (LNodeThread thd in threads)
				{
					_threads.Add(thd);
				}
                List<LNodeUncore> uncores = null;
                uncores = domain != null ? domain.FindDescendants<LNodeUncore>(EEnabledType.False) : new List<LNodeUncore>();
                _log.DebugFormat("_UpdateDeviceLists(): Found {0} uncores in the device tree", uncores != null ? uncores.Count : 0);
                foreach (LNodeUncore uncore in uncores)
                {
                    _uncores.Add(uncore);
                }

                // If the physical domain is missing, this throws after devices, threads and
                // uncores are filled but before debug ports and core groups are. The finally block
                // releases the lock, and everything after it is skipped.
                PNodeDomain physicalDomain = _GetPNodeDomain(_currentDomainName);
                if (physicalDomain == null)
                {
                    throw new CommandsErrorException(String.Format("Physical domain '{0}' not found.  Cannot initialize device lists.", _currentDomainName));
                }

                List<PNodeDebugPort> debugPorts = null;
                // Only enabled debug ports are kept. Their list position is the ID that
                // GetDebugPortForID accepts.
                debugPorts = physicalDomain.FindDescendants<PNodeDebugPort>(EEnabledType.True);
                _log.DebugFormat("_UpdateDeviceLists(): Found {0} debug ports in the device tree", debugPorts.Count);
                foreach (PNodeDebugPort debugPort in debugPorts)
                {
                    _debugPorts.Add(debugPort);
                    _log.DebugFormat("  Debug port #{0}, device type = '{1}', hardware type = '{2}', plugin name = '{3}'", debugPort.HardwareID, debugPort.DeviceType, debugPort.HardwareType, debugPort.PluginName);
                }

				// Core groups come from the group tree as a whole, not from the current domain.
				_coreGroups = SupportControl.GetGroupDeviceTree().FindDescendants<GNodeCoreGroup>(EEnabledType.True);
				_log.DebugFormat("_UpdateDeviceLists(): Found {0} core groups in the group tree", _coreGroups.Count);

                // If the first coregroups entry equals DEFAULT_CORE_GROUPS, ignoring case, only
                // the first core group found becomes active. Otherwise every group whose name the
                // variable contains is active. For example, the variable ["GPC0","X"] with groups
                // GPC0 and ATOM0 makes only GPC0 active.
                if ((CoreGroupsControlVariable.Count > 0) && (CoreGroupsControlVariable[0].Equals(DEFAULT_CORE_GROUPS, StringComparison.InvariantCultureIgnoreCase)) && (_coreGroups.Count > 0))
                {
                    GNodeCoreGroup defaultCoreGroup = _coreGroups.ElementAt(0);
                    _log.DebugFormat("_UpdateDeviceLists(): 'coregroups' set to '{0}', so coregroup '{1}' is active", DEFAULT_CORE_GROUPS, defaultCoreGroup.Name);
                    _coreGroupsActive.Add(defaultCoreGroup);
                }
                else
                {
                    foreach (GNodeCoreGroup group in _coreGroups)
                    {
                        if (CoreGroupsControlVariable.Contains(group.Name) == true)
                        {
                            _log.DebugFormat("_UpdateDeviceLists(): coregroup '{0}' is active", group.Name);
                            _coreGroupsActive.Add(group);
                        }
                    }
                }

			}
			finally
			{
				// Note: the device reader/writer lock must be released before the registers
				// are created, otherwise you can easily cause a deadlock since that may
				// need to acquire a device reader lock…
				_ReleaseDevicesWriterLock();
			}

			//post message about coregroup changes here
			if ((_coreGroups.Count > 0)
				&& (_coreGroups[0].Name != "CoreGroup")
				&& (!activeCoreGroups.SequenceEqual(_coreGroupsActive))
				&& (_coreGroupsActive.Count != 0))
			{
                // Reached when real core groups exist (the first is not the placeholder
                // "CoreGroup"), at least one is active, and the active set changed. SequenceEqual
                // also counts a change in order as a change. Active groups GPC0 and ATOM0 give the
                // message text "GPC0,ATOM0", and the prescan is forced from the first name only,
                // so here it becomes "Enabled".
                int elements = _coreGroupsActive.Count;
                String[] regActiveGroups = new String[elements];

                for (int i = 0; i < elements; i++)
                {
                    regActiveGroups[i] = (_coreGroupsActive[i]).Name;
                }

				string val = String.Format("Note:\tThe 'coregroupsactive' control variable has been set to '{0}'", String.Join(",", regActiveGroups));
				EventBroker.GetEventByDiscriminatorInstance<MessageEventTopic, ICmdLibControl>(this).Publish(new MessageEventArgs(val));
                ExecuteCoregroupChangePrescans(regActiveGroups[0]);
			}
            else if ((_coreGroups.Count > 0) 
                && (_coreGroups[0].Name == "CoreGroup") 
                && (!activeCoreGroups.SequenceEqual(_coreGroupsActive)) 
                && (_coreGroupsActive.Count != 0) 
                && (_threads.Count > 0) 
                && (EventBroker != null))
            {
                // The group named "CoreGroup" marks a platform without its own core groups. A
                // warning naming the first physical tree child's device type is published, but
                // only when threads exist and an event broker is set.
                MessageEvent messageEvent = EventBroker.GetEvent<MessageEvent>();
                StringBuilder message = new StringBuilder();
                if (SupportControl.GetPhysicalDeviceTree().Children.Count() > 0)
                {
                    string type = SupportControl.GetPhysicalDeviceTree().Children[0].DeviceType;
                    message.Append(String.Format("Warn:   No coregroups found for the platform type '{0}'.", type));
                }
                else
                {
                    message.Append(String.Format("Warn:   No coregroups found for the platform type."));
                }
                message.Append(Environment.NewLine + "\t\tUsing default coregroup.");
                messageEvent.Publish(message.ToString());
            }

            // Compares only counts, and runs even when nothing changed. The variable listing three
            // groups with two found warns, while the DEFAULT_CORE_GROUPS entry with one active
            // group does not.
            if (_coreGroupsActive.Count != this.CoreGroupsControlVariable.Count)
            {
                string val = "Warn:\tCores previously specified in the 'coregroups' control variable are no longer present(may have been powered off?).";
                EventBroker.GetEventByDiscriminatorInstance<MessageEventTopic, ICmdLibControl>(this).Publish(new MessageEventArgs(val));
            }
            try
            {
                _log.Debug("_UpdateDeviceList(): Getting register definitions.");
                // A failure here is logged and swallowed, and _registers keeps whatever it held
                // before. RegisterDefinitions then reads that older value.
                _registers = GetRegisters();
            }
            catch (System.Exception eX)
            {
                _log.Error("Unable to get register list.");
                _log.Error(eX);
            }

            // Runs after every successful update, so temporary and hidden breakpoints recorded
            // before are discarded.
            _InitializeTempBreakpointLists();
		}

        private void _InitializeTempBreakpointLists()
        {
            // Two parallel arrays with one list for each slot of _threads. They are sized from
            // _threads, which is read here without the device lock.
            _tempBreakpoints = new List<Break>[_threads.Count];
            _hiddenBreakpoints = new List<Break>[_threads.Count];

            for (int i = 0; i < _threads.Count; i++)
            {
                _tempBreakpoints[i] = new List<Break>();
                _hiddenBreakpoints[i] = new List<Break>();
            }
        }
		#endregion

        /// <summary>
        /// Writes an IStateNav tree as text. Only the call with indent 0 prints the node's own line
        /// ("name = [MapIntoParent]", plus value and type when asked) and then adds two spaces.
        /// Every later level is printed as a child line by its parent, and the recursion passes
        /// indent + 2 so grandchildren sit two spaces further in.
        /// </summary>
        private void _FormatIStateNav(IStateNav parent, StringBuilder output, int indent, bool showValues, bool recursive, bool showTypes)
        {
            if (parent == null)
            {
                throw new ArgumentNullException("parent");
            }

            // PadRight on an empty string yields exactly indent spaces, so indent 4 gives "    ".
            string ind = string.Empty.PadRight(indent);
            if (indent == 0)
            {
                // top level
                output.AppendFormat("{0}{1} = [{2}]", ind, parent.Name, parent.MapIntoParent);
                // some registers don't have values (null reference or undefined state)
                // or they might have some objects instead of strings, so
                // we need to check...
                if (showValues)
                {
                    object value = null;
                    // The top node is read only when HasValue is set. If Read gives null, ReadObj
                    // is tried, and a value still null prints as "<null>".
                    if (parent.HasValue)
                    {
                        value = parent.Read();
                        if (value == null)
                        {
                            value = parent.ReadObj();
                        }
                    }
                    string val = value != null ? value.ToString() : "<null>";

                    string type = string.Empty;
                    if (showTypes && (value != null))
                    {
                        type = " (" + value.GetType().ToString() + ")";
                    }

                    output.AppendFormat(" {0}{1}{2}", val, type, Environment.NewLine);
                }
                else
                {
                    output.Append(Environment.NewLine);
                }

                // The indent and its prefix move together, so children of the top node are printed
                // two spaces in.
                indent += 2;
                ind += "  ";
            }

            if (parent.ChildCount > 0)
            {
                // need to find out longest match to pad strings correctly
                int maxChildLen = 0;
                // A first pass over the children finds the longest name, so the names can be
                // padded to one column in the second pass.
                foreach (IStateNav child in parent.GetNextGenNodes())
                {
                    if (child.Name.Length > maxChildLen)
                    {
                        maxChildLen = child.Name.Length;
                    }
                }

                string template = string.Empty;
                if (showValues)
                {
                    // The doubled braces survive the first Format as literal placeholders. With
                    // maxChildLen 5 the template becomes "{0}{1,-5} = [{2}] {3}{4}" plus a
                    // newline, so child "eax" prints as "eax   = [map] value".
                    template = string.Format("{{0}}{{1,-{0}}} = [{{2}}] {{3}}{{4}}{1}", maxChildLen, Environment.NewLine);
                }
                else
                {
                    template = string.Format("{{0}}{{1,-{0}}} = [{{2}}]{1}", maxChildLen, Environment.NewLine);
                }

                foreach (IStateNav child in parent.GetNextGenNodes())
                {
                    // some registers might not have values (null reference or undefined state)
                    // or they might have some objects instead of strings, so
                    // we need to check...
                    if (showValues)
                    {
                        // Children are read without a HasValue check. Read comes first, with
                        // ReadObj tried when it gives null.
                        object childVal = child.Read();
                        if (childVal == null)
                        {
                            childVal = child.ReadObj();
                        }

                        string value = childVal != null ? childVal.ToString() : "<null>";

                        string type = string.Empty;
                        if (showTypes && (childVal != null))
                        {
                            type = " (" + childVal.GetType().ToString() + ")";
                        }

                        output.AppendFormat(template, ind, child.Name, child.MapIntoParent, value, type);
                    }
                    else
                    {
                        output.AppendFormat(template, ind, child.Name, child.MapIntoParent);
                    }
                    
                    // Recursing with indent + 2 never hits the indent == 0 branch, so each child
                    // line is printed once, by its parent.
                    if (recursive == true)
                    {
                        _FormatIStateNav(child, output, indent + 2, showValues, recursive, showTypes);
                    }
                }
            }
        }

        /// <summary>
        /// If the query starts with the LNode's name (case-insensitive) followed by a '.' or
        /// nothing, the name plus the separator is removed. For example, "core0.eax" becomes "eax"
        /// for a node named "core0", a query equal to the name becomes empty, and "core01.x" is
        /// kept as it is.
        /// </summary>
        private string _StripDeviceNameFromSNLQuery(Node device, string stateQuery)
        {
            // A null device, a null or empty query, or a device that is not an LNode returns the
            // query unchanged.
            if (device != null)
            {
                if (!string.IsNullOrEmpty(stateQuery))
                {
                    if (device is LNode)
                    {
                        string tmpStr = (device as LNode).Name;

                        // IndexOf equal to 0 with OrdinalIgnoreCase is a case-insensitive prefix
                        // test. The second condition requires the name to end the query or to be
                        // followed by '.', so "core01.x" does not match "core0".
                        if (stateQuery.IndexOf(tmpStr, StringComparison.OrdinalIgnoreCase) == 0
                            && (stateQuery.Length == tmpStr.Length || stateQuery[tmpStr.Length] == '.'))
                        {
                            int i = tmpStr.Length + 1;

                            // For "core0." the length 6 equals i, and Substring(6) gives an empty
                            // string. For exactly "core0" the length 5 is below i, so the empty
                            // string is set directly, avoiding an out-of-range Substring.
                            if (stateQuery.Length >= i)
                            {
                                stateQuery = stateQuery.Substring(tmpStr.Length + 1);
                            }
                            else
                            {
                                stateQuery = string.Empty;
                            }
                        }
                    }
                }
            }

            return stateQuery;
        }

        /// <summary>
        /// Created on first read and reused afterwards. The internal setter lets another
        /// implementation be injected instead.
        /// </summary>
        public ISupportControl SupportControl
        {
            get
            {
                if (_supportControl == null)
                {
                    _supportControl = new SupportControl(this);
                }
                return _supportControl;
            }
            internal set
            {
                _supportControl = value;
            }
        }

		/// <summary>
		/// Returns the array held by _controlVariables as is.
		/// </summary>
		public ControlVariableDefinition[] ControlVariableDefinitions
		{
			get
			{
                return _controlVariables.Variables;
			}
		}

		/// <summary>
		/// Reads _registers as left by the last successful GetRegisters call in _UpdateDeviceLists.
		/// </summary>
		public RegisterDefinition[] RegisterDefinitions
		{
			get
			{
                return _registers.Definitions;
			}
		}

        /// <summary>
        /// This control always reports SoftwareDebug.
        /// </summary>
        public ControlType ControlType
        {
            get
            {
                return ControlType.SoftwareDebug;
            }
        }

		#region Access to IServiceBroker and IEventBroker

		public IServiceRegistry ServiceBroker
		{
			get
			{
				return _serviceBroker;
			}
		}

		public IEventBroker EventBroker
		{
			get
			{
				return _eventBroker;
			}
		}
		#endregion

		/// <summary>
		/// Plain flag read and written without any locking.
		/// </summary>
		public bool IsOperationCanceled
		{
			get
			{
				return _operationCanceled;
			}
			set
			{
				_operationCanceled = value;
			}
		}

		/// <summary>
		/// Builds the device lists only until one call succeeds. On failure the exception is logged
		/// and rethrown, _isInitialized stays false, and the next call retries. EnableAsyncRCEvents
		/// runs before the lists are built, on every attempt.
		/// </summary>
		public virtual void Initialize()
		{
			_log.Debug("Initialize() in");

			if (_isInitialized == false)
			{
				try
				{
					// Set only while the first update runs and cleared in the finally block, even
					// when the update throws.
					_isInitializing = true;

                    SupportControl.EnableAsyncRCEvents();
                    try
                    {
                        _UpdateDeviceLists();
                        _isInitialized = true;
                    }
                    catch (Exception eX)
                    {
                        // this is probably the first place we will get an exception if things are going bad
                        _log.Error("Exception initializing device nodes.");
                        _log.Error(eX);
                        throw;
                    }
				}
				finally
				{
					_isInitializing = false;
				}
			}

			_log.Debug("Initialize() out");
		}

		/// <summary>
		/// Copies _devices into a new array under the reader lock, so the caller keeps a snapshot
		/// that a later update clearing the list does not affect.
		/// </summary>
		public Device[] GetDevices()
		{
			Device[] deviceList = null;
			_AcquireDevicesReaderLock("Get list of Device objects");

			try
			{
				deviceList = new Device[_devices.Count];
				int i = 0;

				foreach (Device theDevice in _devices)
				{
					deviceList[i] = theDevice;
					++i;
				}
			}
			finally
			{
				_ReleaseDevicesReaderLock();
			}

			return deviceList;
		}

		/// <summary>
		/// Same snapshot copy for threads. ExecuteCoregroupChangePrescans and GetEnabledThreads
		/// both rely on it.
		/// </summary>
		public LNodeThread[] GetThreads() 
		{
			LNodeThread[] threadsOut = null;
			_AcquireDevicesReaderLock("Get list of LNodeThread objects");

			try
			{
				threadsOut = new LNodeThread[_threads.Count];
				int i = 0;

				foreach (LNodeThread theThread in _threads)
				{
					threadsOut[i] = theThread;
					++i;
				}
			}
			finally
			{
				_ReleaseDevicesReaderLock();
			}

			return threadsOut;
		}

        /// <summary>
        /// Materialising with ToArray runs the lazy enumerator to the end, so the reader lock is
        /// released before the array is returned.
        /// </summary>
        public LNodeThread[] GetGlobalContextEnabledThreads()
        {
            return _GetGlobalContextThreads(EEnabledType.True).ToArray();
        }

        public LNodeThread[] GetGlobalContextThreads()
        {
            return _GetGlobalContextThreads(EEnabledType.False).ToArray();
        }

        /// <summary>
        /// The threads of the active core groups. Because this is lazily evaluated, enumeration
        /// happens when ToArray runs, and the device reader lock is held until it ends.
        /// </summary>
        private IEnumerable<LNodeThread> _GetGlobalContextThreads(EEnabledType eEnabledType)
        {
            _AcquireDevicesReaderLock("Get list of LNodeThread objects by Global Context");
            try
            {
                // Global context should not allow accessing threads in uncore, so only return core threads
                foreach (GNodeCoreGroup group in _coreGroupsActive)
                {
                    foreach (LNodeThread t in group.FindRelatedLNodeThreads(eEnabledType))
                    {
                        yield return t;
                    }
                }
            }
            finally
            {
                _ReleaseDevicesReaderLock();
            }
            yield break;
        }

        /// <summary>
        /// Cores come from the active core groups. If none are found, each global context thread's
        /// parent core is used instead, and the HashSet keeps each core once even when many threads
        /// share it.
        /// </summary>
        public LNodeCore[] GetGlobalContextCores()
        {
            LNodeCore[] rtnCores = _GetGlobalContextCores(EEnabledType.False);
            if (rtnCores.Count() == 0)
            {
                // No cores found in core groups, so get one core per thread (layerd properties are being looked at from global context, so all threads should be in the same core)
                HashSet<LNodeCore> cores = new HashSet<LNodeCore>();
                foreach (LNodeThread t in GetGlobalContextThreads())
                {
                    LNodeCore parentCore = t.FindAncestor<LNodeCore>();
                    if (!cores.Contains(parentCore))
                    {
                        cores.Add(parentCore);
                    }
                }
                rtnCores = cores.ToArray();
            }
            return rtnCores;
        }

        /// <summary>
        /// The HashSet drops cores reachable from more than one active group. The result follows
        /// HashSet enumeration order rather than group order, and it is an empty array when no core
        /// is found.
        /// </summary>
        private LNodeCore[] _GetGlobalContextCores(EEnabledType eEnabledType)
        {
            LNodeCore[] cores = new LNodeCore[0];
            HashSet<LNodeCore> coresListing = new HashSet<LNodeCore>();

            _AcquireDevicesReaderLock("Get list of LNodeCore objects by Global Context");

            try
            {
                foreach (GNodeCoreGroup group in _coreGroupsActive)
                {
                    foreach (LNodeCore core in group.FindRelatedLNodeCores(eEnabledType))
                    {
                        // Note: No need to return chained cores when using global context - it is just confusing to see them multiple times
                        if (!coresListing.Contains(core)) { coresListing.Add(core); }
                    }
                }

                if (coresListing.Count > 0)
                {
                    int count = 0;
                    cores = new LNodeCore[coresListing.Count];

                    foreach (LNodeCore core in coresListing)
                    {
                        cores[count] = core;
                        ++count;
                    }
                }
            }
            finally
            {
                _ReleaseDevicesReaderLock();
            }

            return cores;
        }

        /// <summary>
        /// This reads a copy of _threads taken under the reader lock (GetThreads). It makes two
        /// passes, so the array size matches the number of enabled threads.
        /// </summary>
        public LNodeThread[] GetEnabledThreads()
        {
            // The copy means the Enabled checks below run without the reader lock. A thread whose
            // Enabled value changes between the two passes could make the counts disagree.
            LNodeThread[] threads = GetThreads();
            int enabledCount = 0;
            foreach (LNodeThread aThread in threads)
            {
                if (aThread.Enabled == true)
                {
                    ++enabledCount;
                }
            }

            LNodeThread[] enabledThreads = new LNodeThread[enabledCount];
            int j = 0;

            foreach (LNodeThread aThread in threads)
            {
                if (aThread.Enabled == true)
                {
                    enabledThreads[j] = aThread;
                    ++j;
                }
            }

            return enabledThreads;
        }

		/// <summary>
		/// Returns the first cached device whose did matches, or null when none does.
		/// </summary>
		public Device GetDevice(UInt32 deviceId)
		{
			Device deviceOut = null;

			_AcquireDevicesReaderLock("Get Device object for id");

			try
			{
				foreach (Device theDevice in _devices)
				{
					if (theDevice.did == deviceId)
					{
						deviceOut = theDevice;
						break;
					}
				}
			}
			finally
			{
				_ReleaseDevicesReaderLock();
			}

			return deviceOut;
		}

        public Device GetDevice(string deviceAlias)
        {
            Device deviceOut = null;

            _AcquireDevicesReaderLock("Get Device object for alias");

            try
            {
                foreach (Device theDevice in _devices)
                {
                    // String.Compare with ignoreCase true matches aliases regardless of case,
                    // using the current culture's rules.
                    if (String.Compare(theDevice.alias, deviceAlias, true) == 0)
                    {
                        deviceOut = theDevice;
                        break;
                    }
                }
            }
            finally
            {
                _ReleaseDevicesReaderLock();
            }

            return deviceOut;
        }

		public Device GetThreadDevice(UInt32 threadId)
		{
			Device deviceOut = null;

			_AcquireDevicesReaderLock("Get Device object for thread id");

			try
			{
				foreach (Device theDevice in _devices)
				{
					// Matches on procid, not on did.
					if (theDevice.procid == threadId)
					{
						deviceOut = theDevice;
						break;
					}
				}
			}
			finally
			{
				_ReleaseDevicesReaderLock();
			}

			return deviceOut;
		}

		/// <summary>
		/// Resolves in two steps: the device whose procid equals threadId (under the reader lock),
		/// then the thread whose LegacyDID equals that device's did. The second search reads
		/// _threads without the lock and gives null if either step finds nothing.
		/// </summary>
		public LNodeThread GetThread(UInt32 threadId)
    {
        Device device = GetThreadDevice(threadId);

			LNodeThread threadOut = null;

        if (device != null)
        {
            foreach (LNodeThread thread in _threads)
            {
                if (thread.LegacyDID == device.did)                    
                {
						threadOut = thread;
						break;
				}
			}
		}

			return threadOut;
	}

		/// <summary>
		/// Exact, case-sensitive name match that returns the first hit or null. It reads _threads
		/// without the reader lock.
		/// </summary>
		public LNodeThread GetThread(string name)
		{
			LNodeThread threadOut = null;

			foreach (LNodeThread thread in _threads)
			{
				if (thread.Name == name)
				{
					threadOut = thread;
					break;
				}
			}


			return threadOut;
		}

        public PNodeDebugPort GetDebugPortForDevice(Node device)
        {
            //Note: A debug port could actually have multiple DFx devices connected to it through SCS chaining, but we have
            //not tested SCS chaining for quite some time, and it is not needed to support the current set of debug tools.
            //In the future, we may need to support selecting a specific SCS chained device which could impact this method.
            PNodeDebugPort debugPort = null;

            // A debug port resolves to itself. An LNode uses only the first non-null of Jtag, I2c
            // and Obs, so if that node has no debug port ancestor the others are not tried. Any
            // other PNode searches its ancestors, and any other node gives null.
            if (device is PNodeDebugPort)
            {
                //No need to look up the PTree, the specified device is the debug port
                debugPort = device as PNodeDebugPort;
            }
            else if (device is LNode)
            {
                //Get debug port by checking all possible interfaces until we find it                
                LNode lNodeDevice = device as LNode;
                if (lNodeDevice.Jtag != null)
                {
                    debugPort = lNodeDevice.Jtag.FindAncestor<PNodeDebugPort>();
                }
                else if (lNodeDevice.I2c != null)
                {
                    debugPort = lNodeDevice.I2c.FindAncestor<PNodeDebugPort>();
                }
                else if (lNodeDevice.Obs != null)
                {
                    debugPort = lNodeDevice.Obs.FindAncestor<PNodeDebugPort>();
                }
            }
            else if (device is PNode)
            {
                debugPort = (device as PNode).FindAncestor<PNodeDebugPort>();
            }

            return debugPort;
        }

        public PNodeDebugPort GetDebugPortForID(int debugPortID)
        {
            PNodeDebugPort debugPort = null;

            _AcquireDevicesReaderLock("Get PNodeDebugPort for debug port id");

            try
            {
                //Make sure debug port is inside devices array bounds
                if ((debugPortID >= 0) && (debugPortID < _debugPorts.Count))
                {
                    debugPort = _debugPorts[debugPortID];
                }
            }
            finally
            {
                _ReleaseDevicesReaderLock();
            }

            return debugPort;
        }

	}

}
