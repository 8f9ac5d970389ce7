/*
 * Turns one control variable, for one thread, into the text shown to the user. The method looks up
 * the variable's definition and matches its name against an if/else chain of case-sensitive
 * compares. Each branch reads its value from one of three places: services on the thread's own
 * node, services from the device tree root or ServiceBroker, or fields of DalControl such as
 * _devices, _debugPorts and the reconfig settings. Several variables ignore the thread and report
 * global or topology-wide state. The break-reason branches raise the thread's state level before
 * they read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.DAL.Builders;
using Intel.DAL.Services.BreakManager;
using Intel.DAL.Services.CommandsLibrary.Private.DalAccess;
using Intel.DAL.Services.ExecutionControl;
using Intel.DAL.Services.SoftwareDebug;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.MemAddr;
using Intel.Composite.Interface;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    public partial class DalControl : MarshalByRefObject, IServiceCommandsLibrary, Common.ICmdLibControl, ICommandSets
    {
        /// <summary>
        /// Branches match on ctrlVarDef.Name, the name held by the definition, not on the raw
        /// varName argument. A name that matches no branch falls through and yields the empty
        /// string.
        /// </summary>
        protected virtual string _GetControlVariableFormattedThread(string varName, LNodeThread thread)
        {
            // Stays empty when no branch matches, and also for globalpath or spath when the
            // ISourceCode service or its path is null.
            string retval = string.Empty;
            Common.ControlVariableDefinition ctrlVarDef = _GetControlVariableDefinition(varName);

            if (thread == null)
            {
                // This check runs after the definition lookup, so the lookup is done even when
                // thread is null.
                throw new ArgumentNullException("thread");
            }
            // The single thread is wrapped in a list for helpers that take a collection, such as
            // GetThreadOutput and the releaseallthreadswhilestepping branch.
            List<LNodeThread> threads = new List<LNodeThread>();
            threads.Add(thread);
            /*
             * asmmode=[-threadid] predicted|spec|real
             */
            if (string.Compare(ctrlVarDef.Name, "asmmode") == 0)
            {
                retval = _GetAsmModeFormatted(thread);
            }
                /*
             * breakall=[-threadid]  <boolean>
             */
            else if (string.Compare(ctrlVarDef.Name, "breakall") == 0)
            {
                // The break manager comes from the root of the logical device tree, not from the
                // thread's node. The result is therefore the same for every thread passed in.
                IServiceBreakManager breakManager = ((Node)SupportControl.GetLogicalDeviceTree()).GetService<IServiceBreakManager>();
                // Stays None when the break is not active, as in the global form.
                EBreakAll breakAllVal = EBreakAll.None;
                if (breakManager.IsBreakActive(_ControlVariableToBreakName[ctrlVarDef.Name]))
                {
                    // The active break registered under the mapped name is read as a
                    // BreakAllBreak, and its BreakAllVal becomes the reported value.
                    breakAllVal = (breakManager.GetBreakByName(_ControlVariableToBreakName[ctrlVarDef.Name]) as BreakAllBreak).BreakAllVal;
                }
                // Enum ToString gives the member name, so an inactive break prints "None".
                retval = breakAllVal.ToString();

            }
                /* brkstatus             current core0 break     [core1 break [core2 break [core3 break]]]
                 *  cause                last core break cause   [core1 cause [core2 cause [core3 cause]]]
                 *  cip                  core0 CIP               [core1 CIP [core2 CIP [core3 CIP]]]
                 *  etrace               core0 trace setting     [core1 trace setting [core2 trace setting [core3 trace setting]]]
                 *  globalpath
                 *  spath
                 */
            else if (string.Compare(ctrlVarDef.Name, "brkstatus") == 0)
            {
                // The thread's current minimum state level is set to "breakreason" before
                // LastBreakReason is read. The cause branch follows the same order.
                _SetMinStateLevelCurrent(thread, "breakreason");
                IServiceBreakManager breakMgr = ((Node)thread).GetService<IServiceBreakManager>();
                // Reports the break code and cause through FormatBreakCauseCode. The cause branch
                // below prints the raw reason object instead.
                retval = FormatBreakCauseCode(breakMgr.LastBreakReason.BreakCode, breakMgr.LastBreakReason.BreakCause);
            }
                /*
             *  cause                last core break cause   [core1 cause [core2 cause [core3 cause]]]
             */
            else if (string.Compare(ctrlVarDef.Name, "cause") == 0)
            {
                _SetMinStateLevelCurrent(thread, "breakreason");
                // Uses LastBreakReason's own ToString, so the format is whatever that type
                // produces rather than FormatBreakCauseCode's.
                retval = ((Node)thread).GetService<IServiceBreakManager>().LastBreakReason.ToString();
            }
            else if (string.Compare(ctrlVarDef.Name, "cip") == 0)
            {
                // GetExecutionAddress may return null, for example when no address can be read.
                // That case is handled below.
                TargAddr targAddress = GetExecutionAddress(thread);
                if (targAddress == null)
                {
                    // A missing execution address is shown as the literal "<UNKNOWN>", not as an
                    // empty string.
                    retval = "<UNKNOWN>";
                }
                else
                {
                    retval = targAddress.ToString();  
                }
            }
            else if (string.Compare(ctrlVarDef.Name, "etrace") == 0)
            {
                // The trace type comes from the thread's DFX hooks and is printed as its alias,
                // not as the enum name.
                retval = ControlVariableHelpers._GetTraceTypeAliasByType(_GetEtraceFromDfxHooks(thread));
            }
            else if (string.Compare(ctrlVarDef.Name, "globalpath") == 0)
            {
                ISourceCode sourceCodeService = ((Node)thread).GetService<ISourceCode>();                
                if (sourceCodeService != null && sourceCodeService.GlobalPath != null)
                {
                    // String.Clone returns the same string instance, so this reports the service's
                    // GlobalPath as is.
                    retval = sourceCodeService.GlobalPath.Clone() as string;
                }
            }
            else if (string.Compare(ctrlVarDef.Name, "spath") == 0)
            {
                ISourceCode sourceCodeService = ((Node)thread).GetService<ISourceCode>();                                
                if (sourceCodeService!=null && sourceCodeService.SourcePath != null)
                {
                    // Same as globalpath, but for SourcePath. It is empty when the service or the
                    // path is missing.
                    retval = sourceCodeService.SourcePath.Clone() as string;
                }
            }
            else if (string.Compare(ctrlVarDef.Name, "stepintoexception") == 0)
            {
                retval = _GetEnableStepIntoExceptionThread(thread);
            }
            else if (string.Compare(ctrlVarDef.Name, "releaseallthreadswhilestepping") == 0)
            {
                // special case, csv with no suffix
                retval = _GetBreakManagerReleaseAllThreadsWhileStepping(threads.ElementAt(0));
            }
            else if (string.Compare(ctrlVarDef.Name, "keepprobemoderedirectionset") == 0)
            {
                retval = _GetEnableRedirectionSetBitThread(thread);
            }
            else if (string.Compare(ctrlVarDef.Name, "keepprobemoderedirectioncleared") == 0)
            {
                retval = _GetEnableRedirectionClearedBitThread(thread);
            }
            else if (string.Compare(ctrlVarDef.Name, "keepturbodisandfreezeiafrequserdefined") == 0)
            {
                // Reads the flag from the thread's execution control service and prints it as
                // "True" or "False".
                retval = ((Node)thread).GetService<IServiceExecutionControl>().KeepTurboDisandFreezeIAFreqUserDefined.ToString();
            }
            else if (string.Compare(ctrlVarDef.Name, "initbreak") == 0)
            {
                string initBreakAction = _GetBreakActionAsAlias(ctrlVarDef.Name, thread);
                // The output is bracketed thread name, then the alias, then a trailing space. A
                // thread named T0 with alias A gives "[T0] A ".
                retval = String.Format("[{0}] {1} ", thread.Name, initBreakAction);
            }
            else if (string.Compare(ctrlVarDef.Name, "isrunning") == 0)
            {
                // Only the exact PRunning state gives "True". Every other state, including halted
                // or stopped, gives "False".
                retval = ((Node)thread).GetService<IServiceExecutionControl>().ExecutionState == EExecutionState.PRunning ? "True" : "False";
            }
            else if (string.Compare(ctrlVarDef.Name, "ishalted") == 0)
            {
                retval = ((Node)thread).GetService<IServiceExecutionControl>().ExecutionState == EExecutionState.PHalted ? "True" : "False";
            }
            else if (string.Compare(ctrlVarDef.Name, "isstopped") == 0)
            {
                retval = ((Node)thread).GetService<IServiceExecutionControl>().ExecutionState == EExecutionState.PStopped ? "True" : "False";
            }
            else if (string.Compare(ctrlVarDef.Name, "isenabled") == 0)
            {
                // This test is inverted: only PThreadDisabled gives "False". Running, halted,
                // stopped and any other state all report "True".
                retval = ((Node)thread).GetService<IServiceExecutionControl>().ExecutionState == EExecutionState.PThreadDisabled ? "False" : "True";
            }
            else if (string.Compare(ctrlVarDef.Name, "minstates") == 0)
            {
                // These four variables go through ControlVariableHelpers.GetThreadOutput with the
                // one-element list and the matching per-thread getter.
                retval = ControlVariableHelpers.GetThreadOutput(threads, _GetMinStates);
            }
            else if (string.Compare(ctrlVarDef.Name, "minstatelevel") == 0)
            {
                retval = ControlVariableHelpers.GetThreadOutput(threads, _GetMinStateLevel);
            }
            else if (string.Compare(ctrlVarDef.Name, "savestateondemand") == 0)
            {
                retval = ControlVariableHelpers.GetThreadOutput(threads, _GetSaveStateOnDemand);
            }
            else if (string.Compare(ctrlVarDef.Name, "minstatelevelcurrent") == 0)
            {
                retval = ControlVariableHelpers.GetThreadOutput(threads, _GetMinStateLevelCurrent);
            }
            else if (string.Compare(ctrlVarDef.Name, "num_activeprocessors") == 0)
            {
                // Counts the enabled threads in the global context, whichever thread was passed.
                retval = this.GetGlobalContextEnabledThreads().Length.ToString();
            }
            else if (string.Compare(ctrlVarDef.Name, "num_processors") == 0)
            {
                // Counts all threads in the global context, enabled or not.
                retval = this.GetGlobalContextThreads().Length.ToString();
            }
            else if (string.Compare(ctrlVarDef.Name, "num_devices") == 0)
            {
                retval = this._devices.Count.ToString();
            }
            else if (string.Compare(ctrlVarDef.Name, "num_i2c_devices") == 0 ||
                     string.Compare(ctrlVarDef.Name, "num_jtag_devices") == 0 ||
                     string.Compare(ctrlVarDef.Name, "num_obs_devices") == 0)
            {
                // One loop serves all three bus counts. The variable name matches exactly one of
                // the three tests, so each device adds at most one. For bus types JTAG, JTAG, I2C
                // and num_jtag_devices, the result is "2". The bustype match is exact and
                // case-sensitive.
                ulong retvalNum = 0;
                foreach (Common.Device d in _devices)
                {
                    if (string.Compare(ctrlVarDef.Name, "num_i2c_devices") == 0 && d.bustype == "I2C")
                    {
                        retvalNum++;
                    }
                    if (string.Compare(ctrlVarDef.Name, "num_jtag_devices") == 0 && d.bustype == "JTAG")
                    {
                        retvalNum++;
                    }
                    if (string.Compare(ctrlVarDef.Name, "num_obs_devices") == 0 && d.bustype == "OBS")
                    {
                        retvalNum++;
                    }
                }
                retval = retvalNum.ToString();
            }
            else if (string.Compare(ctrlVarDef.Name, "debugprotect") == 0 ||
                     string.Compare(ctrlVarDef.Name, "machinecheckbreak") == 0 ||
                     string.Compare(ctrlVarDef.Name, "shutdownbreak") == 0 ||
                     string.Compare(ctrlVarDef.Name, "smmentrybreak") == 0 ||
                     string.Compare(ctrlVarDef.Name, "smmexitbreak") == 0 ||
                     string.Compare(ctrlVarDef.Name, "vmclearbreak") == 0 ||
                     string.Compare(ctrlVarDef.Name, "drprotect") == 0 ||
                     string.Compare(ctrlVarDef.Name, "enableoxmdebug") == 0)
            {
                // Each of these names maps to a break through _ControlVariableToBreakName. The
                // value is whether that break is active on this thread's break manager.
                IServiceBreakManager breakManager = ((Node)thread).GetService<IServiceBreakManager>();
                retval = breakManager.IsBreakActive(_ControlVariableToBreakName[ctrlVarDef.Name]) ? "True" : "False";
            }
            else if (string.Compare(ctrlVarDef.Name, "boundaryscanvalidate") == 0)
            {
                retval = _IsBoundaryScanValidate().ToString();
            }
            else if (string.Compare(ctrlVarDef.Name, "manualscans") == 0)
            {
                retval = _IsManualScansEnabled().ToString();
            }
            else if (string.Compare(ctrlVarDef.Name, "shiftverify") == 0)
            {
                retval = this._IsShiftVerifyEnabled().ToString();
            }
            else if (string.Compare(ctrlVarDef.Name, "itpversion") == 0)
            {
                // itpversion is the DAL product version as an integer, while version below
                // prefixes the version string with "DAL Version ".
                retval = _GetDalProductVersionAsInteger().ToString();
            }
            else if (string.Compare(ctrlVarDef.Name, "version") == 0)
            {
                retval = "DAL Version " + _GetDALProductVersion();
            }
            else if (string.Compare(ctrlVarDef.Name, "devicetreeindicator") == 0)
            {
                retval = _devicetreeChangeIndicator.ToString();
            }
            else if (string.Compare(ctrlVarDef.Name, "resetbreak") == 0)
            {
                string resetBreakAction = _GetBreakActionAsAlias(ctrlVarDef.Name, thread);
                // The hardware ID belongs to the nearest PNodeDebugPort above the thread's Jtag
                // node. The format x8 zero-pads to eight lowercase hex digits, so 0x1A prints as
                // "0x0000001a". The -8 width then adds no padding.
                uint HardwareID = ((Node)thread.Jtag).FindAncestor<PNodeDebugPort>().HardwareID;
                retval = String.Format("[{0}] {1} (hardware ID: 0x{2,-8:x8})", thread.Name, resetBreakAction, HardwareID);
            }
            else if (string.Compare(ctrlVarDef.Name, "targpower") == 0)
            {
                IServiceTargetTopology topology = ServiceBroker.GetService<IServiceTargetTopology>();
                // Starts at true and is ANDed with each debug port's PwrGood pin. The result is
                // "True" only if every port reports it asserted, and also when there are no debug
                // ports. The &= operator does not short-circuit, so every port is queried.
                bool pwrGoodAsserted = true;
                foreach (PNodeDebugPort dp in this._debugPorts)
                {
                    pwrGoodAsserted &= topology.QueryPinAsserted(dp, "PwrGood"); //pwrGood returns a bool value, can't check with NullValues.
                }
                retval = pwrGoodAsserted.ToString();
            }
            else if (string.Compare(ctrlVarDef.Name, "reconfiginprogress") == 0)
            {
                // Reports DalControl's own flag, not a topology setting.
                retval = this._reconfigInProgress.ToString();
            }
            else if (string.Compare(ctrlVarDef.Name, "reconfigwaittime") == 0)
            {
                // From here to postpackagewakeupwaittime, values are target-topology settings read
                // from ServiceBroker. They are global, not per thread.
                retval = ServiceBroker.GetService<IServiceTargetTopology>().ReconfigOnPowerWaitTime.ToString();
            }
            else if (string.Compare(ctrlVarDef.Name, "reconfigtimeout") == 0)
            {
                retval = ServiceBroker.GetService<IServiceTargetTopology>().ReconfigTimeout.ToString();
            }
            else if (string.Compare(ctrlVarDef.Name, "forcereconfigtimeout") == 0)
            {
                // Unlike reconfigtimeout, this value is a DalControl field rather than a topology
                // property.
                retval = _forcereconfigTimeout.ToString();
            }
            else if (string.Compare(ctrlVarDef.Name, "halttimeout") == 0)
            {
                retval = ServiceBroker.GetService<IServiceTargetTopology>().HaltTimeout.ToString();
            }
            else if (string.Compare(ctrlVarDef.Name, "jobexecutiontimeout") == 0)
            {
                retval = ServiceBroker.GetService<IServiceTargetTopology>().JobExecutionTimeout.ToString();
            }
            else if (string.Compare(ctrlVarDef.Name, "num_halt_retries") == 0)
            {
                retval = ServiceBroker.GetService<IServiceTargetTopology>().NumHaltRetries.ToString();
            }
            else if (string.Compare(ctrlVarDef.Name, "num_devicediscovery_attempts") == 0)
            {
                retval = ServiceBroker.GetService<IServiceTargetTopology>().NumDeviceDiscoveryAttempts.ToString();
            }
            else if (string.Compare(ctrlVarDef.Name, "resettaponhaltfailure") == 0)
            {
                retval = ServiceBroker.GetService<IServiceTargetTopology>().ResetTapOnHaltFailure.ToString();
            }
            else if (string.Compare(ctrlVarDef.Name, "disabletargetpowercheckforjtagscans") == 0)
            {
                retval = ServiceBroker.GetService<IServiceTargetTopology>().DisableTargetPowerCheckForJtagScans.ToString();
            }
            else if (string.Compare(ctrlVarDef.Name, "disabletapstatuspollforprdyafterpir") == 0)
            {
                retval = ServiceBroker.GetService<IServiceTargetTopology>().DisableTapStatusPollForPrdyAfterPir.ToString();
            }
            else if (string.Compare(ctrlVarDef.Name, "postpackagewakeupwaittime") == 0)
            {
                retval = ServiceBroker.GetService<IServiceTargetTopology>().PostPackageWakeupWaitTime.ToString();
            }
            else if (string.Compare(ctrlVarDef.Name, "usemode") == 0)
            {
                // usemode reuses the asm-mode alias table to print the execution control service's
                // UseMode.
                retval = ControlVariableHelpers._GetAsmModeAliasByType(((Node)thread).GetService<IServiceExecutionControl>().UseMode);
            }
            else if (string.Compare(ctrlVarDef.Name, "vmlaunchbreak") == 0)
            {
                string brkName = _ControlVariableToBreakName[ctrlVarDef.Name];
                IServiceBreakManager breakManager = ((Node)thread).GetService<IServiceBreakManager>();
                // Same active-or-not test as the grouped break flags above, written out separately
                // for vmlaunchbreak.
                retval = breakManager.IsBreakActive(brkName) ? "True" : "False";
            }
            else if (string.Compare(ctrlVarDef.Name, "vmexitbreak") == 0)
            {
                string brkName = _ControlVariableToBreakName[ctrlVarDef.Name];
                // vmexitbreak is not a boolean. The redirect break value for the mapped break name
                // is converted into an expression string.
                retval = ControlVariableHelpers._GetVmExitExpressionForValue(_GetRedirectBreakValue(thread, brkName));
            }
            else if (string.Compare(ctrlVarDef.Name, "enterpmmethod") == 0)
            {
                // Prints the alias of the execution control service's PMEnterMethod.
                retval = ControlVariableHelpers._GetEnterPMModeAliasByType(((Node)thread).GetService<IServiceExecutionControl>().PMEnterMethod);
            }
            else if (string.Compare(ctrlVarDef.Name, "internalresetbreak") == 0)
            {
                string internalResetBreakAction = _GetBreakActionAsAlias(ctrlVarDef.Name, thread);
                // Same "[name] alias " layout, trailing space included, as initbreak, but without
                // the hardware ID that resetbreak adds.
                retval = String.Format("[{0}] {1} ", thread.Name, internalResetBreakAction);
            }
            else if (string.Compare(ctrlVarDef.Name, "fastmemoryreadenable") == 0)
            {
                // Reads the fast memory read flag from the thread's IServiceMemAddr service.
                retval = ((Node)thread).GetService<IServiceMemAddr>().FastReadMemoryEn.ToString();
            }

            // Every branch leaves its text in retval. Names with no branch return the initial
            // empty string.
            return retval;
        }
    }
}
