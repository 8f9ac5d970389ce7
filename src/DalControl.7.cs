/*
 * Applies a new global value to a named DAL control variable and provides the per-thread getters
 * and setters that its branches and the thread-value helper call. The setter looks up the
 * variable's definition, rejects read-only variables, and takes the first thread of the global
 * context as the selected thread for settings that act on one target. It then compares the name
 * against a fixed series of strings and routes the value to the matching service: break manager,
 * execution control, target topology, memory address, source code or DFX hooks. Some settings are
 * written straight to a service property; others build a job and execute it on a thread or on the
 * uncores. Names that match no branch fall through and nothing is changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text;
using Intel.DAL.Builders;
using Intel.DAL.Services.BreakManager;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.DfxHooks;
using Intel.DAL.Services.ExecutionControl;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.MemAddr;
using Intel.DAL.Services.PreScan;
using Intel.DAL.Services.RunControlManager;
using Intel.DAL.Services.SoftwareDebug;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
	/// <summary>
	/// Implementation methods for DAL control variables
	/// </summary>
	public partial class DalControl : MarshalByRefObject, IServiceCommandsLibrary, ICmdLibControl, ICommandSets
	{
		/// <summary>
		/// Executes when a control variable is set to a global value
		/// </summary>
		protected virtual void _SetControlVariableGlobal(string varName, string value)
		{
			// The definition and the context threads are both fetched before the read-only check,
			// so a read-only variable is rejected only after they have been fetched.
			_log.DebugFormat("SetControlVariableGlobal {0} {1}", varName, value);
			var controlVariableDefinition = _GetControlVariableDefinition(varName);
			var csm = GetGlobalContextThreads();

			// A read-only variable throws ArgumentException here, before any service or job is
			// touched.
			if (controlVariableDefinition.IsReadOnly)
			{
				throw new ArgumentException(string.Format("The control variable '{0}' is read-only.", varName));
			}

			_log.Debug("SetControlVariable:" + varName);
			// The selected thread is the first global-context thread, or null when the context is
			// empty. Branches that work on a single target check for null and then skip their
			// work.
			var selectedThread = (LNodeThread)null;
			if (csm.Count() > 0)
			{ selectedThread = csm.ElementAt(0); }

			#region control variable init
				#region ASM/DISASM SERVICE
						// asmmode is applied to each context thread. This branch does not return,
						// so control goes on through the later name checks. None of them match
						// "asmmode", so the method then ends.
						if (String.Compare(controlVariableDefinition.Name, "asmmode") == 0)
						//===============================================[ASMMODE]================================================
						{
							foreach (LNodeThread nodeThread in csm)
							{	
								 _SetAsmMode(nodeThread, value);
							}
						}
				#endregion

				#region BREAK_MANAGER SERVICE

						if (string.Compare(controlVariableDefinition.Name, "breakall") == 0)
						//================================================[BREAKALL]===========================================
						{
							// If any context thread's name contains "CNL", the whole request is
							// refused before a job is created.
							if (csm.Where(x => x.Name.Contains("CNL")).Count() > 0)
							{ 
								throw new CommandsErrorException(string.Format("This product does not support changing breakall."));
							}
							IJobService jobService;
							IJob job;
							jobService = _serviceBroker.GetService<IJobService>();
							job = jobService.CreateJob("BreakAllJob");
							// The value is parsed case-insensitively as an EBreakAll member. Text
							// that matches no member makes Enum.Parse throw, so no job is
							// executed.
							var breakAllBreak = new BreakAllBreak((Intel.DAL.Builders.EBreakAll)Enum.Parse(typeof(EBreakAll), value, true));
							jobService.GetBuilder<IBuilderBreakManager>(job.Main).RequestBreak(breakAllBreak);
														
							// When debug ports exist, the job goes to every uncore if there are
							// any, and otherwise to the selected thread alone. The target list
							// stays empty when there are no uncores and no selected thread.
							if (_debugPorts.Count > 0)
							{
								var nodeTargets = new List<Node>();
								if (_uncores.Count > 0)
								{
									nodeTargets.AddRange(_uncores.ToArray());
								}
								else if (selectedThread != null)
								{
									nodeTargets.Add(selectedThread);
								}
								this.ExecuteJobNoDataMultiPod(job, nodeTargets);
							}
							else
							{ 
								// Without debug ports, the job runs against the selected thread
								// only.
								this.ExecuteJobNoData(job, selectedThread);
							}
							return;
						}
				
				  #endregion

				#region EXECUTION_CONTROL SERVICE
							
						if (string.Compare(controlVariableDefinition.Name, "cip") == 0)
						//=======================================================[CIP]===========================================
						{
							if (selectedThread != null)
							{ 
								IServiceExecutionControl serviceEC = selectedThread.GetService<IServiceExecutionControl>();
								// The value is evaluated as a linear-address expression in the
								// selected thread's context. The result becomes that thread's
								// execution address. With no context threads, nothing is changed.
								Intel.DAL.Builders.TargAddr ta = AddressConverter.EvaluateToAddress(selectedThread, value, "linear", null, this);
								_SetExecutionAddress(selectedThread, ta);
							}
							return;
						}
						if (String.Compare(controlVariableDefinition.Name, "coregroups") == 0)
						//========================================================[COREGROUPS]===================================
						{
							// The list is split on commas with no trimming. For example, "a, b"
							// stores "a" and " b", and an empty value stores one empty entry.
							CoreGroupsControlVariable = new List<string>(value.Split(','));
							return;
						}

						if (String.Compare(controlVariableDefinition.Name, "etrace") == 0)
						//========================================================[ETRACE]=======================================
						{
							// The alias is checked before the halt state, so an unknown option is
							// reported even while processors are running.
							TraceType? operand = ControlVariableHelpers._GetTraceTypeByAlias(value);
							if (operand == null)
							{ 
								throw new CommandsErrorException(string.Format("'{0}' is not a valid option for etrace.", value));
							}

							// The trace can only be changed when the "ishalted" control variable
							// reads exactly "1"; any other text counts as running.
							if (GetControlVariable("ishalted").CompareTo("1") != 0)
							{
								throw new CommandsErrorException("Operation not allowed while one or more processors are in a 'running' state.");
							}

							foreach (LNodeThread nodeThread in csm)
							{
								_SetEtraceToDfxHook(nodeThread, operand.Value);
							}
							return;
						}

						// These redirection-break variables share one path. The value is split
						// into per-thread items and each item is turned into a bool. The break
						// name comes from _ControlVariableToBreakName, keyed by the variable's
						// name.
						if (String.Compare(controlVariableDefinition.Name, "debugprotect") == 0
							|| String.Compare(controlVariableDefinition.Name, "machinecheckbreak") == 0
							|| String.Compare(controlVariableDefinition.Name, "shutdownbreak") == 0
							|| String.Compare(controlVariableDefinition.Name, "smmentrybreak") == 0
							|| String.Compare(controlVariableDefinition.Name, "smmexitbreak") == 0
							|| String.Compare(controlVariableDefinition.Name, "vmlaunchbreak") == 0
							|| String.Compare(controlVariableDefinition.Name, "vmclearbreak") == 0
							|| String.Compare(controlVariableDefinition.Name, "drprotect") == 0
							|| String.Compare(controlVariableDefinition.Name, "enableoxmdebug") == 0)
						{
							bool[] value_array = ControlVariableHelpers._GetMultiBooleansFromValues(ControlVariableHelpers._SplitMultiThreadCvAssignment(value));
							_SetupRedirectionBreakGlobal(csm, _ControlVariableToBreakName[controlVariableDefinition.Name], value_array);
							return;
						}

						if (String.Compare(controlVariableDefinition.Name, "globalpath") == 0)
						//========================================================[GLOBALPATH]===================================
						{
							if (selectedThread != null)
							{
								ISourceCode serviceSourceCode = selectedThread.GetService<ISourceCode>();
								if (serviceSourceCode != null)
								{
									// String.Clone returns the same instance, so the source-code
									// service receives the value string itself. Nothing is stored
									// when there is no selected thread or the thread has no
									// ISourceCode service.
									serviceSourceCode.GlobalPath = value.Clone() as string;
								}
							}
							return;
						}

						if (String.Compare(controlVariableDefinition.Name, "spath") == 0)
						//========================================================[SPATH]========================================
						{
							// spath can only be assigned per thread, so a global assignment always
							// fails.
							throw new CommandsErrorException(string.Format("The control variable {0} operates on a thread", controlVariableDefinition.Name));
						}

						if (String.Compare(controlVariableDefinition.Name, "initbreak") == 0)
						//========================================================[INITBREAK]====================================
						{
							// The init break needs at least one uncore or context thread to
							// program. With neither, the request fails before the value is parsed.
							if (this._uncores.Count == 0 && csm.Count() == 0)
							{
								throw new CommandsErrorException("No devices found in the device list to program this break");
							}
							string[] value_array = ControlVariableHelpers._SplitMultiThreadCvAssignment(value);
							_log.DebugFormat("Calling _SetupInitBreak:");
							_SetupInitBreakGlobal(csm, value_array);
							return;
						}
						if (String.Compare(controlVariableDefinition.Name, "manualscans") == 0)
						//========================================================[MANUALSCANS]==================================
						{
							// The value is turned into a bool and passed on. The same pattern
							// follows for boundaryscanvalidate and shiftverify.
							bool boolValue = ControlVariableHelpers._GetBooleanFromValue(value);
							_EnableManualScans(boolValue);
							return;
						}

						if (String.Compare(controlVariableDefinition.Name, "boundaryscanvalidate") == 0)
						// ======================================================[BOUNDARYSCANVALIDATE]==================================
						{
							bool boolValue = ControlVariableHelpers._GetBooleanFromValue(value);
							_EnableBoundaryScanValidate(boolValue);
							return;
						}

						if (String.Compare(controlVariableDefinition.Name, "shiftverify") == 0)
						//========================================================[SHIFTVERIFY]==================================
						{
							bool boolValue = ControlVariableHelpers._GetBooleanFromValue(value);
							_EnableShiftVerify(boolValue);
							return;
						}

						if (String.Compare(controlVariableDefinition.Name, "resetbreak") == 0)
						//========================================================[RESETBREAK]===================================
						{
							// This uses the same guard as initbreak, with a longer message that
							// suggests adding a dummy device first.
							if (this._uncores.Count == 0 && csm.Count() == 0)
							{
								throw new CommandsErrorException(" No devices found in the device list to program this break.\n" + "\t\t\t"
									  + " Please add a dummy device using this command \"itp.forcereconfig(0, 0, ('SNB_UC', 'A0'))\" and attempt again.");
							}
							string[] value_array = ControlVariableHelpers._SplitMultiThreadCvAssignment(value);
							_log.DebugFormat("Calling SetupResetBreak:");
							_SetupResetBreakGlobal(csm, value_array);
							return;
						}

						if (String.Compare(controlVariableDefinition.Name, "vmexitbreak") == 0)
						//========================================================[VMEXITBREAK]==================================
						{
							string breakName = this._ControlVariableToBreakName[controlVariableDefinition.Name];
							// vmexitbreak items go through the VM-exit alias conversion instead of
							// the plain boolean one. They then reach the same redirection-break
							// setup as the variables above.
							var value_array = ControlVariableHelpers._GetMultiValuesForVmExitAliases(ControlVariableHelpers._SplitMultiThreadCvAssignment(value));
							_SetupRedirectionBreakGlobal(csm, breakName, value_array);
							return;
						}

				#endregion

				#region TARGET_TOPOLOGY SERVICE

						if (String.Compare(controlVariableDefinition.Name, "reconfigwaittime") == 0)
						//========================================================[RECONFIGWAITTIME]=====================================
						{
							// Convert.ToInt32 throws FormatException for non-numeric text and
							// OverflowException outside the Int32 range. In either case the
							// topology service keeps its old value.
							ServiceBroker.GetService<IServiceTargetTopology>().ReconfigOnPowerWaitTime = System.Convert.ToInt32(value);
							return;
						}

						if (String.Compare(controlVariableDefinition.Name, "reconfigtimeout") == 0)
						//========================================================[RECONFIGTIMEOUT]=====================================
						{
							ServiceBroker.GetService<IServiceTargetTopology>().ReconfigTimeout = System.Convert.ToInt32(value);
							return;
						}

						if (String.Compare(controlVariableDefinition.Name, "forcereconfigtimeout") == 0)
						//========================================================[FORCERECONFIGTIMEOUT]==================================
						{
							// This timeout is kept in a field of this class, not pushed to the
							// target-topology service like the neighbouring settings.
							_forcereconfigTimeout = System.Convert.ToInt32(value);
							return;
						}

						if (String.Compare(controlVariableDefinition.Name, "halttimeout") == 0)
						//========================================================[HALTTIMEOUT]================================================
						{
							ServiceBroker.GetService<IServiceTargetTopology>().HaltTimeout = Convert.ToInt32(value);
							return;
						}

						if (String.Compare(controlVariableDefinition.Name, "jobexecutiontimeout") == 0)
						//========================================================[JOBEXECUTIONTIMEOUT]========================================
						{
							ServiceBroker.GetService<IServiceTargetTopology>().JobExecutionTimeout = System.Convert.ToInt32(value);
							return;
						}

						if (String.Compare(controlVariableDefinition.Name, "num_halt_retries") == 0)
						//========================================================[NUM_HALT_RETRIES]===========================================
						{
							ServiceBroker.GetService<IServiceTargetTopology>().NumHaltRetries = System.Convert.ToInt32(value);
							return;
						}

						if (String.Compare(controlVariableDefinition.Name, "num_devicediscovery_attempts") == 0)
						//========================================================[NUM_DEVICEDISCOVERY_ATTEMPTS]===============================
						{
							ServiceBroker.GetService<IServiceTargetTopology>().NumDeviceDiscoveryAttempts = System.Convert.ToInt32(value);
							return;
						}

						if (String.Compare(controlVariableDefinition.Name, "resettaponhaltfailure") == 0)
						//========================================================[RESETTAPONHALTFAILURE]=====================================
						{
							// Boolean topology flags use the same text-to-bool helper as the other
							// switches.
							ServiceBroker.GetService<IServiceTargetTopology>().ResetTapOnHaltFailure = ControlVariableHelpers._GetBooleanFromValue(value);
							return;
						}

						if (String.Compare(controlVariableDefinition.Name, "disabletargetpowercheckforjtagscans") == 0)
						//========================================================[DISABLETARGETPOWERCHECKFORJTAGSCANS]========================
						{
							ServiceBroker.GetService<IServiceTargetTopology>().DisableTargetPowerCheckForJtagScans = ControlVariableHelpers._GetBooleanFromValue(value);
							return;
						}

						if (String.Compare(controlVariableDefinition.Name, "disabletapstatuspollforprdyafterpir") == 0)
						//========================================================[DISABLETAPSTATUSPOLLFORPRDYAFTERPIR]========================
						{
							ServiceBroker.GetService<IServiceTargetTopology>().DisableTapStatusPollForPrdyAfterPir = ControlVariableHelpers._GetBooleanFromValue(value);
							return;
						}

						if (String.Compare(controlVariableDefinition.Name, "postpackagewakeupwaittime") == 0)
						//========================================================[POSTPACKAGEWAKEUPWAITTIME]==================================
						{
							// Like the other integer settings, the text must be a valid Int32 or
							// Convert throws.
							ServiceBroker.GetService<IServiceTargetTopology>().PostPackageWakeupWaitTime = Convert.ToInt32(value);
							return;
						}
				#endregion

				#region BREAKMANAGER SERVICE
												
						// From here on, the branches form one else-if chain without early returns.
						// After the matching branch runs, the method ends.
						if (String.Compare(controlVariableDefinition.Name, "stepintoexception") == 0)
						//========================================================[STEPINTOEXCEPTION]==========================================
						{
							var value_array = ControlVariableHelpers._GetMultiBooleansFromValues(ControlVariableHelpers._SplitMultiThreadCvAssignment(value));
							int valueInd = 0;
							foreach (LNodeThread thread in csm)
							{
								// A single value is applied to every thread. Otherwise the values
								// are used in thread order: for example, "1,0" on two threads
								// gives true to the first and false to the second. With several
								// values but more threads than values, indexing past the end of
								// the array throws IndexOutOfRangeException.
								_SetupBreakManagerStepIntoException(thread, value_array.Count<bool>() == 1 ? value_array[0] : value_array[valueInd++]);
							}
						}

						else if (String.Compare(controlVariableDefinition.Name, "releaseallthreadswhilestepping") == 0)
						//========================================================[RELEASEALLTHREADSWHILESTEPPING]=============================
						{
							// One boolean is applied to every context thread; no per-thread list
							// is accepted here.
							bool value_bool = ControlVariableHelpers._GetBooleanFromValue(value);
							foreach (LNodeThread thread in csm)
							{
								_SetupBreakManagerReleaseAllThreadsWhileStepping(thread, value_bool);
							}
						}
						else if (String.Compare(controlVariableDefinition.Name, "keepprobemoderedirectionset") == 0)
						// =========================================================[KEEPPROBEMODEREDIRECTIONSET]==================================
						{
							// Parsing and per-thread distribution match stepintoexception,
							// including the single-value broadcast.
							var value_array = ControlVariableHelpers._GetMultiBooleansFromValues(ControlVariableHelpers._SplitMultiThreadCvAssignment(value));
							_log.DebugFormat("Count = " + value_array.Count<bool>());
							int valueInd = 0;
							foreach (LNodeThread thread in csm)
							{
								_SetupKeepProdeModeRedirectionSet(thread, value_array.Count<bool>() == 1 ? value_array[0] : value_array[valueInd++]);
							}
						}
						else if (String.Compare(controlVariableDefinition.Name, "keepprobemoderedirectioncleared") == 0)
						//======================================================[KEEPPROBEMODEREDIRECTIONCLEARED]================================
						{
							// Same distribution rule as above, but this writes the
							// redirection-cleared flag.
							var value_array = ControlVariableHelpers._GetMultiBooleansFromValues(ControlVariableHelpers._SplitMultiThreadCvAssignment(value));
							int valueInd = 0;
							foreach (LNodeThread thread in csm)
							{
								_SetupKeepProdeModeRedirectionCleared(thread, value_array.Count<bool>() == 1 ? value_array[0] : value_array[valueInd++]);
							}
						}
						else if (String.Compare(controlVariableDefinition.Name, "keepturbodisandfreezeiafrequserdefined") == 0)
						//========================================================[KEEPTURBODISANDFREEZEIAFREQUSERDEFINED]======================
						{
							// Only the selected thread's execution-control service gets this flag.
							// With no selected thread, the value is parsed but not stored.
							bool boolValue = ControlVariableHelpers._GetBooleanFromValue(value);
							if (selectedThread != null)
							{ 
								Node machNode = selectedThread;
								IServiceExecutionControl executionControlService = machNode.GetService<IServiceExecutionControl>();
								executionControlService.KeepTurboDisandFreezeIAFreqUserDefined = boolValue;
							}
						}
						else if (String.Compare(controlVariableDefinition.Name, "enterpmmethod") == 0)
						//========================================================[ENTERPMMETHOD]==============================================
						{
							// The alias is validated once, before any thread is touched. The
							// method is then written to every context thread's execution-control
							// service.
							EPMEnterMethod? opPMEnterMethod = ControlVariableHelpers._GetEnterPMModeTypeByAlias(value);
							if (opPMEnterMethod == null)
							{ 
								throw new CommandsErrorException(String.Format("'{0}' is not a valid option for enterpmmethod.", value));
							}

							foreach (LNodeThread thread in csm)
							{
								IServiceExecutionControl executionControlService = thread.GetService<IServiceExecutionControl>();
								executionControlService.PMEnterMethod = opPMEnterMethod.Value;
							}
						}
						else if (String.Compare(controlVariableDefinition.Name, "internalresetbreak") == 0)
						//========================================================[INTERNALRESETBREAK]=========================================
						{
							// An unknown alias fails before any thread is changed. A valid one is
							// programmed on each context thread in turn.
							EBreakAction? operand = ControlVariableHelpers._GetResetBreakTypeByAlias(value);
							if (operand == null)
							{ 
								throw new CommandsErrorException(string.Format("'{0}' is not a valid option for internalresetbreak.", value));
							}
							foreach (LNodeThread thread in csm)
							{ 
								_SetupInternalResetBreak(thread, operand.Value);
							}
						}
				#endregion

				#region EXECUTION_CONTROL SERVICE

						else if (string.Compare(controlVariableDefinition.Name, "minstatelevel") == 0)
						//=========================================================[MINSTATELEVEL]=============================================
						{
							// The helper is handed a delegate that checks the text against the
							// thread's EC_MinState pre-scan states and a delegate that stores the
							// level on a thread.
							ControlVariableHelpers.SetThreadValue(csm,
								new ControlVariableHelpers.GetAndValidateInputValue(_GetMinStateLevelInputValue),
								new ControlVariableHelpers.SetValueOnThread(_SetMinStateLevel),
								value);
						}
						else if (string.Compare(controlVariableDefinition.Name, "minstatelevelcurrent") == 0)
						//=========================================================[MINSTATELEVELCURRENT]======================================
						{
							// This shares the min-state validator with minstatelevel. The setter
							// only saves the state on threads that are halted.
							ControlVariableHelpers.SetThreadValue(csm,
								new ControlVariableHelpers.GetAndValidateInputValue(_GetMinStateLevelInputValue),
								new ControlVariableHelpers.SetValueOnThread(_SetMinStateLevelCurrent),
								value);
						}
						else if (string.Compare(controlVariableDefinition.Name, "savestateondemand") == 0)
						//========================================================[SAVESTATEONDEMAND]==========================================
						{
							// The helper's result is cast to bool, matching the type produced by
							// _GetSaveStateOnDemandInputValue.
							object value_boolean = ControlVariableHelpers.SetThreadValue(csm,
								new ControlVariableHelpers.GetAndValidateInputValue(_GetSaveStateOnDemandInputValue),
								new ControlVariableHelpers.SetValueOnThread(_SetSaveStateOnDemand),
								value);

							// The run-control manager comes from the root above the selected
							// thread. Turning save-state-on-demand on passes false to
							// SetDefaultInterestingDeviceToAll; turning it off passes true.
							IServiceRunControlManager rcManager = selectedThread != null ?((Node) selectedThread.FindAncestor<LNodeRoot>()).GetService<IServiceRunControlManager>() : null;
							if (rcManager != null)
							{ 
								rcManager.SetDefaultInterestingDeviceToAll(!(bool)value_boolean);
							}
						}
						else if (String.Compare(controlVariableDefinition.Name, "fastmemoryreadenable") == 0)
						//========================================================[FASTMEMORYREADENABLE]================================================
						{
							// The flag is written and then read back. If the service does not keep
							// the new value, the device does not support the mode and an error is
							// thrown. With no selected thread, nothing is written and nothing is
							// checked.
							bool value_boolean = ControlVariableHelpers._GetBooleanFromValue(value);
							if (selectedThread != null)
							{
								IServiceMemAddr memAddrService = selectedThread.GetService<IServiceMemAddr>();
								memAddrService.FastReadMemoryEn = value_boolean;
							}

							if (selectedThread != null && selectedThread.GetService<IServiceMemAddr>().FastReadMemoryEn != value_boolean) // check if set was successful
							{
								throw new CommandsErrorException(string.Format("This mode of operation is not supported by this device."));
							}
						}
				#endregion
			#endregion
		}

		// SAVESTATEONDEMAND
		private string _GetSaveStateOnDemand(LNodeThread nodeThread)
		{
			// The bool is returned as text, "True" or "False".
			return nodeThread.GetService<IServiceExecutionControl>().SaveStateOnDemand.ToString();
		}

		// MINSTATELEVEL
		private string _GetMinStateLevel(LNodeThread nodeThread)
		{
			return nodeThread.GetService<IServiceExecutionControl>().MinStateLevel;
		}

		/// <summary>
		/// Checks that the value names a state of the thread's EC_MinState pre-scan, ignoring case,
		/// either by state name or by any alias. For example, a state "Abc" with alias "x" accepts
		/// "abc" and "X". An unmatched value throws an error that names the thread.
		/// </summary>
		private void _ValidateMinStateLevelExists(LNodeThread nodeThread, string value)
		{
			var preScan = nodeThread.GetService<IServicePreScan>().GetPreScan("EC_MinState");
			bool found = false;
			foreach (IPreScanState state in preScan.States)
			{
				if (string.Compare(state.Name, value, true) == 0 || state.Aliases.Contains(value, StringComparer.OrdinalIgnoreCase))
				{
					found = true;
					break;
				}
			}

			if (!found)
			{
				throw new CommandsErrorException(string.Format("'{0}' is not a valid min state level on thread '{1}'.", value, nodeThread.Name));
			}
		}

		/// <summary>
		/// The validator returns the text unchanged once it has been checked, so the setter
		/// receives the same string.
		/// </summary>
		private object _GetMinStateLevelInputValue(LNodeThread nodeThread, string value)
		{
			_ValidateMinStateLevelExists(nodeThread, value);
			return value;
		}

		private void _SetMinStateLevel(LNodeThread nodeThread, object value)
		{
			nodeThread.GetService<IServiceExecutionControl>().MinStateLevel = (string)value;
		}

		// MINSTATELEVELCURRENT
		private string _GetMinStateLevelCurrent(LNodeThread nodeThread)
		{
			// Unlike _GetMinStateLevel, this reads the pre-scan's current state rather than the
			// execution-control property.
			var states = nodeThread.GetService<IServicePreScan>().GetPreScan("EC_MinState").CurrentState;
			return states.Name;
		}

		private object _GetSaveStateOnDemandInputValue(LNodeThread nodeThread, string value)
		{
			return ControlVariableHelpers._GetBooleanFromValue(value);
		}

		/// <summary>
		/// Turning the feature off also sets the current min state to DR. That step only takes
		/// effect on a halted thread.
		/// </summary>
		private void _SetSaveStateOnDemand(LNodeThread nodeThread, object value)
		{
			var value_boolean = (bool)value;
			nodeThread.GetService<IServiceExecutionControl>().SaveStateOnDemand = value_boolean;

			if (!value_boolean)
			{
				_SetMinStateLevelCurrent(nodeThread, ((Enum)EMinStateLevelCommon.DR).ToString());
			}
		}

		/// <summary>
		/// Builds a listing of the EC_MinState states. Each state starts a new line with two spaces
		/// and its name, followed by ", alias" for each alias. For example, states A (alias a1) and
		/// B give a newline, "  A, a1", a newline, "  B".
		/// </summary>
		private string _GetMinStates(LNodeThread nodeThread)
		{
		//=========================================================[MINSTATES]==========================================
			var preScan = nodeThread.GetService<IServicePreScan>().GetPreScan("EC_MinState");
			var buffer = new StringBuilder();
			foreach (IPreScanState state in preScan.States)
			{
				buffer.AppendFormat("{0}  {1}", Environment.NewLine, state.Name);
				foreach (string itm in state.Aliases)
				{
					buffer.AppendFormat(", {0}", itm);
				}
			}
			return buffer.ToString();
		}

		/// <summary>
		/// Only a halted thread gets a SaveMinState job, built and executed for that thread. On a
		/// thread in any other state the call does nothing and reports nothing.
		/// </summary>
		private void _SetMinStateLevelCurrent(LNodeThread nodeThread, object value)
		{
			//=========================================================[MINSTATELEVELCURRENT]=============================
			if ((nodeThread.GetService<IServiceExecutionControl>().ExecutionState == EExecutionState.Halted))
			{
				_log.DebugFormat("Calling SaveMinState from DalControl.ControlVariables._SetMinStateLevelCurrent: value = " + value);
				IJobService jobService = nodeThread.GetService<IJobService>();
				IJob job = jobService.CreateJob("SaveMinState");
				jobService.GetBuilder<IBuilderExecutionControl>(job.Main).SaveMinState((string)value);
				this.ExecuteJobNoData(job, nodeThread);
			}
		}

		// STEPINTOEXCEPTION

		private void _SetupBreakManagerStepIntoException(LNodeThread thread, bool value)
		{
			// This writes the break-manager flag directly, with no job; the read-back getter below
			// reports it as text.
			thread.GetService<IServiceBreakManager>().EnableStepIntoException = value;
		}

		private string _GetBreakManagerStepIntoException(LNodeThread thread)
		{
			return thread.GetService<IServiceBreakManager>().EnableStepIntoException.ToString();
		}

		private string _GetEnableStepIntoExceptionThread(LNodeThread thread)
		{
			return _GetBreakManagerStepIntoException(thread);
		}

		/// <summary>
		/// Produces one line per thread in the form "[name] value", with a space before the
		/// newline. For example, thread T0 with the flag set gives "[T0] True " followed by a
		/// newline.
		/// </summary>
		private string _GetEnableStepIntoExceptionGlobal(IEnumerable<LNodeThread> threads)
		{
		//=========================================================[ENABLESTEPINTOEXCEPTION]=============================
			StringBuilder outputString = new StringBuilder();
			foreach (LNodeThread thread in threads)
			{
				outputString.AppendFormat("[{0}] {1} {2}", thread.Name, _GetBreakManagerStepIntoException(thread), Environment.NewLine);
			}
			return outputString.ToString();
		}

		// RELEASEALLTHREADSWHILESTEPPING

			private void _SetupBreakManagerReleaseAllThreadsWhileStepping(LNodeThread thread, bool value)
			{
				// Direct break-manager property write; the value is already a bool parsed by the
				// caller.
				thread.GetService<IServiceBreakManager>().ReleaseAllThreadsWhileStepping = value;
			}

			private string _GetBreakManagerReleaseAllThreadsWhileStepping(LNodeThread thread)
			{
				return thread.GetService<IServiceBreakManager>().ReleaseAllThreadsWhileStepping.ToString();
			}

		// KEEPPROBEMODEREDIRECTIONCLEARED
			private void _SetupKeepProdeModeRedirectionCleared(LNodeThread thread, bool value)
			{
				// Stores the cleared-redirection flag on the thread's break manager; the set flag
				// has its own setter below.
				thread.GetService<IServiceBreakManager>().KeepProbeModeRedirectionCleared = value; 
			}

			private void _SetupKeepProdeModeRedirectionSet(LNodeThread thread, bool value)
			{
				_log.DebugFormat("value = " + value);
				// Stores the set-redirection flag, after logging the value.
				thread.GetService<IServiceBreakManager>().KeepProbeModeRedirectionSet = value;
			}
			
			private string _GetBreakManagerRedirectionClearedBit(LNodeThread thread)
			{
				return thread.GetService<IServiceBreakManager>().KeepProbeModeRedirectionCleared.ToString();
			}

			private string _GetEnableRedirectionClearedBitThread(LNodeThread thread)
			{
				return _GetBreakManagerRedirectionClearedBit(thread);
			}

			/// <summary>
			/// Uses the same per-thread line format as _GetEnableStepIntoExceptionGlobal, with the
			/// redirection-cleared flag as the value.
			/// </summary>
			private string _GetEnableRedirectionClearedBitGlobal(IEnumerable<LNodeThread> threads)
			{
			//=========================================================[KEEPPROBEMODEREDIRECTIONCLEARED]=======================
				StringBuilder outputString = new StringBuilder();
				foreach (LNodeThread thread in threads)
				{
					outputString.AppendFormat("[{0}] {1} {2}", thread.Name, _GetBreakManagerRedirectionClearedBit(thread), Environment.NewLine);
				}
				return outputString.ToString();
			}

		// KEEPPROBEMODEREDIRECTIONSET

			private string _GetBreakManagerRedirectionSetBit(LNodeThread thread)
			{
				return thread.GetService<IServiceBreakManager>().KeepProbeModeRedirectionSet.ToString();
			}

			private string _GetEnableRedirectionSetBitThread(LNodeThread thread)
			{
			//=========================================================[KEEPPROBEMODEREDIRECTIONSET]=======================
				return _GetBreakManagerRedirectionSetBit(thread);
			}

			/// <summary>
			/// Same per-thread line format again, reporting the redirection-set flag.
			/// </summary>
			private string _GetEnableRedirectionSetBitGlobal(IEnumerable<LNodeThread> threadList)
			{
				StringBuilder outputString = new StringBuilder();
				foreach (LNodeThread thread in threadList)
				{
					outputString.AppendFormat("[{0}] {1} {2}", thread.Name, _GetBreakManagerRedirectionSetBit(thread), Environment.NewLine);
				}
				return outputString.ToString();
			}

		// ETRACE
			private void _SetEtraceToDfxHook(LNodeThread thread, TraceType traceType)
			{

				// Builds one job on the thread's own job service that configures the ETrace DFX
				// hook and then executes it on that thread.
				IJobService jobService;
				IJob job;
				IBuilderDfxHooks builderdfxhooks;

				jobService = thread.GetService<IJobService>();
				job = jobService.CreateJob("EtraceDfxHooksJob");
				thread.GetService<IServiceDfxHooks>().GetHooksByClass(EClass.ETrace);
				builderdfxhooks = jobService.GetBuilder<IBuilderDfxHooks>(job.Main);

				var enabledTraces = new List<string>();
				var disabledTraces = new List<string>();
				// The helper fills the two lists with the hook parameter names to switch on and
				// off for the chosen trace type.
				ControlVariableHelpers._GetDfxHooksForTraceType(traceType, enabledTraces, disabledTraces);

				// Every parameter is written under the "RunControl.ETrace" hook key. Enabled names
				// get "True" and disabled names get "False".
				string key = "RunControl.ETrace";
				var val1 = new DfxValue("True");
				var val2 = new DfxValue("False");
				foreach (var itm in enabledTraces)
				{
					builderdfxhooks.PutParameter(key, itm, val1);
				}
				foreach (var itm in disabledTraces)
				{
					builderdfxhooks.PutParameter(key, itm, val2);

				}

				// The hook is requested after its parameters are set. When no trace is enabled,
				// the same job also releases the hook.
				builderdfxhooks.RequestDfxHook(key);

				if (enabledTraces.Count == 0)
				{
					builderdfxhooks.ReleaseDfxHook(key);
				}
				// Nothing reaches the target until the job is executed here on the thread.
				this.ExecuteJobNoData(job, thread);
			}


	}
}
