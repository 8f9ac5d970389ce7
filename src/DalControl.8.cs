/*
 * Provides part of the DalControl command library: per-thread breakpoint bookkeeping, thread state
 * queries, version reporting and device-tree lookups. Temporary and permanent hardware breakpoints
 * are tracked in per-thread lists indexed by each thread's position in _threads.
 * HidePermanentBreakpoints releases enabled hardware breaks and records them,
 * RestorePermanentBreakpoints requests them again and clears the record, and
 * ReinstallPermanentBreakpoints first releases saved temporary breaks and then restores. All
 * hardware work is done by building a job through the job service, adding break-manager or
 * execution-control steps to it, and running it against a thread or device. Domain and legacy-ID
 * lookups walk the physical or logical device trees.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Security;

using log4net;
using Intel.Composite.Interface;
using Intel.DAL.Builders;
using Intel.DAL.Common.IState;
using Intel.DAL.ServiceUtils.Private;
using Intel.DAL.Services.CommandsLibrary.Private;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.CommandsLibrary.Common.Event;
using Intel.DAL.Services.BreakManager;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.ExecutionControl;
using Intel.DAL.Services.TapCmdReg;
using Intel.DAL.Services.AsmDasm;
using Intel.DAL.Services.Calibration;
using Intel.DAL.Services.ArchReg;
using Intel.DAL.Services.TargetState;
using Intel.DAL.Services.SoftwareDebug.Common;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    public partial class DalControl : MarshalByRefObject, IServiceCommandsLibrary, ICmdLibControl, ICommandSets
    {
        /// <summary>
        /// Logger for the debug traces in every method here; the longer breakpoint listings are
        /// built only when IsDebugEnabled is true.
        /// </summary>
        private readonly ILog _log = LogManager.GetLogger(typeof(DalControl));

        /// <summary>
        /// With ReaderWriterLock, many readers may hold the lock at once, while a writer holds it
        /// alone.
        /// </summary>
        private ReaderWriterLock _deviceLocker = new ReaderWriterLock();
        private List<Common.Device> _devices = new List<Common.Device>();
        /// <summary>
        /// Order matters: a thread's index in this list selects its entry in the per-thread
        /// temporary and hidden breakpoint lists, so those lists must line up with this one.
        /// </summary>
        protected List<LNodeThread> _threads = new List<LNodeThread>();
        protected List<LNodeUncore> _uncores = new List<LNodeUncore>();
        private List<PNodeDebugPort> _debugPorts = new List<PNodeDebugPort>();
        private List<GNodeCoreGroup> _coreGroups = new List<GNodeCoreGroup>();
        private List<GNodeCoreGroup> _coreGroupsActive = new List<GNodeCoreGroup>();

        private object _currentJobReceiptLock = new object();
        /// <summary>
        /// Manual-reset, so once set it stays signaled and releases every waiter until it is reset
        /// explicitly; each auto-reset handle below frees one waiter and then resets itself.
        /// </summary>
        private EventWaitHandle _reconfigDoneEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        private EventWaitHandle _reconfigStartEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
        private EventWaitHandle _powerLossEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
        private EventWaitHandle _powerRestoreEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
        private EventWaitHandle _bclkRestoreEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
        private EventWaitHandle _bclkLossEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
        private EventWaitHandle _platformBreakEvent = new EventWaitHandle(false, EventResetMode.AutoReset);

        private Dictionary<string, EInstrType> _asmmode = new Dictionary<string, EInstrType>();
        private List<string> _CoreGroupsControlVariableList = new List<string>() {};

        /// <summary>
        /// Maps each lower-case control variable name to an upper-case break name. Most pairs
        /// differ only by case, but some drop a suffix, as initbreak maps to INIT and
        /// machinecheckbreak to MACHINECHECK. The default comparer is case-sensitive, so keys must
        /// be looked up in lower case.
        /// </summary>
        private Dictionary<string, string> _ControlVariableToBreakName = new Dictionary<string, string>()
                                                                     {
                                                                         {"breakall", "BREAKALL"},
                                                                         {"debugprotect", "DEBUGPROTECT"},
                                                                         {"initbreak", "INIT"},
                                                                         {
                                                                             "machinecheckbreak",
                                                                             "MACHINECHECK"
                                                                         },
                                                                         {
                                                                             "resetbreak",
                                                                             "RESETBREAK"
                                                                         },
                                                                         {
                                                                             "shutdownbreak",
                                                                             "SHUTDOWN"
                                                                         },
                                                                         {
                                                                             "smmentrybreak",
                                                                             "SMMENTRY"
                                                                         },
                                                                         {
                                                                             "smmexitbreak",
                                                                             "SMMEXIT"
                                                                         },
                                                                         {
                                                                             "vmlaunchbreak",
                                                                             "VMLAUNCH"
                                                                         },
                                                                         {
                                                                             "vmexitbreak",
                                                                             "VMEXIT"
                                                                         },
                                                                         {
                                                                             "vmclearbreak",
                                                                             "VMCLEAR"
                                                                         },
                                                                         {
                                                                             "drprotect",
                                                                             "DRPROTECT"
                                                                         },
                                                                         {
                                                                             "enableoxmdebug",
                                                                             "ENABLEOXMDEBUG"
                                                                         },
                                                                         {
                                                                             "internalresetbreak",
                                                                             "INTERNALRESETBREAK"
                                                                         }
                                                                     };

        /// <summary>
        /// Checks if all threads in the provided LNodeThread list are in the specified EExecutionState.
        /// </summary>
        /// <param name="threadList">The list of threads to check.</param>
        /// <param name="eStateToCheck">The EExecutionState state to check</param>
        /// <returns>True if all enabled threads are in the specified state, else false.</returns>
        private bool _AllThreadsInState(IEnumerable<LNodeThread> threadList, EExecutionState eStateToCheck)
        {
            // Starts true, and disabled threads are never tested, so a list whose threads are all
            // disabled reports true.
            bool bAllInState = true;

            // The reader lock is held for the whole walk and is released in the finally block,
            // even when the empty-list exception is thrown.
            _AcquireDevicesReaderLock("Get list of LNodeThread objects");
            try
            {
                // Count() walks a sequence that is not a collection in full, so the threads are
                // enumerated once here and again below.
                if (threadList == null || threadList.Count() == 0)
                {
                    throw new CommandsErrorException("No devices found in the device list to check state on.");
                }
                foreach (LNodeThread thread in threadList)
                {
                    if (thread.Enabled)
                    {
                        IServiceExecutionControl exe = thread.GetService<IServiceExecutionControl>();
                        // Example: threads A (halted), B (disabled) and C (running) checked
                        // against halted. A keeps the result true, B is skipped, and C makes it
                        // false, which stops the loop.
                        bAllInState &= exe.ExecutionState == eStateToCheck;
                        if (!bAllInState)
                        {
                            break;
                        }
                    }
                }
                return bAllInState;
            }
            finally
            {
                _ReleaseDevicesReaderLock();
            }
        }

        /// <summary>
        /// Gets the thread name with whether it's in the provided EState is formatted into a string to be
        /// properly outputted to a user.
        /// </summary>
        /// <param name="threadList">The list of threads to check.</param>
        /// <param name="eStateToCheck">The EExecutionState state to check</param>
        /// <returns>List of thread names and their states to be formatted in a user-friendly way.</returns>
        private string _FormattedAllThreadsInState(IEnumerable<LNodeThread> threadList, EExecutionState eStateToCheck)
        {
            _AcquireDevicesReaderLock("Get list of LNodeThread objects");
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (LNodeThread thread in threadList)
                {
                    // State is read for every thread, disabled ones included, but it is shown only
                    // for enabled threads; a disabled thread prints as (Disabled) whatever its
                    // state.
                    bool isrunning = thread.GetService<IServiceExecutionControl>().ExecutionState == eStateToCheck;
                    string runningstring = "(Disabled)";
                    if (thread.Enabled)
                    {
                        runningstring = (isrunning ? "True" : "False");
                    }
                    // Each thread becomes one line, for example '[cpu0] True' followed by the
                    // platform newline; the returned string keeps the newline after the last line.
                    sb.AppendFormat("[{0}] {1}{2}", thread.Name, runningstring, System.Environment.NewLine);
                }
                return sb.ToString();
            }
            finally
            {
                _ReleaseDevicesReaderLock();
            }
        }

        private bool _IsPwrGoodAssertedOnCoreGroup(GNodeCoreGroup coreGroup)
        {
            bool isAsserted = false;
            // The result stays false only when the core group is null or the topology service is
            // unavailable; otherwise it starts true and each enabled core can only clear it.
            IServiceTargetTopology tt = ServiceBroker.GetService<IServiceTargetTopology>();
            if (coreGroup != null && tt != null)
            {
                List<LNodeCore> cores = coreGroup.FindRelatedLNodeCores(EEnabledType.EnabledOnly);
                isAsserted = true;
                foreach (LNodeCore core in cores)
                {
                    // Cores with no JTAG node, or whose JTAG node has no physical JTAG ancestor,
                    // are skipped. A group with no such cores, or with no enabled cores at all,
                    // therefore reports PwrGood as asserted.
                    if (core != null && core.Jtag != null)
                    {
                        PNodeJtag physicalJtag = core.Jtag.FindAncestor<PNodeJtag>();
                        if (physicalJtag != null)
                        {
                            // Example: two cores on chains where PwrGood reads asserted and not
                            // asserted give true & false = false. Cores that share a chain query
                            // it once each.
                            isAsserted &= tt.IsPinAssertedOnJtagChain(physicalJtag, "PwrGood");
                        }
                    }
                }
            }
            return isAsserted;
        }

        /// <summary>
        /// Set up logging, node structures preserve and exceptions.
        /// </summary>
        /// <param name="serviceBroker">Service registry</param>
        public DalControl(IServiceRegistry serviceBroker)
        {
            _log.Debug("DalControl() in");
            // With a null registry the service and event brokers stay unset, and only the control
            // variables, discriminator and change indicator are initialized.
            if (serviceBroker != null)
            {
                _serviceBroker = serviceBroker;
                _eventBroker = _serviceBroker.GetService<IEventBroker>();
            }
            _controlVariables = new ControlVariables();
            //unique string to differentiate events from those of other processes using ITPCmdLib
            _eventDiscriminator = string.Format("ITPCmdLib_{0}", Thread.CurrentThread.ManagedThreadId);
            _devicetreeChangeIndicator = 0;  //initial value. not an indication for device tree change
            _log.Debug("DalControl() out");
        }

        /// <summary>
        /// Gets a FileVersionInfo for the currently executing assembly
        /// </summary>
        /// <returns>A FileVersionInfo for the currently executing assembly.</returns>
        private FileVersionInfo _GetExecutingAssemblyFileVersionInfo()
        {
            // Only the file name of the executing assembly is kept. The version is read from the
            // file of that name in the launch folder, which differs from the loaded file if the
            // two locations hold different builds.
            string name = Path.GetFileName(Assembly.GetExecutingAssembly().Location);
            return FileVersionInfo.GetVersionInfo(Path.Combine(ServiceUtils.GetLaunchFolder(), name));
        }

        /// <summary>
        /// Gets the ProductVersion string for DAL in version x.x.x.x format.
        /// </summary>
        /// <returns>The ProductVersion string, in version x.x.x.x format, for the currently executing DAL.</returns>
        private string _GetDALProductVersion()
        {
            FileVersionInfo fileVersionInfo = _GetExecutingAssemblyFileVersionInfo();
            // ProductVersion is the product version string from the file's version resource,
            // returned without reformatting.
            return fileVersionInfo.ProductVersion;
        }

        /// <summary>
        /// Gets the ProductVersion int8 for DAL.
        /// </summary>
        /// <returns>The ProductVersion int8 for the currently executing DAL.</returns>
        private UInt64 _GetDalProductVersionAsInteger()
        {
            FileVersionInfo fileVersionInfo = _GetExecutingAssemblyFileVersionInfo();
            return (((UInt64)fileVersionInfo.ProductMajorPart & 0xFFFF) << 48) |
                (((UInt64)fileVersionInfo.ProductMinorPart & 0xFFFF) << 32) |
                (((UInt64)fileVersionInfo.ProductBuildPart & 0xFFFF) << 16) |
                (((UInt64)fileVersionInfo.ProductPrivatePart & 0xFFFF));
        }

        /// <summary>
        /// Parses the thread information from a break message and returns the thread that hit the break/event.
        /// Break messages are of the form "[cpuX] 0:-1:0:-1:-1".
        /// </summary>
        /// <param name="msg">Break message in the form of ""[cpuX] 0:-1:0:-1:-1"</param>
        private LNodeThread _GetLNodeThreadFromBreakMessage(string msg)
        {
            // Splitting on both brackets and dropping empty pieces makes the text inside the first
            // brackets the first token: '[cpu3] 0:-1:0:-1:-1' yields 'cpu3' and ' 0:-1:0:-1:-1'. A
            // message without a leading bracket yields its text up to the first bracket instead,
            // and an empty message yields no tokens and a null thread.
            string[] threadsplit = msg.Split(new string[] { "[", "]" }, StringSplitOptions.RemoveEmptyEntries);
            LNodeThread thread = null;
            if (threadsplit.Length > 0)
            {
                // Only the name token is used; the colon-separated fields after it are ignored.
                thread = GetThread(threadsplit[0]);
            }
            return thread;
        }

        /// <summary>
        /// Removes any temporary breakpoints tracked for the thread and reinstalls its permanent breakpoints.
        /// </summary>
        internal void ReinstallPermanentBreakpoints(LNodeThread thread, string msg)
        {
            _log.DebugFormat("ReinstallPermanentBreakpoints(msg = '{0}') in", msg);

            // A null thread leaves the index at 0, so the temporary breakpoints of the first
            // thread in _threads are the ones released and cleared, and the jobs run against a
            // null thread.
            int iThreadIndex = 0;
            if (thread != null)
            {
                //find the index
                iThreadIndex = _threads.IndexOf(thread);
            }

            // Short-circuiting ensures the per-thread list is indexed only when the array exists
            // and has entries.
            if (_tempBreakpoints != null && _tempBreakpoints.Length > 0 && _tempBreakpoints[iThreadIndex].Count > 0)
            {
                if (_log.IsDebugEnabled)
                {
                    _log.Debug("ReinstallPermanentBreakpoints(): removing temporary breakpoints...");
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("ReinstallPermanentBreakpoints(): Temporary breakpoints being removed:{0}", Environment.NewLine);
                    foreach (Break bp in _tempBreakpoints[iThreadIndex])
                    {
                        sb.AppendFormat("  {0}{1}", bp, Environment.NewLine);
                    }
                    _log.Debug(sb);
                }

                // Each temporary breakpoint is released by name in its own job, fetching the job
                // service anew each time, so N breakpoints make N job executions.
                foreach (Break bp in _tempBreakpoints[iThreadIndex])
                {
                    IJobService jobService = ServiceBroker.GetService<IJobService>();
                    IJob job = jobService.CreateJob("RemoveTemporaryBreakpointJob");
                    IBuilderBreakManager breakBuilder = jobService.GetBuilder<IBuilderBreakManager>(job.Main);
                    breakBuilder.ReleaseBreak(bp.Name);

                    ExecuteJobNoData(job, thread);
                    _log.Debug("ReinstallPermanentBreakpoints(): Temporary breakpoints removed");
                }
                // The list is cleared only after every release job has run; if one throws, the
                // list keeps all its entries, including those already released.
                _tempBreakpoints[iThreadIndex].Clear();
            }

            //reinstated the hidden breakpoints
            if (thread != null)
            {
                // Permanent breakpoints are restored only after the temporary ones are gone, and
                // only for a real thread, since the restore looks the thread up in _threads.
                RestorePermanentBreakpoints(thread);
            }
            _log.Debug("ReinstallPermanentBreakpoints() out");
        }

        /// <summary>
        /// Reinstall permanent breakpoints that were removed when halting.
        /// </summary>
        /// <remarks>
        /// Updates _hiddenBreakpoints.
        /// </remarks>
        internal void RestorePermanentBreakpoints(LNodeThread thread)
        {
            _log.DebugFormat("RestorePermanentBreakpoints(thread = '{0}') in", thread);

            // The thread's position in _threads selects its hidden-breakpoint list, which
            // _HidePermanentBreakpointsOnThread filled.
            int iThreadIndex = _threads.IndexOf(thread);

            if (_hiddenBreakpoints != null && _hiddenBreakpoints.Length > 0 && _hiddenBreakpoints[iThreadIndex].Count > 0)
            {
                if (_log.IsDebugEnabled)
                {
                    _log.Debug("RestorePermanentBreakpoints(): restoring permanent breakpoints...");
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("RestorePermanentBreakpoints(): Permanent breakpoints being restored:{0}", Environment.NewLine);
                    foreach (Break bp in _hiddenBreakpoints[iThreadIndex])
                    {
                        sb.AppendFormat("  {0}{1}", bp, Environment.NewLine);
                    }
                    _log.Debug(sb);
                }

                // Each saved Break object is requested again whole, not by name, one job per
                // breakpoint, so its recorded settings are reused.
                foreach (Break bp in _hiddenBreakpoints[iThreadIndex])
                {
                    IJobService jobService = ServiceBroker.GetService<IJobService>();
                    IJob job = jobService.CreateJob("_ReinstallPermanentBreakpointsJob");
                    IBuilderBreakManager breakBuilder = jobService.GetBuilder<IBuilderBreakManager>(job.Main);
                    breakBuilder.RequestBreak(bp);
                    ExecuteJobNoData(job, thread);
                }
                // Clearing afterwards means a second restore does nothing until the breakpoints
                // are hidden again.
                _hiddenBreakpoints[iThreadIndex].Clear();
            }
            _log.Debug("RestorePermanentBreakpoints() out");
        }

        /// <summary>
        /// Removes permanent breakpoints from HW and tracks them.
        /// </summary>
        /// <remarks>
        /// Updates _hiddenBreakpoints.
        /// If thread is null, all enabled threads in the Global Context will be hidden.
        /// </remarks>
        internal void HidePermanentBreakpoints(LNodeThread thread)
        {
            _log.DebugFormat("HidePermanentBreakpoints(thread = '{0}') in", (thread == null) ? "<null>" : thread.Name);
            if (thread != null)
            {
                _HidePermanentBreakpointsOnThread(thread);
            }
            else
            {
                //remove permanent breakpoints on all enabled threads in the Global Context
                foreach (LNodeThread lnt in GetGlobalContextThreads())
                {
                    // Disabled threads keep their breakpoints installed, and their hidden lists
                    // are left untouched.
                    if (lnt.Enabled)
                    {
                        _HidePermanentBreakpointsOnThread(lnt);
                    }
                }
            }
            _log.Debug("HidePermanentBreakpoints() out");
        }

        /// <summary>
        /// Hide permanent breakpoints on a thread. internal method, no range checking on thread object.
        /// </summary>
        /// <param name="thread"></param>
        private void _HidePermanentBreakpointsOnThread(LNodeThread thread)
        {
            _log.DebugFormat("_HidePermanentBreakpointsOnThread(thread = '{0}') in", thread.Name);
            // The thread's own break manager supplies the breaks that are currently installed for
            // it.
            IServiceBreakManager breakMgrService = thread.GetService<IServiceBreakManager>();
            List<Break> currentBreaks = breakMgrService.CurrentBreakList;
            int nThreadIndex = 0;
            //find the index
            nThreadIndex = _threads.IndexOf(thread);
            // Clearing first drops any entries left from an earlier hide that were never restored,
            // so those breaks will not be reinstalled later.
            _hiddenBreakpoints[nThreadIndex].Clear();
            //get hardware breakpoints
            List<Break> hardwareBreaks = new List<Break>();
            foreach (Break b in currentBreaks)
            {
                // The exact-type test accepts only HardwareBreak itself, not types derived from
                // it, and only enabled breaks; null entries and other kinds of break stay
                // installed.
                if (b != null && b.GetType() == typeof(HardwareBreak) && b.Enabled)
                {
                    hardwareBreaks.Add(b);
                }
            }

            if (hardwareBreaks.Count > 0)
            {
                if (_log.IsDebugEnabled)
                {
                    _log.Debug("_HidePermanentBreakpointsOnThread(): removing permanent breakpoints...");
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("_HidePermanentBreakpointsOnThread(): Permanent breakpoints to be removed:{0}", Environment.NewLine);
                    foreach (Break bp in hardwareBreaks)
                    {
                        sb.AppendFormat("  {0}{1}", bp, Environment.NewLine);
                    }
                    _log.Debug(sb);
                }

                // All releases go into a single job that runs once against the thread, unlike the
                // restore path, which runs one job per break.
                IJobService jobService = ServiceBroker.GetService<IJobService>();
                {
                    IJob job = jobService.CreateJob("RemoveBreakpointJob");
                    {
                        IBuilderBreakManager breakBuilder = jobService.GetBuilder<IBuilderBreakManager>(job.Main);
                        foreach (Break bp in hardwareBreaks)
                        {
                            breakBuilder.ReleaseBreak(bp.Name);
                        }

                        ExecuteJobNoData(job, thread);

                        _log.Debug("_HidePermanentBreakpointsOnThread(): permanent breakpoints removed.");
                        // The breaks are recorded as hidden only after the job runs; if execution
                        // throws, the list stays empty and nothing is restored for this thread.
                        _hiddenBreakpoints[nThreadIndex].AddRange(hardwareBreaks);
                    }
                }
            }
            _log.Debug("_HidePermanentBreakpointsOnThread() out");
        }

        /// <summary>
        /// Save a temporary breakpoint.  Tracks the breakpoint so that it can be reinstalled
        ///   when needed.  Doesn't actually interact with HW or install the break, only
        ///   keeps a reference to it for tracking purposes.
        /// </summary>
        /// <param name="breakpoint">The breakpoint to install</param>
        internal void SaveTemporaryBreakpoint(Break breakpoint, LNodeThread thread)
        {
            _log.DebugFormat("SaveTemporaryBreakpoint(breakpoint = '{0}', thread = '{1}') in",
                             breakpoint, (thread == null) ? "<null>" : thread.Name);

            // Without a thread nothing is recorded. With one, the break is appended to that
            // thread's temporary list without checking for duplicates, and
            // ReinstallPermanentBreakpoints later releases and clears that list.
            if (thread != null)
            {
                _tempBreakpoints[_threads.IndexOf(thread)].Add(breakpoint);
            }
            _log.Debug("SaveTemporaryBreakpoint() out");
        }

        /// <summary>
        /// Gets the operating mode of the device.
        /// </summary>
        /// <param name="device">The LNode for the device.</param>
        /// <returns>The operating mode of the logical node.</returns>
        internal EOperatingMode GetOperatingMode(LNode device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            IJobService jobService = ServiceBroker.GetService<IJobService>();
            IJob job = jobService.CreateJob("OperatingMode");
            IBuilderExecutionControl executionControlBuilder = jobService.GetBuilder<IBuilderExecutionControl>(job.Main);
            // The builder only adds the query step; nothing reaches the target until ExecuteJob
            // runs the job against the device.
            executionControlBuilder.GetOperatingMode();
            IStateAccess data = ExecuteJob(job, device);
            // The job's state holds the result under the key OperatingMode. It is read as a 32-bit
            // number and cast to the enum, with no check that the value names a defined member.
            return (EOperatingMode)data.Read("OperatingMode").ToUInt32();
        }

        private void _GetNodesByLegacyDeviceID(Dictionary<UInt32, LNode> nodes, LNode root)
        {
            // Clearing first makes the dictionary reflect only this tree, not entries from an
            // earlier call.
            nodes.Clear();
            _GetNodesByLegacyDeviceIDRecursive(nodes, root);
        }

        private void _GetNodesByLegacyDeviceIDRecursive(Dictionary<UInt32, LNode> nodes, LNode root)
        {
            if (root != null)
            {
                if (root.LegacyDID.HasValue)
                {
                    // Assigning through the indexer lets a later node with the same legacy ID
                    // replace an earlier one. The walk visits a parent before its children, depth
                    // first, so the last node reached in that order wins.
                    nodes[root.LegacyDID.Value] = root;
                }
                // A node without a legacy ID is not stored, but its children are still searched.
                if (root.Children != null)
                {
                    foreach (LNode node in root.Children)
                    {
                        _GetNodesByLegacyDeviceIDRecursive(nodes, node);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the corresponding PNodeDomain from a domain name.
        /// </summary>
        /// <param name="domainName">The domain name</param>
        /// <returns>The PNodeDomain</returns>
        private PNodeDomain _GetPNodeDomain(string domainName)
        {
            // Only enabled domains are searched. The first domain whose name matches exactly, with
            // case counted, is returned, or null when none matches.
            List<PNodeDomain> allPnodeDomains = SupportControl.GetPhysicalDeviceTree().FindDescendants<PNodeDomain>(EEnabledType.EnabledOnly);
            PNodeDomain result = null;

            foreach (PNodeDomain pdomain in allPnodeDomains)
            {
                if (pdomain.Name == domainName)
                {
                    result = pdomain;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Gets the corresponding LNodeDomain from a domain name.
        /// </summary>
        /// <param name="domainName">The domain name</param>
        /// <returns>The LNodeDomain</returns>
        private LNodeDomain _GetLNodeDomain(string domainName)
        {
            // The same search as _GetPNodeDomain, but over the logical device tree.
            List<LNodeDomain> allLnodeDomains = SupportControl.GetLogicalDeviceTree().FindDescendants<LNodeDomain>(EEnabledType.EnabledOnly);
            LNodeDomain result = null;

            foreach (LNodeDomain ldomain in allLnodeDomains)
            {
                if (ldomain.Name == domainName)
                {
                    result = ldomain;
                    break;
                }
            }
            return result;
        }

    }
}
