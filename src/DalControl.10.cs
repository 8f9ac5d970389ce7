namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Diagnostics;
    using System.Management;
    using System.Text;

    using log4net;

    using Intel.DAL.Builders;
    using Intel.DAL.Builders.BreakManager;
    using Intel.DAL.Common.BinaryUtilities;
    using Intel.DAL.Common.IState;
    using Intel.DAL.ServiceUtils.Private;
    using Intel.DAL.Services.CommandsLibrary.Common;
    using Intel.DAL.Services.Job;
    using Intel.DAL.Services.SoftwareDebug.Common;
    using Intel.DAL.Services.TargetState;
    using Intel.DAL.Services.TargetTopology;
    using Intel.DAL.Services.AsmDasm;
    using Intel.DAL.Services.ExpressionEvaluator;

    using Intel.Composite.Interface;

    using Intel.DAL.Services.ExecutionControl;

    /// <summary>
    /// Main class for CommandsLibrary.  Since this class is returned from
    /// GetService to DalAccess, it must extend <c>MarshalByRefObject</c>,
    /// which allows it to be used across application domains.
    /// </summary>
    public partial class DalControl : MarshalByRefObject, IServiceCommandsLibrary, ICmdLibControl, ICommandSets
    {
        #region ICmdLibControl Implementation

        #region Device Tree Accessors

        public int GetIDForDebugPort(PNodeDebugPort debugPort)
        {
            // -1 means the port object is not in _debugPorts. The match is by reference, so an
            // equal but distinct object also yields -1.
            int debugPortID = -1;
            
            // The index returned here is only meaningful for the list as it stood under the lock;
            // a later _UpdateDeviceLists can shift or remove it.
            _AcquireDevicesReaderLock("Get debug port id for PNodeDebugPort object");
            try
            {
                for (int i = 0; i < _debugPorts.Count; ++i)
                {
                    if (ReferenceEquals(_debugPorts[i], debugPort))
                    {
                        debugPortID = i;
                        break;
                    }
                }
            }
            finally
            {
                _ReleaseDevicesReaderLock();
            }

            return debugPortID;
        }

        public PNodeDebugPort[] GetDebugPorts()
        {
            PNodeDebugPort[] debugPortCopy = null;
            
            _AcquireDevicesReaderLock("Get list of PNodeDebugPort objects");
            try
            {
                // The array is sized inside the lock, so the count and the contents come from the
                // same snapshot of _debugPorts.
                debugPortCopy = new PNodeDebugPort[_debugPorts.Count];
                int i = 0;
                foreach (PNodeDebugPort debugPort in _debugPorts)
                {
                    debugPortCopy[i++] = debugPort;
                }
            }
            finally
            {
                _ReleaseDevicesReaderLock();
            }

            return debugPortCopy;
        }

        public GNodeCoreGroup[] GetCoreGroups()
        {
            _log.Debug("GetCoreGroups() in");
            
            GNodeCoreGroup[] coreGroupsCopy = null;
            // The Info logging below reads _coreGroups before the try block, so the lock is held
            // outside try/finally for that span. An exception there would leave the reader lock
            // taken.
            _AcquireDevicesReaderLock("Get list of GNodeCoreGroup objects");
            
            if (_log.IsInfoEnabled)
            {
                if (_coreGroups != null)
                {
                    _log.InfoFormat("GetCoreGroups(): _coreGroups.Count = {0}", _coreGroups.Count);
                }
                else
                {
                    _log.Info("GetCoreGroups(): _coreGroups = <NULL>");
                }
            }
            
            try
            {
                // A null _coreGroups is treated as empty. Callers always get an array, never null,
                // so the result can be enumerated without a null check.
                coreGroupsCopy = new GNodeCoreGroup[_coreGroups == null ? 0 : _coreGroups.Count];
                int i = 0;
                if (_coreGroups != null)
                {
                    foreach (GNodeCoreGroup coreGroup in _coreGroups)
                    {
                        coreGroupsCopy[i++] = coreGroup;
                    }
                }
            }
            finally
            {
                _ReleaseDevicesReaderLock();
            }

            // This runs after the lock is released. It formats only the local copy, so logging
            // does not hold up writers.
            if (_log.IsDebugEnabled)
            {
                StringBuilder buf = new StringBuilder();
                if (coreGroupsCopy != null)
                {
                    buf.Append("[");
                    for (int i = 0; i < coreGroupsCopy.Length; ++i)
                    {
                        if (i > 0)
                        {
                            buf.Append(", ");
                        }
                        buf.AppendFormat("'{0}'", coreGroupsCopy[i].Name);
                    }
                    buf.Append("]");
                }
                else
                {
                    buf.Append("<NULL>");
                }
                _log.DebugFormat("GetCoreGroups() out, returning coreGroups = {0}", buf.ToString());
            }
            
            return coreGroupsCopy;
        }

        public LNodeRoot GetLogicalDeviceTree()
        {
            return this.SupportControl.GetLogicalDeviceTree();
        }

        public PNodeRoot GetPhysicalDeviceTree()
        {
            return this.SupportControl.GetPhysicalDeviceTree();
        }

        public GNodeRoot GetGroupDeviceTree()
        {
            return this.SupportControl.GetGroupDeviceTree();
        }



        #endregion Device Tree Accessors

        #region RunControl Events

        /// <summary>Called by CommandsLibrary module when a RunControl event occurs.</summary>
        public void RunControlEventOccurred(int iEvent, int iDebugPort, int iScanChain, int iDeviceID)
        {
            // Labels are only for the log. Event codes other than 0, 1 and 2 are still published
            // unchanged below.
            if (_log.IsDebugEnabled)
            {
                string eventLabel = "";
                switch (iEvent)
                {
                    case 0:
                        eventLabel = "0 (Halt)";
                        break;

                    case 1:
                        eventLabel = "1 (Go)";
                        break;

                    case 2:
                        eventLabel = "2 (Stop)";
                        break;

                    default:
                        eventLabel = string.Format("{0} (UNKNOWN)", iEvent);
                        break;
                }
                _log.DebugFormat("RunControlEventOccurred(iEvent = {0}, iDebugPort = {1}, iScanChain = {2}, iDeviceID = {3})", eventLabel, iDebugPort, iScanChain, iDeviceID);
            }

            // Fire RunControlEventTopic
            RunControlEventTopic runControlEvent = EventBroker.GetEventByDiscriminatorInstance<RunControlEventTopic, ICmdLibControl>(this);
            // The event is keyed to this instance through the discriminator, so subscribers
            // attached to another DalControl do not receive it.
            runControlEvent.Publish(new RunControlEventArgs(iEvent, iDebugPort, iScanChain, iDeviceID));
        }
        #endregion RunControl Events

        #region IG Events
        /// <summary>Called by CommandsLibrary module when an IG HW event occurs.</summary>
        public void HardwareEventOccurred(int iEvent, int iDebugPort, BitData PModeValue)
        {
            if (_log.IsDebugEnabled)
            {
                string eventLabel;
                // The range check keeps a code outside _hwEventLabels from throwing inside a
                // logging-only branch, which would stop the event from being published.
                if (iEvent >= 0 && iEvent < _hwEventLabels.Length)
                {
                    eventLabel = _hwEventLabels[iEvent];
                }
                else
                {
                    // complete fall back.
                    eventLabel = string.Format("{0} (<UNKNOWN EVENT>)", iEvent);
                }

                _log.DebugFormat("HardwareEventOccurred(iEvent = {0}, iDebugPort = {1}, PModeValue = {2})",
                    eventLabel, iDebugPort, PModeValue);
            }

            // Fire HardwareEventTopic
            HardwareEventTopic hwEvent = EventBroker.GetEventByDiscriminatorInstance<HardwareEventTopic, ICmdLibControl>(this);
            // Subscribers are notified before _setEvent signals the wait handles. A thread blocked
            // in WaitForEventComplete can therefore resume only after the publish has returned.
            hwEvent.Publish(new HardwareEventArgs(iEvent, iDebugPort, PModeValue));

            _setEvent(iEvent);
        }

        public void PowerEventOccurred(int iDebugPort, int iScanChain, int iDeviceID)
        {
            _log.DebugFormat("Power or frequency transition on debug port {0}, scan chain {1}, device {2}", 
                iDebugPort, iScanChain, iDeviceID);
        }

        #endregion IG Events

        #region Other Events

        /// <summary>Called by CommandsLibrary module when a break event occurs.</summary>
        public void BreakEventOccurred(string msg)
        {
            bool shouldOutputMessage = true;

            _log.DebugFormat("BreakEventOccurred(msg = '{0}')", msg);

            // Determine which thread we got a breakpoint on.
            LNodeThread breakThread = _GetLNodeThreadFromBreakMessage(msg);
            
            // Suppress the message for halt command, multithreaded and break-all
            // breaks on threads that are not break targets.
            if (msg.Contains("Halt Command break") ||
                msg.Contains("Multithreaded break") ||
                msg.Contains("BreakAll break"))
            {
                if (breakThread == null)
                {
                    shouldOutputMessage = false;
                }
            }

            // For break target threads, query ExecutionControl to 
            // see if we should output the break message.
            if (breakThread != null)
            {
                IServiceExecutionControl executionControlService = breakThread.GetService<IServiceExecutionControl>();
                shouldOutputMessage = executionControlService.ShouldOutputBreakMessage();
            }

            if (shouldOutputMessage)
            {
                // Fire BreakEventTopic
                BreakEventTopic breakEvent = EventBroker.GetEventByDiscriminatorInstance<BreakEventTopic, ICmdLibControl>(this);
                breakEvent.Publish(new BreakEventArgs(msg));
            }

            // Reinstall permanent/temporary interleave breakpoints if we're breaking at an IPForTemporaryBreakpoint.
            ReinstallPermanentBreakpoints(breakThread, msg);
        }

        /// <summary>Called by CommandsLibrary module when an error event occurs.</summary>
        public void ErrorEventOccurred(string msg)
        {
            _log.DebugFormat("ErrorEventOccurred(msg = '{0}')", msg);

            ErrorEventTopic errorEvent = EventBroker.GetEventByDiscriminatorInstance<ErrorEventTopic, ICmdLibControl>(this);
            errorEvent.Publish(new ErrorEventArgs(msg));
        }

        /// <summary>Called by CommandsLibrary module when a message event occurs.</summary>
        public void MessageEventOccurred(string msg)
        {
            _log.DebugFormat("MessageEventOccurred(msg = '{0}')", msg);

            MessageEventTopic messageEvent = EventBroker.GetEventByDiscriminatorInstance<MessageEventTopic, ICmdLibControl>(this);
            messageEvent.Publish(new MessageEventArgs(msg));
        }

        /// <summary>
        /// Called (from the command library) when a support reconfiguration occurs.
        /// </summary>
        public void ReconfigEventOccurred(int iEvent, PNodeDomain domain, bool treesChanged)
        {
            // Initialize() rebuilds the lists itself. Returning here also skips the publish and
            // leaves _reconfigDoneEvent and _reconfigStartEvent untouched while initialization
            // runs.
            if (_isInitializing)
            {
                // Initialize() updates the device lists itself.
                return;
            }

            _log.DebugFormat("ReconfigEventOccurred(iEvent = {0}, domain = {1}, treesChanged = {2})", 
                (iEvent == 0 ? "0 (started)" : "1 (finished)"), 
                (domain == null ? "<NULL>" : domain.Name),
                treesChanged);

            // Determine whether we need to update the device lists.
            if (iEvent == 1)
            {
                // Complete
                if (domain == null)
                {
                    // Always update the lists if domain == null.
                    _log.Debug("ReconfigEventOccurred(): Calling _UpdateDeviceLists()");
                    // A null domain means a reconfiguration of the whole system, so the lists are
                    // refreshed even when treesChanged is false.
                    _UpdateDeviceLists();

                    if (treesChanged)
                    {
                        // _devicetreeChangeIndicator only counts changes that actually altered the
                        // trees, so readers can tell a tree change apart from a plain refresh.
                        _devicetreeChangeIndicator++;
                    }
                }
                else
                {
                    // A reconfiguration in some other domain leaves the lists alone. The lists
                    // track only the current domain, or everything when no domain has been set.
                    if (string.IsNullOrEmpty(_currentDomainName) || domain.Name == _currentDomainName)
                    {
                        // Update device lists only when:
                        // - No current domain has been set yet.
                        // - The reconfig is in the current domain and the trees changed.
                        if (string.IsNullOrEmpty(_currentDomainName) || treesChanged)
                        {
                            _log.Debug("ReconfigEventOccurred(): Calling _UpdateDeviceLists()");
                            _UpdateDeviceLists();

                            if (treesChanged)
                            {
                                _devicetreeChangeIndicator++;
                            }
                        }
                    }
                }
            }
            else if (iEvent == 0)
            {
                // Started
                _reconfigInProgress = true;
                // The done event is reset before the start event is set. A waiter that wakes on
                // start will then not see a stale done signal left from the previous
                // reconfiguration.
                _reconfigDoneEvent.Reset();
                _reconfigStartEvent.Set();
            }

            // Determine the debug port associated with the event.
            ReconfigEventTopic reconfigEvent = EventBroker.GetEventByDiscriminatorInstance<ReconfigEventTopic, ICmdLibControl>(this);
            PNodeDebugPort[] pnodeDebugPorts;
            if (domain == null)
            {
                // Get all debug ports in the system.
                pnodeDebugPorts = GetDebugPorts();
            }
            else
            {
                // Get debug ports only from the specified domain.
                pnodeDebugPorts = domain.FindDescendants<PNodeDebugPort>(EEnabledType.Enabled).ToArray();
            }
            
            int debugPort = -1;
            // A port ID is reported only when exactly one port is involved. Zero ports, or
            // several, publish -1, meaning no single port.
            if (pnodeDebugPorts.Length == 1)
            {
                // The ID comes from _debugPorts, which holds only the current domain's ports. A
                // port outside that list therefore also yields -1.
                debugPort = GetIDForDebugPort(pnodeDebugPorts[0]);
            }

            // Fire ReconfigEventTopic

            _log.DebugFormat("ReconfigEventOccurred(): Publishing reconfiguration {0} event on debug port {1}",
                iEvent == 0 ? "started" : "complete", debugPort);
            // Subscribers see the completion event before _reconfigDoneEvent is set. A thread in
            // WaitForReconfigToComplete resumes only after they have all run.
            reconfigEvent.Publish(new ReconfigEventArgs(iEvent, debugPort, treesChanged));
            if (iEvent == 1)
            {
                _log.Debug("ReconfigEventOccurred(): signaling reconfigDoneEvent");
                // The in-progress flag is cleared before the done event is signaled, so a released
                // waiter never sees _reconfigInProgress still set.
                _reconfigInProgress = false;
                _reconfigStartEvent.Reset();
                _reconfigDoneEvent.Set();
            }
            _log.Debug("ReconfigEventOccurred() out");
        }

        #endregion Other Events

        #endregion ICmdLibControl Implementation

        #region IServiceCommandsLibrary Implementation

        /* - ERROR HANDLING: We do not want to do any error handling or wrapping in these command library methods,
         *                 since ServiceWrapper does that for us. */

        /// <summary>
        /// Terminates the support control and sets <c>_isInitialized</c> to false.
        /// </summary>
        public void Terminate()
        {
            // SupportControl is cleared before sc.Terminate() is called. If Terminate throws, the
            // field stays null and _isInitialized stays true.
            if (SupportControl != null)
            {
                ISupportControl sc = SupportControl;
                SupportControl = null;
                if (sc != null)
                {
                    sc.Terminate();
                }
            }
            _isInitialized = false;
        }
        #endregion IServiceCommandsLibrary Implementation

        #region IServiceTargetControl Implementation

        public BitData GetRegister(LNodeThread thread, string registerName)
        {
            if (thread == null)
            {
                throw new ArgumentNullException("thread");
            }
            else if (string.IsNullOrEmpty(registerName))
            {
                throw new ArgumentNullException("registerName", "Register name cannot be null or empty.");
            }
            _log.DebugFormat("GetRegister(thread = '{0}', registerName = '{1}') in", thread.Name, registerName);

            // Get the register via state.
            // Create a job to read the register and get it's state.
            IJobService jobService = this._serviceBroker.GetService<IJobService>();
            IJob job = jobService.CreateJob("ReadRegisterJob");
            IBuilderArchReg builder = jobService.GetBuilder<IBuilderArchReg>(job.Main);

            // The full, possibly dotted, name is sent to the builder. Only the result lookup below
            // uses the last segment.
            builder.Read(registerName);

            // Execute the job.
            IStateNav registerRoot = ExecuteJob(job, thread);

            // Get the register node.
            string readName = registerName;
            // In the result tree the node is found by its last segment. For example, "a.b.rax" is
            // looked up as "rax".
            int lastPeriodIndex = registerName.LastIndexOf('.');

            if (lastPeriodIndex != -1)
            {
                readName = registerName.Substring(lastPeriodIndex + 1);
            }

            // Read the register.
            BitData result;

            // Because only the last segment is matched, two different paths that end in the same
            // name would collide. That case throws instead of returning either value.
            if (registerRoot.GetNextGenNodes(readName).Count > 1)
            {
                string msg = string.Format("Ambiguous register name matches more than one register: '{0}'", registerName);
                _log.ErrorFormat("GetRegister() error: {0}", msg);
                throw new CommandsErrorException(msg);
            }

            // If the node is not BitData, "as" gives null instead of throwing, so a null result
            // can reach the caller.
            result = registerRoot.Read(readName) as BitData;

            _log.DebugFormat("GetRegister() out: data = {0}", result);
            return result;
        }

        public BitData[] GetRegisters(LNodeThread thread, string[] registerNames)
        {
            if (thread == null)
            {
                throw new ArgumentNullException("thread");
            }
            else if (registerNames == null)
            {
                throw new ArgumentNullException("registerNames");
            }
            
            if (_log.IsDebugEnabled == true)
            {
                StringBuilder buf = new StringBuilder();
                for (int i = 0; i < registerNames.Length; ++i)
                {
                    if (buf.Length > 0)
                    {
                        buf.Append(",");
                    }
                    buf.AppendFormat("'{0}'", registerNames[i]);
                }
                _log.DebugFormat("GetRegisters(thread = '{0}', registerNames = [{1}]) in", thread.Name, buf.ToString());
            }

            // Get the register via state.
            // Create a job to read the register and get it's state.
            IJobService jobService = this._serviceBroker.GetService<IJobService>();
            IJob job = jobService.CreateJob("ReadRegistersJob");
            IBuilderArchReg builder = jobService.GetBuilder<IBuilderArchReg>(job.Main);

            // All names are queued into one job, so the thread is accessed once. A null or empty
            // entry throws before anything runs, so no partial read takes place.
            for (int i = 0; i < registerNames.Length; ++i)
            {
                if (string.IsNullOrEmpty(registerNames[i]))
                {
                    throw new ArgumentNullException(
                        string.Format("registerNames[{0}]", i), 
                        "Register name cannot be null or empty.");
                }

                builder.Read(registerNames[i]);
            }

            // Execute the job.
            IStateNav registerRoot = ExecuteJob(job, thread);

            // Get the register nodes.
            BitData[] results = new BitData[registerNames.Length];
            for (int i = 0; i < registerNames.Length; ++i)
            {
                // Get the simple register name if there is a hierarchy to the name used.
                string readName = registerNames[i];
                // Results are matched by last segment and keep the input order. Two names with the
                // same final segment read the same node, and the ambiguity check in GetRegister is
                // not made here.
                int lastPeriodIndex = readName.LastIndexOf('.');

                if (lastPeriodIndex != -1)
                {
                    readName = readName.Substring(lastPeriodIndex + 1);
                }

                registerRoot.GetNextGenNodes(readName);
                // This cast throws InvalidCastException when the node is not BitData, whereas
                // GetRegister yields null in that case.
                results[i] = (BitData)registerRoot.Read(readName);
            }

            if (_log.IsDebugEnabled == true)
            {
                StringBuilder buf = new StringBuilder();
                for (int i = 0; i < registerNames.Length; ++i)
                {
                    if (buf.Length > 0)
                    {
                        buf.Append(", ");
                    }
                    buf.AppendFormat("('{0}' = {1})", registerNames[i], results[i]);
                }
                _log.DebugFormat("GetRegisters() out: returning: {0}", buf.ToString());
            }

            return results;
        }

        public void SetRegister(LNodeThread thread, string registerName, ulong value)
        {
            // The ulong is wrapped as 64 bits. The overload below cuts it down to the register
            // width, so for a 32-bit register only the low 32 bits are written.
            SetRegister(thread, registerName, new BitData((int)64, value));
        }

        public void SetRegister(LNodeThread thread, string registerName, BitData value)
        {
            if (thread == null)
            {
                throw new ArgumentNullException("thread");
            }
            else if (string.IsNullOrEmpty(registerName))
            {
                throw new ArgumentNullException("registerName", "Register name cannot be null or empty.");
            }
            else if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // require that input value fit in the register's size 
            RegisterDefinition regDef = GetRegisterDefinition(registerName);
            if (!string.IsNullOrEmpty(regDef.Name) && value.BitSize > (long)regDef.BitSize)
            {
                // An oversize value is truncated, keeping bits from offset 0 upward, instead of
                // being rejected. Values narrower than the register pass through unchanged.
                value = value.Read(0, (int)regDef.BitSize) as BitData;
            }

            try
            {
                // Set the register via state.
                // Create a job to read the register and get it's state.
                IJobService jobService = this._serviceBroker.GetService<IJobService>();
                IJob job = jobService.CreateJob("WriteRegisterJob");
                IBuilderArchReg builder = jobService.GetBuilder<IBuilderArchReg>(job.Main);

                builder.Write(registerName, value);

                // Execute the job.
                ExecuteJobNoData(job, thread);
            }
            catch (ArchRegShadowRegisterException)
            {
                _log.ErrorFormat("An exception encountered in SetStateValue(ArchRegShadowRegisterException)");
                throw;
            }
            catch (ShadowRegisterException)
            {
                _log.ErrorFormat("An exception encountered in SetStateValue(ShadowRegisterException)");
                throw;
            }
        }

        public void SetRegisters(LNodeThread thread, string[] registerNames, BitData[] values)
        {
            if (thread == null)
            {
                throw new ArgumentNullException("thread");
            }
            else if (registerNames == null)
            {
                throw new ArgumentNullException("registerNames");
            }
            else if (values == null)
            {
                throw new ArgumentNullException("values");
            }
            else if (registerNames.Length != values.Length)
            {
                throw new ArgumentException(
                    string.Format("The number of register names ({0}) does not match the number of values to write ({1}).",
                        registerNames.Length,
                        values.Length));
            }

            if (_log.IsDebugEnabled == true)
            {
                StringBuilder buf = new StringBuilder();
                for (int i = 0; i < registerNames.Length; ++i)
                {
                    if (buf.Length > 0)
                    {
                        buf.Append(",");
                    }
                    buf.AppendFormat("'{0}'", registerNames[i]);    
                }

                StringBuilder buf2 = new StringBuilder();
                for (int i = 0; i < values.Length; ++i)
                {
                    if (buf2.Length > 0)
                    {
                        buf2.Append(",");
                    }
                    buf2.AppendFormat("{0}", values[i]);
                }

                _log.DebugFormat("SetRegisters(thread = '{0}', registerNames = [{1}], values = [{2}]) in", thread.Name, buf.ToString(), buf2.ToString());
            }

            // Set the register via state.
            // Create a job to read the register and get it's state.
            IJobService jobService = this._serviceBroker.GetService<IJobService>();
            IJob job = jobService.CreateJob("WeadRegistersJob");
            IBuilderArchReg builder = jobService.GetBuilder<IBuilderArchReg>(job.Main);
            // A bad name at any index throws before the job runs, so none of the writes reach the
            // target. Unlike SetRegister, no width check or truncation is applied here.
            for (int i = 0; i < registerNames.Length; ++i)
            {
                if (string.IsNullOrEmpty(registerNames[i]))
                {
                    throw new ArgumentNullException(
                        string.Format("registerNames[{0}]", i),
                        "Register name cannot be null or empty.");
                }

                builder.Write(registerNames[i], values[i]);
            }

            // Execute the job.
            ExecuteJobNoData(job, thread);

            _log.Debug("SetRegisters() out");
        }

        #endregion IServiceTargetControl Implementation

        #region IServiceDomainControl Implementation

        public TraceType? GetTraceTypeForThread(LNodeThread thread)
        {
            // A null thread throws; otherwise the result comes from _GetEtraceFromDfxHooks, and
            // the nullable return type allows null.
            if (thread == null)
	        {
                throw new ArgumentNullException("thread");
	        }

            return _GetEtraceFromDfxHooks(thread);
        }

        #endregion IServiceDomainControl Implementation

        #region DAL Specific Methods

        /// <summary>
        /// Set the current domain for all domain dependent operations.
        /// </summary>
        /// <param name="domainName"></param>
        public bool SetCurrentDomain(string domainName)
        {
            // A null or empty name throws ArgumentNullException, while a name that is not found
            // throws ArgumentException further down.
            if (string.IsNullOrEmpty(domainName))
            {
                throw new ArgumentNullException("domainName", "Domain name cannot be null or empty.");
            }

            this.SupportControl.GetLogicalDeviceTree().FindDescendants<LNodeDomain>(EEnabledType.Enabled);
            bool foundDomain = false;
            bool domainChanged = false;

            // The name that is stored comes from the found node, not from the argument, so later
            // comparisons use the tree's own spelling.
            LNodeDomain domain = _GetLNodeDomain(domainName);
            if (domain != null)
            {
                // Selecting the domain that is already current does nothing and returns false. The
                // lists are rebuilt only on an actual change.
                if (domain.Name != _currentDomainName)
                {
                    _currentDomainName = domain.Name;
                    
                    // The lists are rebuilt after _currentDomainName has been updated, so they
                    // reflect the new domain.
                    _UpdateDeviceLists();

                    domainChanged = true;
                }
                foundDomain = true;
            }

            if (!foundDomain)
            {
                throw new ArgumentException(string.Format("Domain '{0}' does not exist.", domainName));
            }

            return domainChanged;
        }

        /// <summary>
        /// Set the current domain to <c>domain</c>.  Uses the domain's name 
        /// rather than the domain object itself.  This is because we cannot
        /// couple the accessor layer to the views.
        /// </summary>
        /// <param name="domain"></param>
        /// <returns></returns>
        public bool SetCurrentDomain(LNodeDomain domain)
        {
            if (domain == null)
            {
                throw new ArgumentNullException("domain");
            }

            // This delegates by name, so the object passed in only matters for its Name. An
            // unknown name throws ArgumentException.
            return this.SetCurrentDomain(domain.Name);
        }

        /// <summary>
        /// Get the name of the current domain.
        /// Throws if no domain is currently set.
        /// </summary>
        public string GetCurrentDomain()
        {
            // Both null and empty count as "never set", the same test ReconfigEventOccurred uses
            // to decide on a full refresh.
            if (string.IsNullOrEmpty(_currentDomainName))
            {
                throw new CommandsErrorException("The current domain was never set!");
            }

            return _currentDomainName;
        }

        public int GetReconfigTimeout()
        {
            // The default also acts as the minimum, because user values are clamped upward. For
            // example, "2000" gives 5000 and "8000" gives 8000.
            const int defaultTimeoutMS = 5000;

            int waitTimeout = defaultTimeoutMS;

            try
            {
                // User-specified, in millisecs
                waitTimeout = Math.Max(int.Parse(GetControlVariable("reconfigtimeout")), defaultTimeoutMS);
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("GetReconfigTimeout(): Exception caught while getting reconfigtimeout value.  Using default value of {0} milliseconds", defaultTimeoutMS);
                _log.Error(ex);
            }

            return waitTimeout;
        }

        /// <summary>
        /// This method blocks until either the reconfiguration has completed, or the
        /// specified timeout is reached.
        /// </summary>
        /// <param name="timeout">in ms</param>
        /// <returns>True if the reconfiguration completed, false if the timeout
        /// was reached.</returns>
        public bool WaitForReconfigToComplete(int timeout)
        {
            _log.DebugFormat("WaitForReconfigToComplete(timeout = {0} (msecs)) in", timeout);
            bool configCompleted = false;

            // This waits on a manual-reset event that is reset only when a reconfiguration starts.
            // If one has already completed and none has started since, the call returns true
            // immediately.
            configCompleted = _reconfigDoneEvent.WaitOne(timeout);

            _log.DebugFormat("WaitForReconfigToComplete() out: configCompleted = {0}", configCompleted);
            return configCompleted;
        }

        /// <summary>
        /// Wait for an IG Hardware event.
        /// </summary>
        /// <param name="eEvent">Hardware event to be waited for.</param>
        /// <param name="timeout">in ms</param>
        /// <returns>True if all requested events were signaled before the timeout.</returns>
        public bool WaitForEventComplete(EventType eEvent, int timeout)
        {
            // No recognized flag in eEvent returns false at once, without waiting.
            bool wait = false;

            List<WaitHandle> waitEvents = new List<WaitHandle>();
            if ((eEvent & EventType.ePowerLoss) == EventType.ePowerLoss)
            {
                waitEvents.Add(_powerLossEvent);
            }
            if ((eEvent & EventType.ePowerRestore) == EventType.ePowerRestore)
            {
                waitEvents.Add(_powerRestoreEvent);
            }
            if ((eEvent & EventType.eBCLKLoss) == EventType.eBCLKLoss)
            {
                waitEvents.Add(_bclkLossEvent);
            }
            if ((eEvent & EventType.eBCLKRestore) == EventType.eBCLKRestore)
            {
                waitEvents.Add(_bclkRestoreEvent);
            }
            if ((eEvent & EventType.eReconfigStart) == EventType.eReconfigStart)
            {
                waitEvents.Add(_reconfigStartEvent);
            }
            if ((eEvent & EventType.eReconfigDone) == EventType.eReconfigDone)
            {
                waitEvents.Add(_reconfigDoneEvent);
            }

            if (waitEvents.Count > 0)
            {
                // WaitAll needs every selected event to be signaled. On .NET Framework it throws
                // if more than 64 handles are given or if called on an STA thread.
                wait = WaitHandle.WaitAll(waitEvents.ToArray(), timeout);
            }

            return wait;
        }

        #endregion DAL Specific Methods


        public void PublishWarning(string msg)
        {
            // Null or empty messages are dropped without publishing anything.
            if (!String.IsNullOrEmpty(msg))
            {
                IEventBroker eventBroker = this.ServiceBroker.GetService<IEventBroker>();
                CompositeEvent<string> e = eventBroker.GetEvent<MessageEvent>();
                e.Publish(msg);
            }
        }

        /// <summary>
        /// Returns the state represents as a string.
        /// The <c>IStateNav</c> value should have been retrieved from Nexus already
        /// so doing a read on every node in the nav should not cause I/O.
        /// </summary>
        /// <param name="root">State root to traverse.  Should have a <c>DataValue</c>
        /// that is set to 'ResolvedValue' to get the nexus state values for each node.
        /// Do not include the "receipt_root" node!</param>
        /// <returns>String representation of nav.</returns>
        public String GetFormattedState(IStateNav root)
        {
            return GetFormattedState(root, false);
        }

        public String GetFormattedState(IStateNav root, bool includeValues)
        {
            return GetFormattedState(root, includeValues, true);
        }

        /// <summary>
        /// The root is formatted from depth 0. The last argument, true, marks it as the top of the
        /// output.
        /// </summary>
        public String GetFormattedState(IStateNav root, bool includeValues, bool recurseAllChildren)
        {
            if (root == null)
            {
                throw new ArgumentNullException("root");
            }

            StringBuilder buf = new StringBuilder();
            _FormatIStateNav(root, buf, 0, includeValues, recurseAllChildren, true);

            return buf.ToString();
        }
       
        public String GetFormattedStateWithValues(IStateNav root)
        {
            if (root == null)
            {
                throw new ArgumentNullException("root");
            }
    
            StringBuilder buf = new StringBuilder();

            // Only the clone moves, so the caller's navigator keeps its position when the
            // receipt_root node is skipped.
            IStateNav root_ = root.Clone();
            if (root_.Name == "receipt_root")
            {
                root_.MoveToFirstChild();
            }
            // Passes false in the last position, whereas GetFormattedState passes true.
            _FormatIStateNav(root_, buf, 0, true, true, false);

            return buf.ToString();
        }
        

        /// <summary>
        /// The timing is for the Debug log only; the returned tree is the same as a plain
        /// StateNode._ReadState.
        /// </summary>
        private StateNode _TimedReadState(IStateNav stateNav)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
        
            // Read the state nav tree into an in-memory tree which can be queried for values 
            // without further accesses into Nexus.
            StateNode stateNode = StateNode._ReadState(stateNav);

            sw.Stop();

            double readElapsedMillis = sw.Elapsed.TotalMilliseconds;

            _log.DebugFormat("_TimeReadState(): Time to read state = {0} msecs", readElapsedMillis);

            return stateNode;
        }

        /// <summary>
        /// Gets a StateNode tree for the device root.
        /// </summary>
        public StateNode GetDeviceStateNode(Node device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            _log.DebugFormat("GetDeviceStateNode(device = {0}) in", device);

            StateNode stateNode = null;

            try
            {
                IServiceTargetState tsSvc = device.GetService<IServiceTargetState>();

                // This fixed package name is resolved before the root is fetched, and it is
                // required before the device root can be read.
                tsSvc.ResolveStateNavigationLanguageIntoTargetStatePackageList("itpcommandslibrary_foo");

                IStateNav rootStateNav = tsSvc.GetTargetStateTreeDeviceRoot();
                stateNode = _TimedReadState(rootStateNav);
            }
            catch (Exception targetStateRootEx)
            {
                _log.ErrorFormat("GetDeviceStateNode() error:\n{0}", targetStateRootEx);
                
                // Logged and rethrown with "throw;", which keeps the original stack trace. Nothing
                // is wrapped.
                throw;
            }
            _log.DebugFormat("GetDeviceStateNode() out");

            return stateNode;
        }

        /// <summary>
        /// Get the IStateNav object given a query string (SNL),
        /// WITHOUT retrieving the DataValue
        /// </summary>
        /// <param name="stateQuery"></param>
        /// <returns></returns>
        public IStateNav GetStateForQuery(Node device, string stateQuery)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            else if (stateQuery == null)
            {
                throw new ArgumentNullException("stateQuery");
            }
            _log.DebugFormat("GetStateForQuery(device = {0}, stateQuery = {1}) in", device, stateQuery);
            
            // Strip off any "PackageName.TOP" as it should now be implied. Otherwise the HWContext.QueryTargetState throws
            stateQuery = _StripDeviceNameFromSNLQuery(device, stateQuery);

            // Error checking 
            if (string.IsNullOrEmpty(stateQuery))
            {
                // New strict SNL processing now requires a full SNL start to end. Previously the implied first node was enough.
                throw new CommandsErrorException("Cannot get a value for the root node of a device state tree.");
            }
            else
            {
                // Show the query that we are sending to the state pipeline
                _log.DebugFormat("GetStateForQuery(): submitted query: {0}", stateQuery);
            }

            // Create a job to do a state read.
            IJobService jobService = this.ServiceBroker.GetService<IJobService>();
            IJob job = jobService.CreateJob("GetStateValueJob");
            IBuilderState sxBuilder = jobService.GetBuilder<IBuilderState>(job.Main);

            // Set the query.
            sxBuilder.Read(stateQuery);

            // Execute the job and get the IStateNav for the result.
            IStateNav stateNav = ExecuteJob(job, device);
            if (stateNav != null)
            {
                // The first child is the node for the query result; the navigator starts one level
                // above it.
                stateNav.MoveToFirstChild();
            }

            if (_log.IsDebugEnabled == true)
            {
                string navOutput = "";
                if (stateNav != null)
                {
                    // With Debug logging on, formatting with values reads every node. That can
                    // reach the target, and the cost is paid on each call.
                    navOutput = GetFormattedState(stateNav, true);
                }

                _log.DebugFormat("GetStateForQuery() out: {0}", navOutput);
            }

            return stateNav;
        }

        public virtual IStateNav GetStateForQueryNoValues(Node deviceNode, string stateQuery)
        {
            if (deviceNode == null)
            {
                throw new ArgumentNullException("deviceNode");
            }
            else if (stateQuery == null)
            {
                throw new ArgumentNullException("stateQuery");
            }

            // The job service comes from the device node here, whereas GetStateForQuery uses the
            // broker's. The query is also passed through without device-name stripping.
            IJobService jobService = deviceNode.GetService<IJobService>();
            IJob job = jobService.CreateJob("StateRead");

            IBuilderState sxBuilder = jobService.GetBuilder<IBuilderState>(job.Main);

            sxBuilder.QueryTargetState(stateQuery);

            // Execute the job
            IExecutionReceipt receipt = job.Execute(deviceNode);

            // The wait blocks with no timeout until the job finishes.
            receipt.WaitCompletion();

            IStateNavIterator data = receipt.GetData().GetNextGenNodes();
            data.MoveNext();
            IStateNav nav = data.Current;

            if (nav != null)
            {
                // If ReadObj is not an iterator, it is null here and the Reset call throws
                // NullReferenceException.
                IStateNavIterator it = nav.ReadObj() as IStateNavIterator;
                it.Reset(); // Make sure we are at the start
                it.MoveNext();
                // A query that matches no nodes throws instead of returning null. Null is returned
                // only when the receipt has no data node at all.
                if (it.Current == null)
                {
                    throw new StateNavigationException(String.Format("There are no nodes matching {0}", stateQuery));
                }
                return it.Current;
            }

            return null;
        }

        /// <summary>
        /// Get a StateNode object from a query string.  This retrieves the nav
        /// and the state values and puts them into an XML tree.  The <c>StateNode</c>
        /// retrieved from this method should <b>NOT</b> get saved off and used again
        /// as the description likely won't stay the same!
        /// 
        /// This API will report read errors for nodes under the requested query that
        /// cannot be read.  This is different from the DAL state API which at one time
        /// would return an exception response for the entire query if a node under the request
        /// could not be read.
        /// </summary>
        /// <param name="stateQuery"></param>
        /// <returns></returns>
        public StateNode GetStateNodeForQuery(Node device, string stateQuery)
        {
            IStateNav stateNav = GetStateForQuery(device, stateQuery);
            // A null navigator is turned into a CommandsErrorException, so callers of this method
            // never get null.
            if (stateNav == null)
            {
                throw new CommandsErrorException(string.Format("Failed to get state for '{0}'", stateQuery));
            }
            StateNode stateNode = StateNode._ReadState(stateNav);

            // Cache the stateNav so StateSetValue doens't need to find it
            stateNode.CachedStateNav = stateNav;

            return stateNode;
        }
    }
}
