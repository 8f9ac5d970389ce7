/*
 * Reads control variables of a debug session and renders each one as text. The global reader looks
 * up the variable's definition and gathers the global context's threads, then picks a branch by
 * the definition's name. Per-thread values become one "[thread] value" line each. Session-wide
 * values come from the break manager, the target topology service, the device, uncore and
 * debug-port lists, or plain fields of this class. The core-group reader answers three names from
 * the group's own threads and cores and hands every other name to the global reader, while the
 * public formatted entry point routes by node type to thread, core-group or global formatting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;
using Intel.DAL.Builders;
using Intel.DAL.Builders.ArchReg;
using Intel.DAL.Builders.BreakManager;
using Intel.DAL.Builders.ExecutionControl;
using Intel.DAL.Builders.I2C;
using Intel.DAL.Builders.Jtag;
using Intel.DAL.Builders.MemAddr;
using Intel.DAL.Builders.PodHooks;
using Intel.DAL.Builders.ProbeReg;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.AsmDasm;
using Intel.DAL.Services.BreakManager;
using Intel.DAL.Services.Calibration;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.CommandsLibrary.Private.DalAccess;
using Intel.DAL.Services.ExecutionControl;
using Intel.DAL.Services.ExpressionEvaluator;
using Intel.DAL.Services.RegBus;
using Intel.DAL.Services.RunControlManager;
using Intel.DAL.Services.SoftwareDebug;
using Intel.DAL.Services.TargetState;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.TapCmdReg;
using ProbeMode = Intel.DAL.Builders.ProbeReg.ProbeMode;
using CommandsError = Intel.DAL.Services.CommandsLibrary.Common.CommandsErrorException;
using Intel.DAL.Services.PreScan;
using Intel.DAL.Builders.PreScan;
using Intel.DAL.Builders.DfxHooks;
using Intel.DAL.Services.DfxHooks;
using Intel.DAL.Services.SoftwareDebug.Common;
using Intel.DAL.ServiceUtils.Private;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    /// <summary>
    /// Dal Command Content - assortment of command methods and static variables
    /// </summary>
    public partial class DalControl : MarshalByRefObject, IServiceCommandsLibrary, ICmdLibControl, ICommandSets
    {
        /// <summary>
        /// Gets a named Control Variable (CV)'s string value for output purposes
        /// </summary>
        /// <param name="varName">The variable name</param>
        /// <returns>the string CV value</returns>
        protected virtual string _GetControlVariableGlobal(string varName)
        {
            // The result starts empty and stays empty for a name that matches no branch. It also
            // stays empty for globalpath, releaseallthreadswhilestepping,
            // keepturbodisandfreezeiafrequserdefined and fastmemoryreadenable when there is no
            // thread to read from.
            string rs = string.Empty;

            // Every branch below tests the Name of the definition returned here, not varName
            // itself. string.Compare with two arguments is case-sensitive, so only an exact match
            // with the lower-case literals selects a branch.
            var cv = _GetControlVariableDefinition(varName);

            // The global context covers every thread; thread holds the first one only so that
            // single-valued CVs (cip, globalpath, releaseallthreadswhilestepping,
            // keepturbodisandfreezeiafrequserdefined, fastmemoryreadenable) can read it. It stays
            // null when the context has no threads.
            IEnumerable<LNodeThread> threads = GetGlobalContextThreads();
            LNodeThread thread = null;
            if (threads.Count() > 0)
            {
                thread = threads.ElementAt(0);
            }

            // asmmode prints one line per thread with the mode _GetAsmMode reports, each ended by
            // Environment.NewLine; with no threads the text is empty.
            if(string.Compare(cv.Name, "asmmode") == 0)
            {
                StringBuilder resultSet = new StringBuilder();
                
                foreach (LNodeThread t in threads)
                {
                    string asmModeValue = _GetAsmMode(t);
                    resultSet.AppendFormat("[{0}] {1}{2}",
                                               t.Name,
                                               asmModeValue,
                                               Environment.NewLine);
                }

                rs = resultSet.ToString();
            }           
            else if (string.Compare(cv.Name, "breakall") == 0)
            {
                var serviceBreakManager = ((Node)SupportControl.GetLogicalDeviceTree()).GetService<IServiceBreakManager>();
                // breakall is read once, from the break manager of the logical device tree root,
                // rather than per thread. When the mapped break is active, its BreakAllVal is cast
                // to int and printed in decimal; otherwise the text is "0".
                if (serviceBreakManager.IsBreakActive(_ControlVariableToBreakName[cv.Name]))
                {
                    rs = ((int)(serviceBreakManager.GetBreakByName(_ControlVariableToBreakName[cv.Name]) as BreakAllBreak).BreakAllVal).ToString();
                }
                else
                {
                    rs = 0.ToString();
                }
            }
            else if (string.Compare(cv.Name, "brkstatus") == 0)
            {
                StringBuilder resultSet = new StringBuilder();

                // This CV sets the last breakreason minstate on each thread before checking the break status.
                foreach (LNodeThread t in threads)
                {
                    _SetMinStateLevelCurrent(t, "breakreason");
                    var serviceBreakManager = t.GetService<IServiceBreakManager>();
                    // rs holds each thread's formatted code only for the moment and is replaced by
                    // the combined text after the loop. Lines here end in "\n" rather than
                    // Environment.NewLine.
                    rs = FormatBreakCauseCode(serviceBreakManager.LastBreakReason.BreakCode, serviceBreakManager.LastBreakReason.BreakCause);
                    resultSet.AppendFormat("[{0}] {1}\n",
                                           t.Name,
                                           rs);
                }

                rs = resultSet.ToString();

            }
            else if (string.Compare(cv.Name, "cause") == 0)
            {
                StringBuilder resultSet = new StringBuilder();
                foreach (LNodeThread t in threads)
                {
                    // cause takes the same breakreason minstate step as brkstatus. It then prints
                    // the LastBreakReason object through its ToString, instead of the code and
                    // cause pair formatted by FormatBreakCauseCode.
                    _SetMinStateLevelCurrent(t, "breakreason");                    
                    var serviceBreakManager = t.GetService<IServiceBreakManager>();
                    resultSet.AppendFormat("[{0}] {1}\n",
                                           t.Name,
                                           serviceBreakManager.LastBreakReason);
                }

                rs = resultSet.ToString();
            }
            else if (string.Compare(cv.Name, "cip") == 0)
            {
                // cip uses the execution address of the first thread only; with no thread, or a
                // null address, the text is "<UNKNOWN>".
                TargAddr cip = (thread != null) ? GetExecutionAddress(thread) : null;
                if (cip != null)
                {
                    rs = cip.ToString();
                }
                else
                {
                    rs = "<UNKNOWN>";
                }
            }
            else if (string.Compare(cv.Name, "coregroups") == 0)
            {
                // coregroups joins the stored entries with commas, so entries A and B give "A,B",
                // and an empty collection gives an empty string.
                rs = string.Join(",", CoreGroupsControlVariable.ToArray());
            }
            else if (string.Compare(cv.Name, "coregroupsactive") == 0)
            {
                rs = _GetCoreGroupsActiveString();
            }
            else if (string.Compare(cv.Name, "etrace") == 0)
            {
                StringBuilder resultSet = new StringBuilder();
                foreach (LNodeThread t in threads)
                {
                    // etrace fetches each thread's trace type through the DfxHooks path and prints
                    // its textual name from ControlVariableHelpers.
                    var cp = _GetEtraceFromDfxHooks(t);
                    resultSet.AppendFormat("[{0}] {1}{2}",
                                               t.Name,
                                               ControlVariableHelpers._GetTraceTypeValueByType(cp),
                                               Environment.NewLine);
                }

                rs = resultSet.ToString();
            }
            else if (string.Compare(cv.Name, "globalpath") == 0)
            {
                if (thread != null)
                {
                    // globalpath comes from the first thread's ISourceCode service; a missing
                    // service or a null GlobalPath leaves the result empty.
                    var sw = thread.GetService<ISourceCode>();
                    if ((sw != null) && (sw.GlobalPath != null))
                    {
                        rs = sw.GlobalPath.Clone() as String;
                    }
                }
            }
            else if (string.Compare(cv.Name, "spath") == 0)
            {
                // spath and isenabled only have a per-thread meaning, so a global read raises
                // CommandsError instead of returning text.
                throw new CommandsError(string.Format("The control variable {0} operates on a thread", cv.Name));
            }
            else if (string.Compare(cv.Name, "stepintoexception") == 0)
            {
                // stepintoexception, keepprobemoderedirectionset and
                // keepprobemoderedirectioncleared are summarized by helpers that receive the whole
                // thread sequence and build the text themselves.
                rs = _GetEnableStepIntoExceptionGlobal(threads);
            }
            else if (string.Compare(cv.Name, "initbreak") == 0)
            {
                var resultSet = new StringBuilder();

                foreach (LNodeThread t in threads)
                {
                    // initbreak and internalresetbreak print each thread's break action from
                    // _GetBreakActionAsValue, and their format puts a space before the newline.
                    var val = _GetBreakActionAsValue(cv.Name, t);
                    resultSet.AppendFormat("[{0}] {1} {2}",
                                                   t.Name,
                                                   val,
                                                   Environment.NewLine);
                }

                rs = resultSet.ToString();
            }
            else if (string.Compare(cv.Name, "isrunning") == 0)
            {
                // isrunning, ishalted and isstopped print "1" or "0" from _AllThreadsInState over
                // the global threads. This differs from the "True" or "False" that bool.ToString
                // produces in several branches below.
                rs = _AllThreadsInState(threads, EExecutionState.Running) ? "1" : "0";
            }
            else if (string.Compare(cv.Name, "ishalted") == 0)
            {
                rs = _AllThreadsInState(threads, EExecutionState.Halted) ? "1" : "0";
            }
            else if (string.Compare(cv.Name, "isstopped") == 0)
            {
                rs = _AllThreadsInState(threads, EExecutionState.Stopped) ? "1" : "0";
            }
            else if (string.Compare(cv.Name, "isenabled") == 0)
            {
                throw new CommandsError(string.Format("The control variable {0} operates on a thread", cv.Name));
            }
            else if (string.Compare(cv.Name, "minstates") == 0)
            {
                // minstates, minstatelevel, savestateondemand and minstatelevelcurrent pass a
                // per-thread getter delegate to ControlVariableHelpers.GetThreadOutput, which
                // assembles the combined text.
                rs = ControlVariableHelpers.GetThreadOutput(threads, new ControlVariableHelpers.GetValueFromThread(_GetMinStates));
            }
            else if (string.Compare(cv.Name, "minstatelevel") == 0)
            {
                rs = ControlVariableHelpers.GetThreadOutput(threads, new ControlVariableHelpers.GetValueFromThread(_GetMinStateLevel));
            }
            else if (string.Compare(cv.Name, "savestateondemand") == 0)
            {
                rs = ControlVariableHelpers.GetThreadOutput(threads, new ControlVariableHelpers.GetValueFromThread(_GetSaveStateOnDemand));
            }
            else if (string.Compare(cv.Name, "minstatelevelcurrent") == 0)
            {
                rs = ControlVariableHelpers.GetThreadOutput(threads, new ControlVariableHelpers.GetValueFromThread(_GetMinStateLevelCurrent));
            }
            else if (string.Compare(cv.Name, "num_activeprocessors") == 0)
            {
                // num_activeprocessors counts only the enabled threads of the global context,
                // while num_processors counts all of them by querying the context again.
                rs = GetGlobalContextEnabledThreads().Length.ToString();
            }
            else if (string.Compare(cv.Name, "num_processors") == 0)
            {
                rs = GetGlobalContextThreads().Length.ToString();
            }
            else if (string.Compare(cv.Name, "num_devices") == 0)
            {
                // num_devices counts every entry of _devices, whatever its bus type.
                rs = _devices.Count.ToString();
            }
            else if (string.Compare(cv.Name, "num_i2c_devices") == 0 || string.Compare(cv.Name, "num_jtag_devices") == 0 || string.Compare(cv.Name, "num_obs_devices") == 0)
            {
                // One counter serves all three bus counts. For a given name only its own test can
                // succeed, so each device adds at most one. With devices of bustype JTAG, JTAG and
                // I2C, num_jtag_devices gives "2" and num_obs_devices gives "0". The bus type
                // match is exact and case-sensitive.
                ulong numTargets = 0;

                foreach (var device in _devices)
                {
                    if (string.Compare(cv.Name, "num_i2c_devices") == 0 && device.bustype == "I2C")
                    {
                        ++numTargets;
                    }

                    if (string.Compare(cv.Name, "num_jtag_devices") == 0 && device.bustype == "JTAG")
                    {
                        ++numTargets;
                    }

                    if (string.Compare(cv.Name, "num_obs_devices") == 0 && device.bustype == "OBS")
                    {
                        ++numTargets;
                    }
                }

                rs = numTargets.ToString();

            }
            else if (string.Compare(cv.Name, "debugprotect") == 0 ||
                     string.Compare(cv.Name, "machinecheckbreak") == 0 ||
                     string.Compare(cv.Name, "shutdownbreak") == 0 ||
                     string.Compare(cv.Name, "smmentrybreak") == 0 ||
                     string.Compare(cv.Name, "smmexitbreak") == 0 ||
                     string.Compare(cv.Name, "vmclearbreak") == 0 ||
                     string.Compare(cv.Name, "drprotect") == 0 ||
                     string.Compare(cv.Name, "enableoxmdebug") == 0)
            {
                // These break-enable variables map to break names through
                // _ControlVariableToBreakName. Each thread prints "1" when its own break manager
                // reports that break active, and "0" otherwise.
                StringBuilder resultSet = new StringBuilder();
                foreach (LNodeThread t in threads)
                {
                    var serviceBreakManager = t.GetService<IServiceBreakManager>();
                    resultSet.AppendFormat("[{0}] {1}{2}",
                                                   t.Name,
                                                   serviceBreakManager.IsBreakActive(_ControlVariableToBreakName[cv.Name]) ? "1" : "0",
                                                   Environment.NewLine);
                }

                rs = resultSet.ToString();
            }
            else if (string.Compare(cv.Name, "boundaryscanvalidate") == 0)
            {
                // boundaryscanvalidate, manualscans and shiftverify print a bool through ToString,
                // so their text is "True" or "False".
                rs = _IsBoundaryScanValidate().ToString();
            }
            else if (string.Compare(cv.Name, "manualscans") == 0)
            {
                rs = _IsManualScansEnabled().ToString();
            }
            else if (string.Compare(cv.Name, "shiftverify") == 0)
            {
                rs = _IsShiftVerifyEnabled().ToString();
            }
            else if (string.Compare(cv.Name, "itpversion") == 0)
            {
                // itpversion is the product version as an integer, while version is the product
                // version string from _GetDALProductVersion.
                rs = _GetDalProductVersionAsInteger().ToString();
            }
            else if (string.Compare(cv.Name, "version") == 0)
            {
                rs = _GetDALProductVersion();
            }
            else if (string.Compare(cv.Name, "devicetreeindicator") == 0)
            {
                // devicetreeindicator prints the current value of the _devicetreeChangeIndicator
                // field through ToString.
                rs = _devicetreeChangeIndicator.ToString();
            }
            else if (string.Compare(cv.Name, "releaseallthreadswhilestepping") == 0)
            {
                // Reads the setting from the first thread only; with no threads it stays empty.
                if (thread != null)
                {
                    rs = _GetBreakManagerReleaseAllThreadsWhileStepping(thread);
                }
            }
            else if (string.Compare(cv.Name, "keepprobemoderedirectionset") == 0)
            {
                rs = _GetEnableRedirectionSetBitGlobal(threads);
            }
            else if (string.Compare(cv.Name, "keepprobemoderedirectioncleared") == 0)
            {
                rs = _GetEnableRedirectionClearedBitGlobal(threads);
            }
            else if (string.Compare(cv.Name, "keepturbodisandfreezeiafrequserdefined") == 0)
            {
                if (thread != null)
                {
                    // This setting is read from the execution control service of the first thread
                    // only.
                    rs = thread.GetService<IServiceExecutionControl>().KeepTurboDisandFreezeIAFreqUserDefined.ToString();
                }
            }
            else if (string.Compare(cv.Name, "resetbreak") == 0)
            {
                StringBuilder resultSet = new StringBuilder();

                // resetbreak reports on the threads when any exist and falls back to the uncores
                // when there are none. It raises CommandsError when both lists are empty.
                List<LNode> getNodes = new List<LNode>();
                if (threads.Count() > 0)
                {
                    foreach (var t in threads)
                    {
                        getNodes.Add(t as LNode);
                    }
                }
                else if (_uncores.Count > 0)
                {
                    foreach (var uncore in _uncores)
                    {
                        getNodes.Add(uncore as LNode);
                    }
                }
                else
                    throw new CommandsError("No devices(enabled) found in the device list to retrieve this break information.");
                foreach (var node in getNodes)                
                {
                    string val = (string.Compare(cv.Name, "resetbreak") == 0) ? _GetBreakActionAsValue(cv.Name, node) : _GetResetBreakActionAsValue(cv.Name, node) ;
                    // The hardware ID comes from the nearest PNodeDebugPort ancestor of the node's
                    // Jtag node.
                    uint hardwareID = node.Jtag.FindAncestor<PNodeDebugPort>().HardwareID;                    
                    // The ID prints as eight lower-case hex digits after "0x", so 0x1A2B appears
                    // as "0x00001a2b", followed by the node's name and break action.
                    resultSet.AppendFormat("[{0}] {1} (hardware ID: "+"0x{2,-8:x8}){3}",
                                                   node.Name,
                                                   val,hardwareID,
                                                   Environment.NewLine);
                }

                rs = resultSet.ToString();
            }
            else if (string.Compare(cv.Name, "targpower") == 0)
            {
                var ss = ServiceBroker.GetService<IServiceTargetTopology>();
                // targpower starts at true and ANDs in the PwrGood pin state of each debug port,
                // so one port without PwrGood makes the result "False". With no debug ports the
                // result stays "True".
                bool targPwr = true;

                foreach (var debugPort in _debugPorts)
                {
                    targPwr &= ss.QueryPinAsserted(debugPort, "PwrGood");                    
                }

                rs = targPwr.ToString();
            }
            else if (string.Compare(cv.Name, "reconfiginprogress") == 0)
            {
                // reconfiginprogress and forcereconfigtimeout come from fields of this class. The
                // reconfig, halt, timeout, retry and check settings below are read from the target
                // topology service on each call and printed through ToString.
                rs = _reconfigInProgress.ToString();
            }
            else if (String.Compare(cv.Name, "reconfigwaittime") == 0)
            {
                rs = ServiceBroker.GetService<IServiceTargetTopology>().ReconfigOnPowerWaitTime.ToString();
            }
            else if (String.Compare(cv.Name, "reconfigtimeout") == 0)
            {
                rs = ServiceBroker.GetService<IServiceTargetTopology>().ReconfigTimeout.ToString();
            }
            else if (String.Compare(cv.Name, "forcereconfigtimeout") == 0)
            {
                rs = _forcereconfigTimeout.ToString();
            }
            else if (String.Compare(cv.Name, "halttimeout") == 0)
            {
                rs = ServiceBroker.GetService<IServiceTargetTopology>().HaltTimeout.ToString();
            }
            else if (String.Compare(cv.Name, "jobexecutiontimeout") == 0)
            {
                rs = ServiceBroker.GetService<IServiceTargetTopology>().JobExecutionTimeout.ToString();
            }
            else if (String.Compare(cv.Name, "num_halt_retries") == 0)
            {
                rs = ServiceBroker.GetService<IServiceTargetTopology>().NumHaltRetries.ToString();
            }
            else if (String.Compare(cv.Name, "num_devicediscovery_attempts") == 0)
            {
                rs = ServiceBroker.GetService<IServiceTargetTopology>().NumDeviceDiscoveryAttempts.ToString();
            }
            else if (String.Compare(cv.Name, "resettaponhaltfailure") == 0)
            {
                rs = ServiceBroker.GetService<IServiceTargetTopology>().ResetTapOnHaltFailure.ToString();
            }
            else if (String.Compare(cv.Name, "disabletargetpowercheckforjtagscans") == 0)
            {
                rs = ServiceBroker.GetService<IServiceTargetTopology>().DisableTargetPowerCheckForJtagScans.ToString();
            }
            else if (String.Compare(cv.Name, "disabletapstatuspollforprdyafterpir") == 0)
            {
                rs = ServiceBroker.GetService<IServiceTargetTopology>().DisableTapStatusPollForPrdyAfterPir.ToString();
            }
            else if (String.Compare(cv.Name, "postpackagewakeupwaittime") == 0)
            {
                rs = ServiceBroker.GetService<IServiceTargetTopology>().PostPackageWakeupWaitTime.ToString();
            }
            else if (string.Compare(cv.Name, "usemode") == 0)
            {
                StringBuilder resultSet = new StringBuilder();
                foreach (LNodeThread t in threads)
                {
                    // usemode converts each thread's execution-control UseMode to text with the
                    // same helper used for assembly mode values.
                    var cp = ControlVariableHelpers._GetAsmModeValueByType(t.GetService<IServiceExecutionControl>().UseMode);
                    resultSet.AppendFormat("[{0}] {1}{2}",
                                               t.Name,
                                               cp,
                                               Environment.NewLine);

                }

                rs = resultSet.ToString();
            }
            else if (string.Compare(cv.Name, "vmlaunchbreak") == 0)
            {
                // vmlaunchbreak resolves its break name once before the loop. Like the
                // break-enable group above, it prints "1" or "0" per thread.
                string breakName = _ControlVariableToBreakName[cv.Name];
                StringBuilder resultSet = new StringBuilder();
                foreach (LNodeThread t in threads)
                {
                    var serviceBreakManager = t.GetService<IServiceBreakManager>();
                    resultSet.AppendFormat("[{0}] {1}{2}",
                                                   t.Name,
                                                   serviceBreakManager.IsBreakActive(breakName) ? "1" : "0",
                                                   Environment.NewLine);
                }

                rs = resultSet.ToString();
            }
            else if (string.Compare(cv.Name, "vmexitbreak") == 0)
            {
                string breakName = _ControlVariableToBreakName[cv.Name];
                StringBuilder resultSet = new StringBuilder();
                foreach (LNodeThread t in threads)
                {
                    // vmexitbreak prints each thread's redirect break value instead of an on/off
                    // flag. The x16 format gives sixteen lower-case hex digits, so a value of 5
                    // shows as "0x0000000000000005".
                    var breakValue = _GetRedirectBreakValue(t, breakName);
                    resultSet.AppendFormat("[{0}] 0x{1:x16}{2}",
                                                   t.Name,
                                                   breakValue,
                                                   Environment.NewLine);
                }

                rs = resultSet.ToString();
            }
            else if (string.Compare(cv.Name, "enterpmmethod") == 0)
            {
                var resultSet = new StringBuilder();
                foreach (LNodeThread t in threads)
                {
                    // enterpmmethod takes each thread's PMEnterMethod from the execution control
                    // service and prints its name from ControlVariableHelpers.
                    var pmResetMethodValue = t.GetService<IServiceExecutionControl>().PMEnterMethod;
                    resultSet.AppendFormat("[{0}] {1}{2}",
                                                   t.Name,
                                                   ControlVariableHelpers._GetEnterPMModeValueByType(pmResetMethodValue),
                                                   Environment.NewLine);
                }
                rs = resultSet.ToString();
            }
            else if (string.Compare(cv.Name, "internalresetbreak") == 0)
            {
                var resultSet = new StringBuilder();

                foreach (LNodeThread t in threads)
                {
                    var val = _GetBreakActionAsValue(cv.Name, t);
                    resultSet.AppendFormat("[{0}] {1} {2}",
                                                   t.Name,
                                                   val,
                                                   Environment.NewLine);
                }

                rs = resultSet.ToString();
            }
            else if (string.Compare(cv.Name, "fastmemoryreadenable") == 0)
            {
                if (thread != null)
                {
                    // fastmemoryreadenable reads FastReadMemoryEn from the memory address service
                    // of the first thread, printed through ToString.
                    rs = thread.GetService<Intel.DAL.Services.MemAddr.IServiceMemAddr>().FastReadMemoryEn.ToString();
                }
            }

            return rs;
        }

        /// <summary>
        /// Gets a control variable for a core group: isrunning and ishalted cover the group's
        /// threads as the global values cover the global context, targpower the JTAG chains of
        /// the group's cores; any other variable reads as it does globally.
        /// </summary>
        protected virtual string _GetControlVariableCoreGroup(string varName, GNodeCoreGroup coreGroup)
        {
            var cv = _GetControlVariableDefinition(varName);
            // The group's threads come from FindRelatedLNodeThreads with EEnabledType.False.
            // isstopped is not handled here, so it reads over the global context instead.
            List<LNodeThread> threads = coreGroup.FindRelatedLNodeThreads(EEnabledType.False);
            if (string.Compare(cv.Name, "isrunning") == 0)
            {
                return _AllThreadsInState(threads, EExecutionState.Running) ? "1" : "0";
            }
            if (string.Compare(cv.Name, "ishalted") == 0)
            {
                return _AllThreadsInState(threads, EExecutionState.Halted) ? "1" : "0";
            }
            if (string.Compare(cv.Name, "targpower") == 0)
            {
                // The group result is printed as bool text, "True" or "False", matching the format
                // of the global targpower value.
                return _IsPwrGoodAssertedOnCoreGroup(coreGroup).ToString();
            }
            // Any other name, including per-thread ones such as cip or brkstatus, is answered for
            // the whole global context, not just this group.
            return _GetControlVariableGlobal(varName);
        }

        /// <summary>
        /// Gets a named Control Variable (CV)'s string value for output purposes specific to a given node.
        /// </summary>
        /// <param name="varName">The variable name</param>
        /// <param name="node">the node</param>
        /// <returns>the string CV value</returns>
        public virtual string GetControlVariableFormatted(string varName, Node node)
        {
            // A null or empty name fails fast with ArgumentException before any node test runs.
            if (String.IsNullOrEmpty(varName))
            {
                throw new ArgumentException("varName is null or empty");
            }

            // Both casts yield null for a node of another type or for a null node, which then
            // falls through to the global form.
            var threadNode = node as LNodeThread;
            var coreGroup = node as GNodeCoreGroup;

            // A thread node is checked first, so thread-specific formatting takes precedence.
            if (threadNode != null)
            {
                return (this._GetControlVariableFormattedThread(varName, threadNode));
            }
            else if (coreGroup != null)
            {
                return (this._GetControlVariableFormattedCoreGroup(varName, coreGroup));
            }

            // Reached for any node that is neither a thread nor a core group, including null.
            return (this._GetControlVariableFormattedGlobal(varName));

        }
    }
}
