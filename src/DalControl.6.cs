/*
 * Handles writes to debugger control variables. SetControlVariable routes each write by the node
 * it receives: a thread goes to _SetControlVariableThread, a core group goes to
 * _SetControlVariableCoreGroup, and anything else, null included, goes to
 * _SetControlVariableGlobal. The thread path looks up the variable's definition and rejects
 * read-only ones. It then matches the definition's name against a fixed chain of names; each match
 * either stores a setting on a service or a property, or builds a break-manager job and runs it.
 * The reset-break helpers take the first whitespace-separated token of a value as an alias, map it
 * to a break action and run one job per enabled node, with uncores taking precedence over threads
 * in the global form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.MemAddr;
using Intel.DAL.Services.SoftwareDebug;
using Intel.DAL.Services.RegBus;
using Intel.DAL.Services.PreScan;
using Intel.DAL.Services.TargetState;
using Intel.DAL.Services.ArchReg;
using Intel.DAL.Services.BreakManager;
using Intel.DAL.Services.ExecutionControl;
using Intel.DAL.Services.TapCmdReg;
using Intel.DAL.Services.Job;
using Intel.DAL.Builders;
using Intel.DAL.Builders.State;
using Intel.DAL.Builders.ArchReg;
using Intel.DAL.Builders.BreakManager;
using Intel.DAL.Builders.MemAddr;
using Intel.DAL.Builders.Jtag;
using Intel.DAL.Builders.TapCmdReg;
using Intel.DAL.Builders.PreScan;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.TargetTopology;
using Intel.Composite.Interface;
using System.Security;
using log4net;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.ServiceUtils.Private;
using Intel.DAL.Services.Calibration;
using Intel.DAL.Services.CommandsLibrary;

using Intel.DAL.Services.SoftwareDebug.Common;

using Intel.DAL.Services.CommandsLibrary.Private.DalAccess;

using Intel.DAL.Services.DfxHooks;
namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    /// <summary>
    /// This partial class contains the functions for handling Control Variables
    /// 
    /// </summary>
    public partial class DalControl
    {
        /// <summary>
        /// Applies a resetbreak value to one thread. Only a one-entry array is accepted, and its
        /// first whitespace-separated token is the alias passed on, so { "X Y" } gives the thread
        /// "X". Any other count, an empty array included, ends in a CommandsErrorException that
        /// reports 1 expected value against the count given.
        /// </summary>
        private void _SetupResetBreakThread(Intel.DAL.Services.TargetTopology.LNodeThread thread, string[] breakValues)
        {
        	_log.DebugFormat("SetupResetBreak1");
        	
        	if (breakValues == null)
        	    throw new System.ArgumentNullException("breakValues");
               string[] value = null;
          
          if (breakValues.Count() == 1)
		{
                    // With a single entry this loop runs once, so value ends up holding that entry
                    // split on whitespace.
                    foreach (var  DictionaryEntry in breakValues)
                    {
                        value = DictionaryEntry.Split();
                    }

                    // Only the first token goes on to _SetupResetBreak, and any further tokens are
                    // ignored.
                    _SetupResetBreak(thread, value[0]);
		}
		else{
				// We are given a break value per thread.
		        int expectedCount = 1;
		        if (breakValues.Count() != expectedCount)
		        {
		          throw new CommandsErrorException(string.Format("Attempting to assign incorrect number of threads." +
		                "  Expected {0} values, but was given {1}", expectedCount, breakValues.Count()));
		        }
		        else
		        {
		          throw new CommandsErrorException("Unknown internal error in _SetupResetBreak.  Expected multithread CV assignment.");
		        }         
		}
        
	}
	
        /// <summary>
        /// Applies a resetbreak value across the target. A single value goes to every uncore when
        /// any exist, otherwise to every thread in threads, and with neither a
        /// CommandsErrorException is raised. Several values must match the thread count one for
        /// one, e.g. three threads with { "A", "B", "C" } receive A, B and C in enumeration order.
        /// Uncores are not used in the multi-value form.
        /// </summary>
        private void _SetupResetBreakGlobal(IEnumerable<LNodeThread> threads, string[] breakValues)
        {
        	_log.DebugFormat("SetupResetBreak1");
        	
        	if (breakValues == null)
        	    throw new System.ArgumentNullException("breakValues");
               string[] value = null;
          
          if (breakValues.Count() == 1)
		{
                    foreach (var  DictionaryEntry in breakValues)
                    {
                        value = DictionaryEntry.Split();
                    }
                    // Uncores take precedence, so while any exist a single value never reaches the
                    // threads argument.
                    if (this._uncores.Count > 0)
                    {
	                    foreach (LNodeUncore uncore in this._uncores)
	                    {
	                        _log.DebugFormat("Calling SetupResetBreak with value " + value[0]);
	                    	_SetupResetBreak(uncore, value[0]);
	                    }
	
                    }
                   else if (threads.Count() > 0) //Call Thread Level Break Function
                   {
                    	foreach(LNodeThread thread in threads)
                    	{
	                    	_log.DebugFormat("Calling SetupResetBreak with value " + value[0]);
	                        _SetupResetBreak(thread, value[0]);
                    	}
				

                   }
                   
                   else
                   {
                       // Reached only when there are no uncores and threads yields nothing.
                       throw new CommandsErrorException("No devices(enabled) found in the device tree to set this break.");

                    }
		}
		else{
				// We are given a break value per thread.
		        int expectedCount = threads.Count();
		        // The count is checked before any break is set, so a mismatch leaves every thread
		        // unchanged.
		        if (breakValues.Count() != expectedCount)
		        {
		          throw new CommandsErrorException(string.Format("Attempting to assign incorrect number of threads." +
		                "  Expected {0} values, but was given {1}", expectedCount, breakValues.Count()));
		        }
		        else
		        {
		          
		          // currentIndex pairs each thread with the entry at the same position, so the
		          // order in which threads enumerates decides which value each thread gets.
		          int currentIndex = 0;
		          foreach (LNodeThread thread in threads)
		    	{
		            _log.DebugFormat("Calling SetupResetBreak with Value = "  + breakValues[currentIndex].Split()[0]);
		            // Each entry is split on whitespace and only its first token is passed on.
		            _SetupResetBreak(thread, breakValues[currentIndex].Split()[0]);

                currentIndex++;
		    }
          }
         
}

}


    /// <summary>
    /// Programs the reset break on one node. It builds a break-manager job that requests a
    /// redirection break named by the resetbreak mapping, with the break's action taken from the
    /// alias in value. A disabled node is skipped with no error and no job. An alias that maps to
    /// no action raises a CommandsErrorException before the job runs.
    /// </summary>
    private void _SetupResetBreak(LNode nodeDevice, string value)
        {
         _log.DebugFormat("SetupResetBreak2:" + value);
          	

          if (nodeDevice.Enabled)
          {
            IJobService service = ServiceBroker.GetService<IJobService>(new object[0]);
            IJob job = service.CreateJob("SetResetBreakJob");
	    IBuilderBreakManager builder = service.GetBuilder<IBuilderBreakManager>(job.Main);

            RedirectionBreak resetBreakbreak = new RedirectionBreak(_ControlVariableToBreakName["resetbreak"]);
            EBreakAction? resetAction = ControlVariableHelpers._GetResetBreakTypeByAlias(value.ToString());
            if (!resetAction.HasValue)
            {
                throw new CommandsErrorException(string.Format("'{0}' is not a valid option for resetbreak.", value));
            }
            resetBreakbreak.Action = resetAction.Value;
            builder.RequestBreak((Intel.DAL.Builders.Break)resetBreakbreak);

            // Only an uncore or a thread is collected. Any other node kind leaves the list empty
            // and raises an error after the break request was added but before the job executes.
            List<Node> nodes = new List<Node>();

            if (nodeDevice is LNodeUncore)
			            {
			                nodes.Add(nodeDevice);
			            }
			            //Only apply this to the thread if an uncore isn't selected.
			            else if (nodeDevice is LNodeThread)
			            {
			                nodes.Add(nodeDevice);
			            }
			            if (nodes.Count == 0)
			            {
			                throw new CommandsErrorException("Unknown internal error in _SetupResetBreak.  Expected single uncore or thread.");
			            }

			            // Running the job on the collected node applies the requested break to it.
			            ExecuteJobNoData(job, nodes);
			        
                }
        }
         
        /// <summary>
        /// Requests the internal reset break for any action but Continue and releases it by name
        /// for Continue. Disabled threads are skipped without error.
        /// </summary>
        private void _SetupInternalResetBreak(LNodeThread thread, EBreakAction breakAction)
        {
            if (thread.Enabled)
            {
                IJobService service = ServiceBroker.GetService<IJobService>();
                IJob job = service.CreateJob("SetInternalResetBreakJob");
                IBuilderBreakManager builder = service.GetBuilder<IBuilderBreakManager>(job.Main);
                // The break is named through the internalresetbreak entry of the same name mapping
                // that resetbreak uses.
                RedirectionBreak breakItem = new RedirectionBreak(_ControlVariableToBreakName["internalresetbreak"], breakAction);
				breakItem.Action = breakAction;
                _log.DebugFormat("_SetupInternalResetBreak(): requesting breakType = {0}", breakItem.Action.ToString());
                if (breakAction != EBreakAction.Continue)
                {
                    builder.RequestBreak(breakItem);
                }
                else
                {
                    builder.ReleaseBreak(breakItem.Name);
                }
                // The job runs on this thread only, so each enabled thread needs its own call.
                ExecuteJobNoData(job, thread);
            }
        }

     
     /// <summary>
     /// Passes no node, so the write takes the global path of the three-argument overload.
     /// </summary>
     public void SetControlVariable(string varName, string value)
		{
			SetControlVariable(varName, value, null);
		}
     /// <summary>
      /// Sets the specified control variable
      /// </summary>
      /// <param name="varName">The name of the control variable</param>
      /// <param name="value">The new value for the control variable</param>
      
        public virtual void SetControlVariable(string varName, string value, Node node)
        {
            if (string.IsNullOrEmpty(varName))
                throw new ArgumentException("varName is null or empty");

			// These casts decide the route. A thread is tested first and then a core group; any
			// other node type, or null, goes to the global handler.
			LNodeThread thread = node as LNodeThread;
			GNodeCoreGroup coreGroup = node as GNodeCoreGroup;
          
			if (thread != null)
			{
				_SetControlVariableThread(varName, value, thread);
				return;
			}
			else if (coreGroup != null)
          {
			_SetControlVariableCoreGroup(varName, value, coreGroup);
			return;
          }
          else
	      {
	      	_SetControlVariableGlobal(varName, value);
	      	return;
	      }
        }

	/// <summary>
	/// Sets one control variable for a single thread. The definition's Name, not varName as given,
	/// drives the chain of exact, case-sensitive comparisons below. Each branch either stores the
	/// value on a service, a property or a field, or builds and runs a job. A name that matches no
	/// branch returns without any change.
	/// </summary>
	protected virtual void _SetControlVariableThread(string varName, string value, LNodeThread thread)
	{
          _log.DebugFormat("SetControlVariable {0} {1}", varName, value);
          ControlVariableDefinition controlVariableDefinition = this._GetControlVariableDefinition(varName);
          
          if (thread == null)
              throw new ArgumentNullException("thread");
              
          // listthreads always holds just this thread, so the branches that act on lists affect
          // this thread alone.
          List<LNodeThread> listthreads = new List<LNodeThread>();

          listthreads.Add(thread);
          
          if (controlVariableDefinition.IsReadOnly)
              throw new ArgumentException(string.Format("The control variable '{0}' is read-only.", varName));
              
          _log.Debug("SetControlVariable:" + varName);
          // asmmode is tested before every other name and returns at once.
          if (string.Compare(controlVariableDefinition.Name, "asmmode") == 0)
          {
              _SetAsmMode(thread, value);
              return;
          }
          
          if (string.Compare(controlVariableDefinition.Name, "breakall") == 0)
          {
          	
              // A thread whose name contains CNL cannot change breakall. The check runs before any
              // job is built, so nothing is requested.
              if (listthreads.Where<LNodeThread>(x => x.Name.Contains("CNL")).Count<LNodeThread>() > 0)
            {
				throw new CommandsErrorException(string.Format("This product does not support changing breakall."));
			}
			
			IJobService service = ServiceBroker.GetService<IJobService>();
            IJob job = service.CreateJob("BreakAllJob");
            IBuilderBreakManager builder = service.GetBuilder<IBuilderBreakManager>(job.Main);
		
            // Enum.Parse matches the value to an EBreakAll name and ignores case. A value with no
            // match makes Enum.Parse throw an ArgumentException before the break is requested.
            BreakAllBreak breakAllBreakItem = new BreakAllBreak((EBreakAll)Enum.Parse(typeof(EBreakAll), value, true));
            builder.RequestBreak(breakAllBreakItem);
            
            // With debug ports present, the job runs across pods: on every uncore if there are
            // any, otherwise on this thread. Without debug ports it runs on this thread alone.
            if (_debugPorts.Count > 0)
            {
			    List<Node> nodeDevice = new List<Node>();
			    if (_uncores.Count > 0)
			    {
			     nodeDevice.AddRange(_uncores.ToArray());
			    }
			    else if (listthreads.Count() > 0)
			    {
			     nodeDevice.Add(listthreads.ElementAt(0));
			    }
			    ExecuteJobNoDataMultiPod(job, nodeDevice);
			}
			else
			{
			ExecuteJobNoData(job, thread);
			}
            
          }
          else if (string.Compare(controlVariableDefinition.Name, "cip") == 0)
          {
              thread.GetService<IServiceExecutionControl>();
              // The value is evaluated as a linear address in the context of this thread before
              // the execution address is changed.
              TargAddr tmp = AddressConverter.EvaluateToAddress(thread, value, "linear", null, this);
              _SetExecutionAddress(thread, tmp);
              return;
          }
          else if (string.Compare(controlVariableDefinition.Name, "coregroups") == 0)
          {
              // The list is replaced, not merged, and entries are not trimmed, so "a, b" stores
              // "a" and " b".
              string[] coregroup = value.Split(',');
              this.CoreGroupsControlVariable = new List<string>(coregroup);
              return;
          }
          else if (string.Compare(controlVariableDefinition.Name, "etrace") == 0)
          {
              // The alias is checked before the halt state, so an invalid alias is reported even
              // while the thread runs.
              TraceType? traceType = ControlVariableHelpers._GetTraceTypeByAlias(value);
              
              if (!traceType.HasValue)
              {
                  throw new CommandsErrorException(string.Format("'{0}' is not a valid option for etrace.", value));
              }
              
               // etrace may change only while ishalted reads exactly "1". Any other reading is
               // treated as running and raises an error.
               string haltstate =GetControlVariable("ishalted",thread);
          	if (haltstate.CompareTo("1") != 0)
          	{
				throw new CommandsErrorException("Operation not allowed while the processor is in a 'running' state.");
      		}

              _SetEtraceToDfxHook(thread, traceType.Value);
              return;
          }
          else if (string.Compare(controlVariableDefinition.Name, "debugprotect") == 0
	            || string.Compare(controlVariableDefinition.Name, "machinecheckbreak") == 0
	          	|| string.Compare(controlVariableDefinition.Name, "shutdownbreak") == 0
	          	|| string.Compare(controlVariableDefinition.Name, "smmentrybreak") == 0
	          	|| string.Compare(controlVariableDefinition.Name, "smmexitbreak") == 0
	          	|| string.Compare(controlVariableDefinition.Name, "vmlaunchbreak") == 0
	          	|| string.Compare(controlVariableDefinition.Name, "vmclearbreak") == 0
				|| string.Compare(controlVariableDefinition.Name, "drprotect") == 0
				|| string.Compare(controlVariableDefinition.Name, "enableoxmdebug") == 0
	            )
          {   
              // Each of these names maps to a redirection break. The value is split into
              // per-thread entries, each entry is turned into a boolean, and the array goes to
              // _SetupRedirectionBreakThread together with the mapped break name.
              bool[] breakValue = ControlVariableHelpers._GetMultiBooleansFromValues(ControlVariableHelpers._SplitMultiThreadCvAssignment(value));
              _SetupRedirectionBreakThread(thread, _ControlVariableToBreakName[controlVariableDefinition.Name], breakValue);

          }
	          else if (string.Compare(controlVariableDefinition.Name, "globalpath") == 0)
	          {
	          	// If the thread has no ISourceCode service, the value is not stored and the method
	          	// falls through to its end.
	          	ISourceCode si = thread.GetService<ISourceCode>();
	           if (si != null)
	                              {
	                                  // String.Clone returns the same instance, so the stored path
	                                  // is the string as given.
	                                  si.GlobalPath = value.Clone() as string;
									  return;
	                              }
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "spath") == 0)
	          {
	          		 ISourceCode si = thread.GetService<ISourceCode>();
	                          if (si != null)
	                              {
	                                  si.SourcePath = value.Clone() as string;
	                                  return;
	                              }
	          }

	          else if (string.Compare(controlVariableDefinition.Name, "initbreak") == 0)
	          {
	              if ((_uncores.Count == 0) && (listthreads.Count == 0))
	                  throw new CommandsErrorException("No devices found in the device list to program this break");

	              // The value is split into per-thread entries before the init break is set on
	              // this thread.
	              string[] breakValues = ControlVariableHelpers._SplitMultiThreadCvAssignment(value);

	              _log.DebugFormat("Calling _SetupInitBreak:");
	              _SetupInitBreakThread(thread, breakValues);
	              return;
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "manualscans") == 0)
	          {
	              // manualscans, boundaryscanvalidate and shiftverify each take one boolean, and
	              // the thread is not passed to their setters.
	              bool breakValue = ControlVariableHelpers._GetBooleanFromValue(value);
	              _EnableManualScans(breakValue);
	              return;
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "boundaryscanvalidate") == 0)
	          {
	              bool breakValue = ControlVariableHelpers._GetBooleanFromValue(value);
	              _EnableBoundaryScanValidate(breakValue);
	              return;
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "shiftverify") == 0)
	          {
	              bool breakValue = ControlVariableHelpers._GetBooleanFromValue(value);
	              _EnableShiftVerify(breakValue);
	              return;
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "resetbreak") == 0)
	          {
	              if ((_uncores.Count == 0) && (listthreads.Count ==0))
	                  throw new CommandsErrorException("No devices found in the device list to program this break");

	              // _SetupResetBreakThread accepts a single entry only, so a value that splits
	              // into several entries raises an error there.
	              string[] breakValues = ControlVariableHelpers._SplitMultiThreadCvAssignment(value);

	              _log.DebugFormat("Calling SetupResetBreak:");
	              _SetupResetBreakThread(thread, breakValues);
	              return;
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "vmexitbreak") == 0)
	          {
	              string breakName = _ControlVariableToBreakName[controlVariableDefinition.Name];
	              // vmexitbreak turns each per-thread entry into a ulong through the VM-exit alias
	              // table instead of into a boolean.
	              ulong[] breakValue = ControlVariableHelpers._GetMultiValuesForVmExitAliases(ControlVariableHelpers._SplitMultiThreadCvAssignment(value));
	              _SetupRedirectionBreakThread(thread, breakName, breakValue);
	              return;
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "reconfigwaittime") == 0)
	          {
	              // The timing and retry settings that follow are stored on the topology service,
	              // not on this thread. Convert.ToInt32 throws FormatException on non-numeric text
	              // and OverflowException outside the Int32 range.
	              _serviceBroker.GetService<IServiceTargetTopology>().ReconfigOnPowerWaitTime = Convert.ToInt32(value);
	              return;
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "reconfigtimeout") == 0)
	          {
	              _serviceBroker.GetService<IServiceTargetTopology>().ReconfigTimeout = Convert.ToInt32(value);
	              return;
	          }
		      else if (string.Compare(controlVariableDefinition.Name, "forcereconfigtimeout") == 0)
			  {
			    // forcereconfigtimeout is the only integer setting here that is kept in a field of
			    // this class.
			    _forcereconfigTimeout = Convert.ToInt32(value);
			    return;
			  }
	          else if (string.Compare(controlVariableDefinition.Name, "halttimeout") == 0)
	          {
	              _serviceBroker.GetService<IServiceTargetTopology>().HaltTimeout = Convert.ToInt32(value);
	              return;
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "jobexecutiontimeout") == 0)
	          {
	              _serviceBroker.GetService<IServiceTargetTopology>().JobExecutionTimeout = Convert.ToInt32(value);
	              return;
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "num_halt_retries") == 0)
	          {
	              _serviceBroker.GetService<IServiceTargetTopology>().NumHaltRetries = Convert.ToInt32(value);
	              return;
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "num_devicediscovery_attempts") == 0)
	          {
	              _serviceBroker.GetService<IServiceTargetTopology>().NumDeviceDiscoveryAttempts = Convert.ToInt32(value);
	              return;
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "resettaponhaltfailure") == 0)
	          {
	              // These flags are parsed with _GetBooleanFromValue and are also stored on the
	              // topology service.
	              _serviceBroker.GetService<IServiceTargetTopology>().ResetTapOnHaltFailure = ControlVariableHelpers._GetBooleanFromValue(value);
	              return;
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "disabletargetpowercheckforjtagscans") == 0)
	          {
	              _serviceBroker.GetService<IServiceTargetTopology>().DisableTargetPowerCheckForJtagScans = ControlVariableHelpers._GetBooleanFromValue(value);
	              return;
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "disabletapstatuspollforprdyafterpir") == 0)
	          {
	              _serviceBroker.GetService<IServiceTargetTopology>().DisableTapStatusPollForPrdyAfterPir = ControlVariableHelpers._GetBooleanFromValue(value);
	              return;
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "postpackagewakeupwaittime") == 0)
	          {
	              _serviceBroker.GetService<IServiceTargetTopology>().PostPackageWakeupWaitTime = Convert.ToInt32(value);
	              return;
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "stepintoexception") == 0)
	          {
	              // Only the first per-thread entry is applied, so with several values the later
	              // ones are ignored.
	              bool[] breakValue = ControlVariableHelpers._GetMultiBooleansFromValues(ControlVariableHelpers._SplitMultiThreadCvAssignment(value));
	              _SetupBreakManagerStepIntoException(thread, breakValue[0]);
	              return;
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "releaseallthreadswhilestepping") == 0)
	          {
	              bool boolValue = ControlVariableHelpers._GetBooleanFromValue(value);
	              // listthreads holds only this thread, so this loop runs once.
	              foreach (LNodeThread aliasThread in listthreads)
	              {
	                  _SetupBreakManagerReleaseAllThreadsWhileStepping(aliasThread, boolValue);
	              }
	              return;
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "keepprobemoderedirectionset") == 0)
	          {
	              // As with stepintoexception, only the first entry is applied. The count is
	              // logged to show how many entries were given.
	              bool[] breakValue = ControlVariableHelpers._GetMultiBooleansFromValues(ControlVariableHelpers._SplitMultiThreadCvAssignment(value));
	              _log.DebugFormat("Count = " + breakValue.Count<bool>());
	              _SetupKeepProdeModeRedirectionSet(thread, breakValue[0]);
	              return;
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "keepprobemoderedirectioncleared") == 0)
	          {
	              bool[] breakValue = ControlVariableHelpers._GetMultiBooleansFromValues(ControlVariableHelpers._SplitMultiThreadCvAssignment(value));
	              // Only the first entry is applied here as well.
	              _SetupKeepProdeModeRedirectionCleared(thread, breakValue[0]);
	              return;
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "keepturbodisandfreezeiafrequserdefined") == 0)
	          {
	              bool boolValue = ControlVariableHelpers._GetBooleanFromValue(value);
	              // Stored directly on this thread's execution-control service instead of going
	              // through a job.
	              thread.GetService<IServiceExecutionControl>().KeepTurboDisandFreezeIAFreqUserDefined = boolValue;
	              return;
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "enterpmmethod") == 0)
	          {
              // The alias is mapped to an EPMEnterMethod. An unknown alias yields null and raises
              // an error before anything is changed.
              EPMEnterMethod? pmEnterMode = ControlVariableHelpers._GetEnterPMModeTypeByAlias(value);
              
              if (!pmEnterMode.HasValue)
              {
                  throw new CommandsErrorException(string.Format("'{0}' is not a valid option for enterpmmethod.", value));
              }

	              thread.GetService<IServiceExecutionControl>().PMEnterMethod = pmEnterMode.Value;
	              return;
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "internalresetbreak") == 0)
	          {
              // The same alias table as resetbreak is used.
              EBreakAction? resetStatus = ControlVariableHelpers._GetResetBreakTypeByAlias(value);
             
              if (!resetStatus.HasValue)
              {
                  throw new CommandsErrorException(string.Format("'{0}' is not a valid option for internalresetbreak.", value));
              }
	          
		
	              _SetupInternalResetBreak(thread, resetStatus.Value);
	              return;
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "minstatelevel") == 0)
	          {
	              // SetThreadValue receives the thread list, a parser for the input and a setter.
	              // minstatelevel and minstatelevelcurrent share the parser and differ only in the
	              // setter.
	              ControlVariableHelpers.SetThreadValue(listthreads, _GetMinStateLevelInputValue, _SetMinStateLevel, value);
	              return;
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "minstatelevelcurrent") == 0)
	          {
	              ControlVariableHelpers.SetThreadValue(listthreads, _GetMinStateLevelInputValue, _SetMinStateLevelCurrent, value);
	              return;
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "savestateondemand") == 0)
	          {
	              // savestateondemand goes through the same SetThreadValue path with its own
	              // parser and setter.
	              ControlVariableHelpers.SetThreadValue(listthreads, _GetSaveStateOnDemandInputValue, _SetSaveStateOnDemand, value);
	              return;
	          }
	          else if (string.Compare(controlVariableDefinition.Name, "fastmemoryreadenable") == 0)
	          {
	              bool breakValue = ControlVariableHelpers._GetBooleanFromValue(value);
	              // The mode is written and then read back. If the service keeps a different
	              // value, the device does not support that mode and an error is raised.
	              thread.GetService<IServiceMemAddr>().FastReadMemoryEn = breakValue;
	              if (thread.GetService<IServiceMemAddr>().FastReadMemoryEn != breakValue)
	                  throw new CommandsErrorException(string.Format("This mode of operation is not supported by this device."));
	              return;
	          }
	}


	/// <summary>
	/// Handles writes aimed at a core group. The variable's definition is looked up and read-only
	/// variables are rejected with an ArgumentException before the write goes further.
	/// </summary>
	protected virtual void _SetControlVariableCoreGroup(string varName, string value, GNodeCoreGroup coreGroup)
	{
          _log.DebugFormat("SetControlVariableCoreGroup {0} {1}", varName, value);
          ControlVariableDefinition controlVariableDefinition = this._GetControlVariableDefinition(varName);

          if (_coreGroups != null && coreGroup != null)
          {
          	List<GNodeCoreGroup> listcorgroups = new List<GNodeCoreGroup>();
              listcorgroups.Add(coreGroup);
           }             

          // The read-only check comes after the lookup, so the name has to resolve before it is
          // tested.
          if (controlVariableDefinition.IsReadOnly)
              throw new ArgumentException(string.Format("The control variable '{0}' is read-only.", varName));

          _log.DebugFormat("SetControlVariableCoreGroup: {0} ... Proceeding!", varName);
          
          if (coreGroup == null)
          {
          	  _log.DebugFormat("Default thread null");
          	  if (_coreGroups.Count > 0)
          	  {
          	  	GNodeCoreGroup coregrp = _coreGroups[0];
          	  }
          }
    	}
    }}
