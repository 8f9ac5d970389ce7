/*
 * Resolves the current value of one control variable for a single thread and returns it as a
 * string. The variable's definition is looked up first. Its name is then matched against a chain
 * of exact, case-sensitive comparisons, and each branch reads the value from one of three places:
 * the thread's own services (break manager, execution control, source code, memory address), the
 * target topology service on the service broker, or fields of the class shared with its other
 * parts, such as the device and debug port lists. A name that no branch matches returns an empty
 * string. Branches that report the last break first raise the thread's minimum state level, so the
 * break reason is loaded before it is read.
 */
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.ArchReg;
using Intel.DAL.Services.BreakManager;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.CommandsLibrary;
using Intel.DAL.Services.ExecutionControl;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.Calibration;
using Intel.DAL.Services.ExpressionEvaluator;
using Intel.DAL.Services.TargetState;
using Intel.DAL.Services.MemAddr;
using Intel.DAL.Services.TapCmdReg;
using Intel.DAL.Services.SoftwareDebug;
using Intel.DAL.Services.SoftwareDebug.Common;
using Intel.DAL.Services.PreScan;
using Intel.Composite.Interface;
using Intel.DAL.Builders;
using Intel.DAL.Builders.MemAddr;
using Intel.DAL.Services.RegBus;
using System.Collections.Generic;
using System.Linq;
using System;
using Intel.DAL.ServiceUtils.Private;
using Intel.DAL.Builders.State;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    /// <summary>
    /// This class enables reading control variables' values.
    /// </summary>
    public partial class DalControl : MarshalByRefObject, IServiceCommandsLibrary, ICmdLibControl, ICommandSets
    {
        /// <summary>
        /// Get the value of specified control variable for specified thread in current context.
        /// </summary>
        /// <param name="varName">Control variable</param>
        /// <param name="thread">thread in current context.</param>
        /// <returns>Value of the control variable</returns>
        protected virtual string _GetControlVariableThread(string varName, LNodeThread thread)
        {
            string ret = (string)String.Empty;
            // Every branch compares def.Name, not varName, so what is matched is the name on the
            // definition this lookup returns. The lookup runs before the thread is checked for
            // null.
            ControlVariableDefinition def = this._GetControlVariableDefinition(varName);

            // A null thread raises ArgumentNullException, but only after the definition lookup
            // above has already run.
            if (thread == null)
                throw new ArgumentNullException("thread");

            // Since we only handle one thread at a time for this, create a temporary list of nodes.
            List<LNodeThread> threadList = new List<LNodeThread>();
            // The one-element list lets the list-based GetThreadOutput helpers and ElementAt(0)
            // work on this single thread, and element 0 is always the thread passed in.
            threadList.Add(thread);

            if (String.Compare(def.Name, "asmmode") == 0)
            {
                ret = this._GetAsmMode(thread);
            }

            else if (String.Compare(def.Name, "breakall") == 0)
            {
                // Unlike most branches, breakall is read from the break manager of the logical
                // device tree, not the thread's own service, so its value does not depend on the
                // thread argument.
                IServiceBreakManager breakMgr = SupportControl.GetLogicalDeviceTree().GetService<IServiceBreakManager>();
                // The control variable name is translated to its break name through
                // _ControlVariableToBreakName before the break manager is asked whether that break
                // is active.
                if (breakMgr.IsBreakActive(_ControlVariableToBreakName[def.Name]))
                {
                    // The active break is taken as a BreakAllBreak and its BreakAllVal is cast to
                    // int before formatting, so a value of 3 is reported as the decimal string
                    // "3".
                    ret = ((int)(breakMgr.GetBreakByName(this._ControlVariableToBreakName[def.Name])
                        as BreakAllBreak).BreakAllVal)
                        .ToString();
                }
                else 
                { 
                    // When the break is not active, the variable reports "0" instead of a stored
                    // value.
                    ret = (0).ToString();
                }
            }
            
            else if (String.Compare(def.Name, "brkstatus") == 0)
            {
                // Raising the minimum state level to "breakreason" comes before reading
                // LastBreakReason, so the reason is loaded first. brkstatus reports only the
                // BreakCode of that reason.
                this._SetMinStateLevelCurrent(thread, "breakreason");
                ret = thread.GetService<IServiceBreakManager>().LastBreakReason.BreakCode.ToString();
            }
            else if (String.Compare(def.Name, "cause") == 0)
            {
                // cause needs the same state level as brkstatus, but returns the whole break
                // reason's string form instead of just its code.
                this._SetMinStateLevelCurrent(thread, "breakreason");
                ret = thread.GetService<IServiceBreakManager>().LastBreakReason.ToString();
            }
            else if (String.Compare(def.Name, "cip") == 0)
            {
                // GetExecutionAddress can return null. In that case the text "<UNKNOWN>" is
                // reported instead of an address.
                TargAddr cip = this.GetExecutionAddress(thread);
                // Did we get a valid address?
                if (cip != null) 
                { 
                    ret = cip.ToString(); 
                }
                else 
                { 
                    ret = "<UNKNOWN>"; 
                }
            }
            else if (String.Compare(def.Name, "etrace") == 0)
            {
                // The trace setting is read from the thread's DfX hooks and turned into its text
                // value by the shared helper.
                ret = ControlVariableHelpers._GetTraceTypeValueByType(this._GetEtraceFromDfxHooks(thread));
            }
            else if (String.Compare(def.Name, "globalpath") == 0)
            {
                // If the ISourceCode service or its GlobalPath is null, nothing is assigned and
                // the result stays the empty string.
                ISourceCode source = thread.GetService<ISourceCode>();

                if (source != null && source.GlobalPath != null)
                {
                    ret = (string)source.GlobalPath.Clone();
                }
            }
            else if (String.Compare(def.Name, "spath") == 0)
            {
                // spath follows the same rule as globalpath, reading SourcePath instead. A missing
                // service or path yields an empty string.
                ISourceCode source = thread.GetService<ISourceCode>();

                if (source != null && source.SourcePath != null)
                {
                    ret = (string)source.SourcePath.Clone();
                }
            }
            else if (String.Compare(def.Name, "stepintoexception") == 0)
            {
                // stepintoexception is delegated whole to a per-thread getter, which returns the
                // string reported here.
                ret = this._GetEnableStepIntoExceptionThread(thread);
            }
            else if (String.Compare(def.Name, "initbreak") == 0)
            {
                // initbreak turns the thread's break action for this variable name into a value
                // through _GetBreakActionAsValue; internalresetbreak below uses the same helper.
                ret = this._GetBreakActionAsValue(def.Name, thread);
            }
            else if (String.Compare(def.Name, "isrunning") == 0)
            {
                // Each of isrunning, ishalted and isstopped tests for exactly one execution state
                // and reports "1" or "0".
                ret = (thread.GetService<IServiceExecutionControl>().ExecutionState == EExecutionState.Running) ? "1" : "0";
            }
            else if (String.Compare(def.Name, "ishalted") == 0)
            {
                ret = (thread.GetService<IServiceExecutionControl>().ExecutionState == EExecutionState.Halted) ? "1" : "0";
            }
            else if (String.Compare(def.Name, "isstopped") == 0)
            {
                ret = (thread.GetService<IServiceExecutionControl>().ExecutionState == EExecutionState.Stopped) ? "1" : "0";
            }
            else if (String.Compare(def.Name, "isenabled") == 0)
            {
                // This test is the reverse of the others. Every state except Disabled reports "1".
                ret = (thread.GetService<IServiceExecutionControl>().ExecutionState == EExecutionState.Disabled) ? "0" : "1";
            }
            else if (String.Compare(def.Name, "minstates") == 0)
            {
                // These four variables go through GetThreadOutput with the single-thread list and
                // a per-thread getter, so formatting matches the multi-thread case.
                ret = ControlVariableHelpers.GetThreadOutput(threadList, _GetMinStates);
            }
            else if (String.Compare(def.Name, "minstatelevel") == 0)
            {
                ret = ControlVariableHelpers.GetThreadOutput(threadList, _GetMinStateLevel);
            }
            else if (String.Compare(def.Name, "savestateondemand") == 0)
            {
                ret = ControlVariableHelpers.GetThreadOutput(threadList, _GetSaveStateOnDemand);
            }
            else if (String.Compare(def.Name, "minstatelevelcurrent") == 0)
            {
                ret = ControlVariableHelpers.GetThreadOutput(threadList, _GetMinStateLevelCurrent);
            }
            else if (String.Compare(def.Name, "num_activeprocessors") == 0)
            {
                // Both processor counts come from the global context, not from the thread passed
                // in. num_activeprocessors counts only the enabled threads.
                ret = (this.GetGlobalContextEnabledThreads().Length.ToString());
            }
            else if (String.Compare(def.Name, "num_processors") == 0)
            {
                ret = (this.GetGlobalContextThreads().Length.ToString());
            }
            else if (String.Compare(def.Name, "num_devices") == 0)
            {
                // num_devices is the size of the shared device list.
                ret = (this._devices.Count.ToString());
            }
            else if (String.Compare(def.Name, "num_i2c_devices") == 0 || String.Compare(def.Name, "num_jtag_devices") == 0 || String.Compare(def.Name, "num_obs_devices") == 0)
            {
                // The counter starts at 0. Each device whose bustype equals the bus named by the
                // variable adds one. For example, with devices JTAG, JTAG and I2C,
                // num_jtag_devices reports "2" and num_obs_devices reports "0".
                UInt64 numBusType = 0;
                foreach (Device device in this._devices)
                {
                    if (String.Compare(def.Name, "num_i2c_devices") == 0 && device.bustype == "I2C")
                        numBusType++;
                    if (String.Compare(def.Name, "num_jtag_devices") == 0 && device.bustype == "JTAG")
                        numBusType++;
                    if (String.Compare(def.Name, "num_obs_devices") == 0 && device.bustype == "OBS")
                        numBusType++;
                }
                ret = (numBusType.ToString());
            }
            else if (String.Compare(def.Name, "debugprotect") == 0 || String.Compare(def.Name, "machinecheckbreak") == 0 ||
                    String.Compare(def.Name, "shutdownbreak") == 0 || String.Compare(def.Name, "smmentrybreak") == 0 ||
                    String.Compare(def.Name, "smmexitbreak") == 0 || String.Compare(def.Name, "vmclearbreak") == 0 ||
                    String.Compare(def.Name, "drprotect") == 0 ||
                    String.Compare(def.Name, "enableoxmdebug") == 0)
            {
                // All eight variables in this branch share one rule. Each maps to its break name
                // and reports "1" if that break is active in the thread's break manager, else "0".
                ret = thread.GetService<IServiceBreakManager>().IsBreakActive(_ControlVariableToBreakName[def.Name]) ? "1" : "0";
            }
            else if (String.Compare(def.Name, "boundaryscanvalidate") == 0)
            {
                // These three flags are formatted with bool.ToString, so they report "True" or
                // "False" rather than the "1"/"0" used by the break flags.
                ret = this._IsBoundaryScanValidate().ToString();
            }
            else if (String.Compare(def.Name, "manualscans") == 0)
            {
                ret = this._IsManualScansEnabled().ToString();
            }
            else if (String.Compare(def.Name, "shiftverify") == 0)
            {
                ret = this._IsShiftVerifyEnabled().ToString();
            }
            else if (String.Compare(def.Name, "itpversion") == 0)
            {
                // itpversion gives the product version as an unsigned integer, while version below
                // returns the version string as it comes.
                UInt64 version = this._GetDalProductVersionAsInteger();
                ret = version.ToString();
            }
            else if (String.Compare(def.Name, "version") == 0)
            {
                ret = this._GetDALProductVersion();
            }
            else if (String.Compare(def.Name, "devicetreeindicator") == 0)
            {
                // Reports the current value of the shared device tree change indicator field.
                ret = this._devicetreeChangeIndicator.ToString();
            }
            else if (String.Compare(def.Name, "releaseallthreadswhilestepping") == 0)
            {
                // ElementAt(0) is the thread argument itself, because the list holds only that
                // thread.
                ret = this._GetBreakManagerReleaseAllThreadsWhileStepping(threadList.ElementAt(0));
            }
            else if (String.Compare(def.Name, "keepprobemoderedirectionset") == 0)
            {
                // The set and cleared redirection settings are read through two separate
                // per-thread getters.
                ret = this._GetEnableRedirectionSetBitThread(thread);
            }
            else if (String.Compare(def.Name, "keepprobemoderedirectioncleared") == 0)
            {
                ret = this._GetEnableRedirectionClearedBitThread(thread);
            }
            else if (String.Compare(def.Name, "keepturbodisandfreezeiafrequserdefined") == 0)
            {
                // This is a boolean on the thread's execution control, so it is reported as "True"
                // or "False".
                ret = (thread.GetService<IServiceExecutionControl>().KeepTurboDisandFreezeIAFreqUserDefined).ToString();
            }
            else if (String.Compare(def.Name, "resetbreak") == 0)
            {
                // resetbreak uses its own helper, _GetResetBreakActionAsValue, not the one shared
                // by initbreak and internalresetbreak.
                ret = this._GetResetBreakActionAsValue(def.Name, thread);
            }
            else if (String.Compare(def.Name, "targpower") == 0)
            {
                IServiceTargetTopology tgtTopology = this.ServiceBroker.GetService<IServiceTargetTopology>();
                bool pwrGood = true;
                // pwrGood starts true and is ANDed with the PwrGood pin of every debug port. With
                // no ports it stays "True", and one port without the pin asserted makes it
                // "False".
                foreach(PNodeDebugPort port in this._debugPorts)
                {
                    pwrGood &= tgtTopology.QueryPinAsserted(port, "PwrGood");
                }
                ret = pwrGood.ToString();
            }
            else if (String.Compare(def.Name, "reconfiginprogress") == 0)
            {
                // reconfiginprogress and forcereconfigtimeout are read from fields of this class,
                // while the other timeout values come from the topology service.
                ret = this._reconfigInProgress.ToString();
            }
            else if (String.Compare(def.Name, "reconfigwaittime") == 0)
            {
                // The topology settings from here on come from the service broker's
                // IServiceTargetTopology and are global, so the thread argument does not affect
                // them.
                ret = this.ServiceBroker.GetService<IServiceTargetTopology>().ReconfigOnPowerWaitTime.ToString();
            }
            else if (String.Compare(def.Name, "reconfigtimeout") == 0)
            {
                ret = this.ServiceBroker.GetService<IServiceTargetTopology>().ReconfigTimeout.ToString();
            }
            else if (String.Compare(def.Name, "forcereconfigtimeout") == 0)
            {
                ret = this._forcereconfigTimeout.ToString();
            }
            else if (String.Compare(def.Name, "halttimeout") == 0)
            {
                ret = this.ServiceBroker.GetService<IServiceTargetTopology>().HaltTimeout.ToString();
            }
            else if (String.Compare(def.Name, "jobexecutiontimeout") == 0)
            {
                ret = this.ServiceBroker.GetService<IServiceTargetTopology>().JobExecutionTimeout.ToString();
            }
            else if (String.Compare(def.Name, "num_halt_retries") == 0)
            {
                ret = this.ServiceBroker.GetService<IServiceTargetTopology>().NumHaltRetries.ToString();
            }
            else if (String.Compare(def.Name, "num_devicediscovery_attempts") == 0)
            {
                ret = this.ServiceBroker.GetService<IServiceTargetTopology>().NumDeviceDiscoveryAttempts.ToString();
            }
            else if (String.Compare(def.Name, "resettaponhaltfailure") == 0)
            {
                ret = this.ServiceBroker.GetService<IServiceTargetTopology>().ResetTapOnHaltFailure.ToString();
            }
            else if (String.Compare(def.Name, "disabletargetpowercheckforjtagscans") == 0)
            {
                ret = this.ServiceBroker.GetService<IServiceTargetTopology>().DisableTargetPowerCheckForJtagScans.ToString();
            }
            else if (String.Compare(def.Name, "disabletapstatuspollforprdyafterpir") == 0)
            {
                ret = this.ServiceBroker.GetService<IServiceTargetTopology>().DisableTapStatusPollForPrdyAfterPir.ToString();
            }
            else if (String.Compare(def.Name, "postpackagewakeupwaittime") == 0)
            {
                ret = this.ServiceBroker.GetService<IServiceTargetTopology>().PostPackageWakeupWaitTime.ToString();
            }
            else if (String.Compare(def.Name, "usemode") == 0)
            {
                // usemode is formatted with the same helper that formats assembly modes, applied
                // to the execution control's UseMode.
                ret = ControlVariableHelpers._GetAsmModeValueByType(thread.GetService<IServiceExecutionControl>().UseMode);
            }
            else if (String.Compare(def.Name, "vmlaunchbreak") == 0)
            {
                // vmlaunchbreak reports whether its mapped break is active as "1" or "0".
                string breakName = this._ControlVariableToBreakName[def.Name];
                ret = (thread.GetService<IServiceBreakManager>().IsBreakActive(breakName)) ? "1" : "0";
            }
            else if (String.Compare(def.Name, "vmexitbreak") == 0)
            {
                // vmexitbreak uses the same name mapping as vmlaunchbreak, but reports
                // _GetRedirectBreakValue for that break instead of just whether it is active.
                string breakName = this._ControlVariableToBreakName[def.Name];
                ret = (this._GetRedirectBreakValue(thread, breakName)).ToString();
            }
            else if (String.Compare(def.Name, "enterpmmethod") == 0)
            {
                // The thread's protected-mode entry method is turned into its text form by the
                // shared helper.
                ret = ControlVariableHelpers._GetEnterPMModeValueByType(thread.GetService<IServiceExecutionControl>().PMEnterMethod);
            }
            else if (String.Compare(def.Name, "internalresetbreak") == 0)
            {
                ret = this._GetBreakActionAsValue(def.Name, thread);
            }
            else if (String.Compare(def.Name, "fastmemoryreadenable") == 0)
            {
                // The fast memory read flag comes from the thread's memory address service and is
                // reported as "True" or "False".
                ret = thread.GetService<IServiceMemAddr>().FastReadMemoryEn.ToString();
            }
            // Any name not matched above leaves ret at String.Empty, so the caller receives an
            // empty string rather than an error.
            return ret;
        }
    }
}
