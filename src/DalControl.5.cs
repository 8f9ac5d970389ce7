/*
 * Reads debugger control variables by name and formats their values as text, and applies
 * redirection and init breaks to threads. The global formatter tests the variable's name against a
 * long chain of string comparisons; most branches loop over the global context threads and write
 * one "[thread] value" line per thread, while the rest read a single service property, a field, or
 * the first thread only. The core-group formatter handles a few names itself and hands every other
 * name to the global formatter. Break setup always follows the same pattern: create a job, record
 * a request or a release through the job's break-manager builder, then run the job on the thread.
 * The generic, per-thread and global setup methods check how many values were given and then reach
 * the typed overloads one thread at a time.
 */
using Intel.DAL.Builders;
using Intel.DAL.Services.BreakManager;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.CommandsLibrary.Private.DalAccess;
using Intel.DAL.Services.DfxHooks;
using Intel.DAL.Services.ExecutionControl;
using Intel.DAL.Services.ExecutionControl.Common;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.MemAddr;
using Intel.DAL.Services.SoftwareDebug;
using Intel.DAL.Services.SoftwareDebug.Common;
using Intel.DAL.Services.TargetTopology;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    public partial class DalControl : MarshalByRefObject, IServiceCommandsLibrary, ICmdLibControl, ICommandSets
    {
        /// <summary>
        /// Formats a global control gariable's output, based on its variable name.
        /// </summary>
        /// <param name="varName">The control variable's name.</param>
        /// <returns>Formatted variable value</returns>
        protected virtual string _GetControlVariableFormattedGlobal(string varName)
        {
            // Any branch that does not assign a value, and any name that matches no branch, leaves
            // this as the empty string, and that is what the method returns.
            string result = string.Empty;
            // Every branch below compares against the definition's Name rather than against
            // varName, so the branch taken depends on the name the definition holds.
            // string.Compare with no options is case-sensitive.
            ControlVariableDefinition controlVariableDef = _GetControlVariableDefinition(varName);
            // The thread set may be empty. Branches that read one thread go through "first" and
            // skip their work when it is null, returning an empty string.
            IEnumerable<LNodeThread> threads = GetGlobalContextThreads();
            LNodeThread first = null;
            // Only the first thread is kept here. Branches that report a single value (cip,
            // globalpath, releaseallthreadswhilestepping, the turbo flag, fastmemoryreadenable)
            // read it from this thread alone.
            if (threads.Count() > 0)
            {
                first = threads.ElementAt(0);
            }
            if (string.Compare(controlVariableDef.Name, "asmmode") == 0)
            {
                StringBuilder buffer = new StringBuilder();
                // Each thread writes one line in the form "[name] mode" and ends it with
                // Environment.NewLine. With no threads the result is empty.
                foreach (LNodeThread thread in threads)
                {
                    string modeString = _GetAsmModeFormatted(thread);
                    buffer.AppendFormat("[{0}] {1}{2}", thread.Name, modeString, Environment.NewLine);
                }
                result = buffer.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "breakall") == 0)
            {
                // breakall is read from the break manager of the logical device tree, not from any
                // thread, so it yields one value for the whole target.
                IServiceBreakManager bm = SupportControl.GetLogicalDeviceTree().GetService<IServiceBreakManager>();
                EBreakAll action = EBreakAll.None;
                // The control variable name is translated to a break name through
                // _ControlVariableToBreakName. The value stays None unless that break is active;
                // if it is active, the value comes from the break's BreakAllVal.
                if (bm.IsBreakActive(_ControlVariableToBreakName[controlVariableDef.Name]))
                {
                    action = (bm.GetBreakByName(_ControlVariableToBreakName[controlVariableDef.Name]) as BreakAllBreak).BreakAllVal;
                }
                result = action.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "brkstatus") == 0)
            {
                StringBuilder buffer = new StringBuilder();
                foreach (LNodeThread thread in threads)
                {
                    // Each thread gets the "breakreason" minimum state level before its own break
                    // manager's LastBreakReason is read. The call comes ahead of the read within
                    // every loop pass.
                    _SetMinStateLevelCurrent(thread, "breakreason");
                    IServiceBreakManager bm = thread.GetService<IServiceBreakManager>();
                    // result is used only as a per-thread temporary here and is overwritten once
                    // the loop ends. Lines in this branch end with "\n", not Environment.NewLine.
                    result = FormatBreakCauseCode(bm.LastBreakReason.BreakCode, bm.LastBreakReason.BreakCause);
                    buffer.AppendFormat("[{0}] {1}\n", thread.Name, result);
                }
                result = buffer.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "cause") == 0)
            {
                StringBuilder buffer = new StringBuilder();
                foreach (LNodeThread thread in threads)
                {
                    _SetMinStateLevelCurrent(thread, "breakreason");
                    IServiceBreakManager bm = thread.GetService<IServiceBreakManager>();
                    // Unlike brkstatus, this writes LastBreakReason through its own string
                    // formatting instead of FormatBreakCauseCode.
                    buffer.AppendFormat("[{0}] {1}\n", thread.Name, bm.LastBreakReason);
                }
                result = buffer.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "cip") == 0)
            {
                // Only the first thread's execution address is used. An empty thread set, or a
                // null address, gives "<UNKNOWN>".
                TargAddr execAddr = (first != null) ? GetExecutionAddress(first) : null;
                if (execAddr != null)
                {
                    result = execAddr.ToString();
                }
                else
                {
                    result = "<UNKNOWN>";
                }
            }
            else if (string.Compare(controlVariableDef.Name, "coregroups") == 0)
            {
                // The core group names are joined with a bare comma: the names "a" and "b" give
                // "a,b".
                result = string.Join(",", this.CoreGroupsControlVariable.ToArray());
            }
            else if (string.Compare(controlVariableDef.Name, "coregroupsactive") == 0)
            {
                result = _GetCoreGroupsActiveString();
            }
            else if (string.Compare(controlVariableDef.Name, "etrace") == 0)
            {
                StringBuilder buffer = new StringBuilder();
                foreach (LNodeThread thread in threads)
                {
                    // The trace type comes from each thread's RunControl.ETrace DFX hook and is
                    // shown as its alias.
                    TraceType type = this._GetEtraceFromDfxHooks(thread);
                    buffer.AppendFormat("[{0}] {1}{2}", thread.Name, ControlVariableHelpers._GetTraceTypeAliasByType(type), Environment.NewLine);
                }
                result = buffer.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "globalpath") == 0)
            {
                if (first != null)
                {
                    // The result stays empty when there is no thread, no ISourceCode service, or
                    // no global path.
                    ISourceCode sourceCodeService = first.GetService<ISourceCode>();
                    if (sourceCodeService != null && sourceCodeService.GlobalPath != null)
                    {
                        result = sourceCodeService.GlobalPath.Clone() as string;
                    }
                }
            }
            else if (string.Compare(controlVariableDef.Name, "spath") == 0)
            {
                // spath, like isenabled below, has no global form; asking for it globally throws
                // CommandsErrorException.
                throw new CommandsErrorException(string.Format("The control variable {0} operates on a thread", controlVariableDef.Name));
            }
            else if (string.Compare(controlVariableDef.Name, "stepintoexception") == 0)
            {
                // These three helpers receive the whole thread set and build the text themselves.
                result = this._GetEnableStepIntoExceptionGlobal(threads);
            }
            else if (string.Compare(controlVariableDef.Name, "releaseallthreadswhilestepping") == 0)
            {
                if (first != null)
                {
                    // Only the first thread's break manager setting is reported. With no threads
                    // the result is empty.
                    result = this._GetBreakManagerReleaseAllThreadsWhileStepping(first);
                }
            }
            else if (string.Compare(controlVariableDef.Name, "keepprobemoderedirectionset") == 0)
            {
                result = this._GetEnableRedirectionSetBitGlobal(threads);
            }
            else if (string.Compare(controlVariableDef.Name, "keepprobemoderedirectioncleared") == 0)
            {
                result = this._GetEnableRedirectionClearedBitGlobal(threads);
            }
            else if (string.Compare(controlVariableDef.Name, "keepturbodisandfreezeiafrequserdefined") == 0)
            {
                if (first != null)
                {
                    // Read from the first thread's execution control service only.
                    result = first.GetService<IServiceExecutionControl>().KeepTurboDisandFreezeIAFreqUserDefined.ToString();
                }
            }
            else if (string.Compare(controlVariableDef.Name, "initbreak") == 0)
            {
                StringBuilder buffer = new StringBuilder();
                foreach (LNodeThread thread in threads)
                {
                    string modeString = _GetBreakActionAsAlias(controlVariableDef.Name, thread);
                    // The format puts a space before the newline, so each line ends in "value "
                    // followed by the newline, unlike the asmmode lines.
                    buffer.AppendFormat("[{0}] {1} {2}", thread.Name, modeString, Environment.NewLine);
                }
                result = buffer.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "isrunning") == 0)
            {
                // The three execution-state variables share one helper and differ only in the
                // state they test for.
                result = _FormattedAllThreadsInState(threads, EExecutionState.Running);
            }
            else if (string.Compare(controlVariableDef.Name, "ishalted") == 0)
            {
                result = _FormattedAllThreadsInState(threads, EExecutionState.Halted);
            }
            else if (string.Compare(controlVariableDef.Name, "isstopped") == 0)
            {
                result = _FormattedAllThreadsInState(threads, EExecutionState.Stopped);
            }
            else if (string.Compare(controlVariableDef.Name, "isenabled") == 0)
            {
                throw new CommandsErrorException(string.Format("The control variable {0} operates on a thread", controlVariableDef.Name));
            }
            else if (string.Compare(controlVariableDef.Name, "minstates") == 0)
            {
                // GetThreadOutput takes each per-thread getter as a method group and applies it to
                // the thread set.
                result = ControlVariableHelpers.GetThreadOutput(threads, _GetMinStates);
            }
            else if (string.Compare(controlVariableDef.Name, "minstatelevel") == 0)
            {
                result = ControlVariableHelpers.GetThreadOutput(threads, _GetMinStateLevel);
            }
            else if (string.Compare(controlVariableDef.Name, "savestateondemand") == 0)
            {
                result = ControlVariableHelpers.GetThreadOutput(threads, _GetSaveStateOnDemand);
            }
            else if (string.Compare(controlVariableDef.Name, "minstatelevelcurrent") == 0)
            {
                result = ControlVariableHelpers.GetThreadOutput(threads, _GetMinStateLevelCurrent);
            }
            else if (string.Compare(controlVariableDef.Name, "num_activeprocessors") == 0)
            {
                // num_activeprocessors counts only enabled threads, while num_processors fetches
                // the global thread set again and counts all of it.
                result = GetGlobalContextEnabledThreads().Length.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "num_processors") == 0)
            {
                result = GetGlobalContextThreads().Length.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "num_devices") == 0)
            {
                // Counts all devices, whatever their bus type.
                result = _devices.Count.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "num_i2c_devices") == 0 ||
                     string.Compare(controlVariableDef.Name, "num_jtag_devices") == 0 ||
                     string.Compare(controlVariableDef.Name, "num_obs_devices") == 0)
            {
                // One branch serves three names. Each device is tested against all three
                // conditions, but only the condition for the requested name can match. For devices
                // JTAG, JTAG, I2C, num_jtag_devices gives "2". The bus type is compared exactly,
                // case included.
                ulong count = 0;
                foreach (Device dev in _devices)
                {
                    if (string.Compare(controlVariableDef.Name, "num_i2c_devices") == 0 && dev.bustype == "I2C")
                    {
                        ++count;
                    }
                    if (string.Compare(controlVariableDef.Name, "num_jtag_devices") == 0 && dev.bustype == "JTAG")
                    {
                        ++count;
                    }
                    if (string.Compare(controlVariableDef.Name, "num_obs_devices") == 0 && dev.bustype == "OBS")
                    {
                        ++count;
                    }
                }
                result = count.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "debugprotect") == 0 ||
                string.Compare(controlVariableDef.Name, "machinecheckbreak") == 0 ||
                string.Compare(controlVariableDef.Name, "shutdownbreak") == 0 ||
                string.Compare(controlVariableDef.Name, "smmentrybreak") == 0 ||
                string.Compare(controlVariableDef.Name, "smmexitbreak") == 0 ||
                string.Compare(controlVariableDef.Name, "vmclearbreak") == 0 ||
                string.Compare(controlVariableDef.Name, "drprotect") == 0 ||
                string.Compare(controlVariableDef.Name, "enableoxmdebug") == 0)
            {
                StringBuilder buffer = new StringBuilder();
                foreach (LNodeThread thread in threads)
                {
                    IServiceBreakManager bm = thread.GetService<IServiceBreakManager>();
                    // Each of these eight names maps to its own break name. Each thread reports
                    // "True" or "False" depending on whether that break is active in its break
                    // manager.
                    buffer.AppendFormat("[{0}] {1}{2}", thread.Name, bm.IsBreakActive(_ControlVariableToBreakName[controlVariableDef.Name]) ? "True" : "False", Environment.NewLine);
                }
                result = buffer.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "boundaryscanvalidate") == 0)
            {
                // The boundary-scan, manual-scan and shift-verify flags come from helpers and are
                // printed as True or False.
                result = _IsBoundaryScanValidate().ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "manualscans") == 0)
            {
                result = _IsManualScansEnabled().ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "shiftverify") == 0)
            {
                result = _IsShiftVerifyEnabled().ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "itpversion") == 0)
            {
                // itpversion gives the product version as an integer, while version below gives
                // the version text with a "DAL Version " prefix.
                result = _GetDalProductVersionAsInteger().ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "version") == 0)
            {
                result = "DAL Version " + _GetDALProductVersion();
            }
            else if (string.Compare(controlVariableDef.Name, "devicetreeindicator") == 0)
            {
                result = _devicetreeChangeIndicator.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "resetbreak") == 0)
            {
                StringBuilder buffer = new StringBuilder();

                // If there are no threads but uncores exist, one unlabelled line is taken from the
                // first uncore. If there are neither threads nor uncores, the result is empty.
                if(!threads.Any() && _uncores.Any())
                {
                    string modeString = _GetBreakActionAsAlias(controlVariableDef.Name, _uncores[0]);
                    buffer.AppendFormat("{0} {1}", modeString, Environment.NewLine);
                }

                foreach (LNodeThread thread in threads)
                {
                    string modeString = _GetBreakActionAsAlias(controlVariableDef.Name, thread);
                    // The hardware ID comes from the debug port found as an ancestor of the
                    // thread's Jtag node.
                    uint hardwareID = thread.Jtag.FindAncestor<PNodeDebugPort>().HardwareID;
                    // {2,-8} left-aligns the ID in eight characters, so ID 123456 prints as
                    // "123456" followed by two spaces before the closing parenthesis.
                    buffer.AppendFormat("[{0}] {1} (hardware ID: {2,-8}){3}",
                                        thread.Name,
                                        modeString,
                                        hardwareID,
                                        Environment.NewLine);
                }
                result = buffer.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "targpower") == 0)
            {
                IServiceTargetTopology serviceTargetTopology = ServiceBroker.GetService<IServiceTargetTopology>();

                // pwrGood starts true and is ANDed with the PwrGood pin of every debug port. With
                // no ports it stays "True"; with two ports where one pin is deasserted it becomes
                // "False". &= does not short-circuit, so every port is queried.
                bool pwrGood = true;
                foreach (PNodeDebugPort port in this._debugPorts)
                {
                    pwrGood &= serviceTargetTopology.QueryPinAsserted(port, "PwrGood");
                }
                result = pwrGood.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "reconfiginprogress") == 0)
            {
                // The reconfig flag and forcereconfigtimeout come from fields of this class; the
                // timeouts and retry counts below are read live from the target topology service
                // each time.
                result = this._reconfigInProgress.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "reconfigwaittime") == 0)
            {
                result = ServiceBroker.GetService<IServiceTargetTopology>().ReconfigOnPowerWaitTime.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "reconfigtimeout") == 0)
            {
                result = ServiceBroker.GetService<IServiceTargetTopology>().ReconfigTimeout.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "forcereconfigtimeout") == 0)
            {
                result = this._forcereconfigTimeout.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "halttimeout") == 0)
            {
                result = ServiceBroker.GetService<IServiceTargetTopology>().HaltTimeout.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "jobexecutiontimeout") == 0)
            {
                result = ServiceBroker.GetService<IServiceTargetTopology>().JobExecutionTimeout.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "num_halt_retries") == 0)
            {
                result = ServiceBroker.GetService<IServiceTargetTopology>().NumHaltRetries.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "num_devicediscovery_attempts") == 0)
            {
                result = ServiceBroker.GetService<IServiceTargetTopology>().NumDeviceDiscoveryAttempts.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "resettaponhaltfailure") == 0)
            {
                result = ServiceBroker.GetService<IServiceTargetTopology>().ResetTapOnHaltFailure.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "disabletargetpowercheckforjtagscans") == 0)
            {
                result = ServiceBroker.GetService<IServiceTargetTopology>().DisableTargetPowerCheckForJtagScans.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "disabletapstatuspollforprdyafterpir") == 0)
            {
                result = ServiceBroker.GetService<IServiceTargetTopology>().DisableTapStatusPollForPrdyAfterPir.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "postpackagewakeupwaittime") == 0)
            {
                result = ServiceBroker.GetService<IServiceTargetTopology>().PostPackageWakeupWaitTime.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "usemode") == 0)
            {
                StringBuilder buffer = new StringBuilder();
                foreach (LNodeThread thread in threads)
                {
                    // Each thread's UseMode instruction type is printed as its assembly mode
                    // alias.
                    AsmDasm.EInstrType mode = thread.GetService<IServiceExecutionControl>().UseMode;
                    string useMode = ControlVariableHelpers._GetAsmModeAliasByType(mode);
                    buffer.AppendFormat("[{0}] {1}{2}", thread.Name, useMode, Environment.NewLine);
                }
                result = buffer.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "vmlaunchbreak") == 0)
            {
                // Works like the eight-break group above, except the break name is looked up once,
                // before the loop.
                string breakName = _ControlVariableToBreakName[controlVariableDef.Name];
                StringBuilder buffer = new StringBuilder();
                foreach (LNodeThread thread in threads)
                {
                    IServiceBreakManager bm = thread.GetService<IServiceBreakManager>();
                    buffer.AppendFormat("[{0}] {1}{2}", thread.Name, bm.IsBreakActive(breakName) ? "True" : "False", Environment.NewLine);
                }
                result = buffer.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "vmexitbreak") == 0)
            {
                string breakName = _ControlVariableToBreakName[controlVariableDef.Name];
                StringBuilder buffer = new StringBuilder();
                foreach (LNodeThread thread in threads)
                {
                    // The redirect break value is a bitmask, which the helper turns back into a
                    // vmexit expression for display.
                    ulong bitmask = _GetRedirectBreakValue(thread, breakName);
                    buffer.AppendFormat("[{0}] {1}{2}", thread.Name, ControlVariableHelpers._GetVmExitExpressionForValue(bitmask), Environment.NewLine);
                }
                result = buffer.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "enterpmmethod") == 0)
            {
                StringBuilder buffer = new StringBuilder();
                foreach (LNodeThread thread in threads)
                {
                    // Each thread's PM enter method is printed as its alias.
                    EPMEnterMethod method = thread.GetService<IServiceExecutionControl>().PMEnterMethod;
                    buffer.AppendFormat("[{0}] {1}{2}", thread.Name, ControlVariableHelpers._GetEnterPMModeAliasByType(method), Environment.NewLine);
                }
                result = buffer.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "internalresetbreak") == 0)
            {
                StringBuilder buffer = new StringBuilder();
                foreach (LNodeThread thread in threads)
                {
                    // Same line format as initbreak, trailing space before the newline included.
                    string modeString = _GetBreakActionAsAlias(controlVariableDef.Name, thread);
                    buffer.AppendFormat("[{0}] {1} {2}", thread.Name, modeString, Environment.NewLine);
                }
                result = buffer.ToString();
            }
            else if (string.Compare(controlVariableDef.Name, "fastmemoryreadenable") == 0)
            {
                if (first != null)
                {
                    // Read from the first thread's memory address service. With no threads the
                    // result is empty.
                    result = first.GetService<IServiceMemAddr>().FastReadMemoryEn.ToString();
                }
            }

            return result;
        }

        /// <summary>
        /// Formats a control variable for a core group: isrunning and ishalted list the group's
        /// threads as the global values list the global context; targpower reads as unformatted;
        /// any other variable formats as it does globally.
        /// </summary>
        protected virtual string _GetControlVariableFormattedCoreGroup(string varName, GNodeCoreGroup coreGroup)
        {
            ControlVariableDefinition controlVariableDef = _GetControlVariableDefinition(varName);
            // This list is used only by the isrunning and ishalted branches. isstopped is not
            // matched here, so it falls through to the global formatter and reports the global
            // context threads.
            List<LNodeThread> threads = coreGroup.FindRelatedLNodeThreads(EEnabledType.False);
            if (string.Compare(controlVariableDef.Name, "isrunning") == 0)
            {
                return _FormattedAllThreadsInState(threads, EExecutionState.Running);
            }
            if (string.Compare(controlVariableDef.Name, "ishalted") == 0)
            {
                return _FormattedAllThreadsInState(threads, EExecutionState.Halted);
            }
            if (string.Compare(controlVariableDef.Name, "targpower") == 0)
            {
                // targpower is handed to the unformatted core-group getter and is not run through
                // the global branch.
                return _GetControlVariableCoreGroup(varName, coreGroup);
            }
            return _GetControlVariableFormattedGlobal(varName);
        }

        /// <summary>
        /// Calls GetHooksByClass for RunControl, then looks up the "RunControl.ETrace" hook by its
        /// full name and converts that hook into a trace type.
        /// </summary>
        private Intel.DAL.Services.CommandsLibrary.Common.TraceType _GetEtraceFromDfxHooks(LNodeThread thread)
        {
            IServiceDfxHooks dfxHook = thread.GetService<IServiceDfxHooks>();
            dfxHook.GetHooksByClass(EClass.RunControl);
            DfxHook<Primitive> etrace = dfxHook.Find("RunControl.ETrace");
            return ControlVariableHelpers._GetTraceTypeByDfxHook(etrace);
        }

        /// <summary>
        /// Disabled threads are skipped, so for them only the in and out log lines appear. The job
        /// is named after the break type, e.g. "VmExitJob" for "VmExit". The builder records either
        /// the request or the release before ExecuteJobNoData runs the job on the thread; nothing
        /// reaches the target until that call.
        /// </summary>
        protected void _SetupRedirectionBreak(LNodeThread thread, string breakTypeName, bool enable)
        {
            _log.DebugFormat("_SetupRedirectionBreak(thread = '{0}', breakTypeName = '{1}', enable = {2}) in", thread.Name, breakTypeName, enable);
            if (thread.Enabled)
            {
                IJobService jobService = _serviceBroker.GetService<IJobService>();
                IJob bbJob = jobService.CreateJob(string.Format("{0}Job", breakTypeName));
                IBuilderBreakManager bbBreakMgr = jobService.GetBuilder<IBuilderBreakManager>(bbJob.Main);

                if (enable)
                {
                    RedirectionBreak rBreak = new RedirectionBreak(breakTypeName);
                    _log.DebugFormat("_SetupRedirectionbreak(): requesting breakType = {0}", rBreak);
                    bbBreakMgr.RequestBreak(rBreak);
                }
                else
                {
                    _log.DebugFormat("_SetupRedirectionbreak(): releasing breakType = {0}", breakTypeName);
                    bbBreakMgr.ReleaseBreak(breakTypeName);
                }
                ExecuteJobNoData(bbJob, thread);
            }
            _log.DebugFormat("_SetupRedirectionBreak(thread = '{0}', breakTypeName = '{1}', enable = {2}) out", thread.Name, breakTypeName, enable);
        }

        /// <summary>
        /// Zero means release and any other value means request, with the value stored in
        /// BreakValue: 0x10 requests the break with BreakValue 0x10, while 0 releases it by name.
        /// Disabled threads are skipped.
        /// </summary>
        protected void _SetupRedirectionBreak(LNodeThread thread, string breakTypeName, ulong breakValue)
        {
            _log.DebugFormat("_SetupRedirectionBreak(thread = '{0}', breakTypeName = '{1}', breakValue = 0x{2:x}) in", thread.Name, breakTypeName, breakValue);
            if (thread.Enabled)
            {
                IJobService jobService = _serviceBroker.GetService<IJobService>();
                IJob bbJob = jobService.CreateJob(string.Format("{0}Job", breakTypeName));
                IBuilderBreakManager bbBreakMgr = jobService.GetBuilder<IBuilderBreakManager>(bbJob.Main);
                if (breakValue != 0)
                {
                    RedirectionBreak rBreak;
                    rBreak = new RedirectionBreak(breakTypeName);
                    rBreak.BreakValue = breakValue;
                    _log.DebugFormat("_SetupRedirectionbreak(): requesting breakType = {0}", rBreak);
                    bbBreakMgr.RequestBreak(rBreak);
                }
                else
                {
                    _log.DebugFormat("_SetupRedirectionbreak(): releasing breakType = {0}", breakTypeName);
                    bbBreakMgr.ReleaseBreak(breakTypeName);
                }
                ExecuteJobNoData(bbJob, thread);
            }
            _log.DebugFormat("_SetupRedirectionBreak(thread = '{0}', breakTypeName = '{1}', breakValue = 0x{2:x}) out", thread.Name, breakTypeName, breakValue);
        }

        /// <summary>
        /// T here is the array type itself (ulong[] or bool[]). The element at index is picked out
        /// and passed to the matching typed overload. Any other array type throws
        /// CommandsErrorException. For example, a bool[] {true} with index 0 reaches the bool
        /// overload with true.
        /// </summary>
        protected void  _SetupRedirectionBreak<T>(LNodeThread thread, string breakTypeName, T breakValue, int index)
        {
            if (breakValue is ulong[])
            {
                _SetupRedirectionBreak(thread, breakTypeName, (breakValue as ulong[])[index]);
                return;
            }
            else if (breakValue is bool[])
            {
                _SetupRedirectionBreak(thread, breakTypeName, (breakValue as bool[])[index]);
                return;
            }
            throw new CommandsErrorException("Internal error - attempting to call generic _SetupRedirectionBreak with an unknown type");
        }

        /// <summary>
        /// A single value is applied to the thread. Any other count, zero included, fails the
        /// comparison against an expected count of 1 and throws the count-mismatch error.
        /// </summary>
        protected void  _SetupRedirectionBreakThread<T>(LNodeThread thread, string breakTypeName, T[] breakValues)
        {
            if (breakValues == null)
            {
                throw new ArgumentNullException("breakValues");
            }
            if (breakValues.Count() == 1)
            {
                // The whole array is passed along with index 0, so the generic dispatcher receives
                // T[] as its type argument.
                _SetupRedirectionBreak(thread, breakTypeName, breakValues, 0);
            }
            else
            {
                int numberOfThreads = 1;
                if (breakValues.Count() != numberOfThreads)
                {
                    throw new CommandsErrorException(
                        string.Format("Attempting to assign incorrect number of threads.  Expected {0} values, but was given {1}", numberOfThreads, breakValues.Count()));
                }
                throw new CommandsErrorException("Unknown internal error in _SetupRedirectionBreak.  Expected multithread CV assignment.");
            }
        }

        /// <summary>
        /// One value is sent to every thread. Otherwise the number of values must equal the number
        /// of threads, and the values are assigned in enumeration order: three threads with {1, 0,
        /// 4} request, release and request with 4. An empty array passes only when there are no
        /// threads.
        /// </summary>
        protected void _SetupRedirectionBreakGlobal<T>(IEnumerable<LNodeThread> threads, string breakTypeName, T[] breakValues)
        {
            if (breakValues == null)
            {
                throw new ArgumentNullException("breakValues");
            }
            if (breakValues.Count() == 1)
            {
                foreach (LNodeThread thread in threads)
                {
                    _SetupRedirectionBreak(thread, breakTypeName, breakValues, 0);
                }
            }
            else
            {
                int numberOfThreads = threads.Count();
                if (breakValues.Count() != numberOfThreads)
                {
                    throw new CommandsErrorException(
                        string.Format("Attempting to assign incorrect number of threads.  Expected {0} values, but was given {1}", numberOfThreads, breakValues.Count()));
                }
                int index = 0;
                foreach (LNodeThread thread in threads)
                {
                    _SetupRedirectionBreak(thread, breakTypeName, breakValues, index);
                    index++;
                }
            }
        }

        /// <summary>
        /// The alias is turned into a break action. Any action but Continue requests the init
        /// break, and Continue releases it. An unrecognized alias throws CommandsErrorException.
        /// </summary>
        private void _SetupInitBreak(LNodeThread thread, string value)
        {
            // A disabled thread is skipped before the alias is checked, so an invalid alias given
            // for a disabled thread raises no error.
            if (thread.Enabled)
            {
                IJobService jobService = ServiceBroker.GetService<IJobService>();
                IJob bbJob = jobService.CreateJob("SetInitBreakJob");
                IBuilderBreakManager bbBreakMgr = jobService.GetBuilder<IBuilderBreakManager>(bbJob.Main);
                // The break is built even for a release, but in that case only its Name is used.
                RedirectionBreak rBreak = new RedirectionBreak(_ControlVariableToBreakName["initbreak"]);
                EBreakAction? action = ControlVariableHelpers._GetResetBreakTypeByAlias(value.ToString());
                if (!action.HasValue)
                {
                    throw new CommandsErrorException(string.Format("'{0}' is not a valid option for initbreak.", value));
                }
                rBreak.Action = action.Value;
                // BreakValue is never assigned in this method, so the log shows whatever the break
                // object starts with.
                _log.DebugFormat("SetupInitBreak1 - BreakValue:" + rBreak.BreakValue);
                if (rBreak.Action != EBreakAction.Continue)
                {
                    bbBreakMgr.RequestBreak(rBreak);
                }
                else
                {
                    bbBreakMgr.ReleaseBreak(rBreak.Name);
                }
                ExecuteJobNoData(bbJob, thread);
            }
        }

        /// <summary>
        /// Only a single value is accepted. Any other count, zero included, throws the
        /// count-mismatch error with 1 as the expected count.
        /// </summary>
        private void _SetupInitBreakThread(LNodeThread thread, string[] breakValues)
        {
            _log.DebugFormat("SetupInitBreak");
            if (breakValues == null)
            {
                throw new ArgumentNullException("breakValues");
            }

            string[] values = null;
            if (breakValues.Count() == 1)
            {
                foreach (string bValue in breakValues)
                {
                    // Split() with no arguments splits on white space, and only the first token is
                    // used: "halt now" becomes "halt". Leading white space makes the first token
                    // empty, and that empty string is what gets passed on.
                    values = bValue.Split();
                }
                _SetupInitBreak(thread, values[0]);
            }
            else
            {
                int numberOfThreads = 1;
                if (breakValues.Count() != numberOfThreads)
                {
                    throw new CommandsErrorException(
                        string.Format("Attempting to assign incorrect number of threads.  Expected {0} values, but was given {1}", numberOfThreads, breakValues.Count()));
                }
                throw new CommandsErrorException("Unknown internal error in _SetupInitBreak.  Expected multithread CV assignment.");
            }
        }

        /// <summary>
        /// With one value, its first whitespace-separated token is applied to every thread.
        /// Otherwise there must be exactly one value per thread, in enumeration order.
        /// </summary>
        private void _SetupInitBreakGlobal(IEnumerable<LNodeThread> threads, string[] breakValues)
        {
            _log.DebugFormat("SetupInitBreak");
            if (breakValues == null)
            {
                throw new ArgumentNullException("breakValues");
            }
            
            string[] values = null;
            if (breakValues.Count() == 1)
            {
                foreach (string bValue in breakValues)
                {
                    values = bValue.Split();
                }
                foreach (LNodeThread thread in threads)
                {
                    _SetupInitBreak(thread, values[0]);
                }
            }
            else
            {
                int numberOfThreads = threads.Count();
                if (breakValues.Count() != numberOfThreads)
                {
                    throw new CommandsErrorException(
                        string.Format("Attempting to assign incorrect number of threads.  Expected {0} values, but was given {1}", numberOfThreads, breakValues.Count()));
                }
                int index = 0;
                foreach (LNodeThread thread in threads)
                {
                    _log.DebugFormat("Value = " + breakValues[index].Split()[0]);
                    // Each per-thread value is split again here, and only its first token reaches
                    // _SetupInitBreak, which throws on the first alias it does not recognize.
                    _SetupInitBreak(thread, breakValues[index].Split()[0]);
                    index++;
                }
            }
        }
    }
}
