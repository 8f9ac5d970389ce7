using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using log4net;
using Intel.Composite.Interface;
using Intel.DAL.Builders;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.IState;
using Intel.DAL.ServiceUtils.Private.State;
using Intel.DAL.Services.BreakManager;
using Intel.DAL.Services.CommandsLibrary;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.ExecutionControl;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.RegBus;
using Intel.DAL.Services.RunControlManager;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    /// <summary>This class provides DAL-based implementations of the ICmdLibControl interface.</summary>
    public partial class DalControl : MarshalByRefObject, IServiceCommandsLibrary, ICmdLibControl,
        ICommandSets
    {
        #region ICmdLibControl Interface Implementations

        /// <summary>Executes a job on multiple devices and returns a state object containing the results.</summary>
        /// <param name="job">The job to execute.</param>
        /// <param name="devices">The devices on which to execute the job.</param>
        /// <returns>Job state.</returns>
        public IStateNav ExecuteJobMultiPod(IJob job, List<Node> devices)
        {
            if (job == null)
            {
                throw new ArgumentNullException("job");
            }
            if (devices == null)
            {
                throw new ArgumentNullException("devices");
            }
            if (devices.Count == 0)
            {
                throw new ArgumentException("The 'devices' list cannot be empty.", "devices");
            }

            // Reconfig mode indication available.
            if (BlockOnReconfig())
            {// Get the new nodes from the new topology which matching the original ones, which they were thrown out.
                devices = _RemapNodes(devices);
            }

            if (_log.IsDebugEnabled)
            {
                StringBuilder names = new StringBuilder();
                foreach (Node device in devices)
                {
                    if (names.Length > 0)
                    {
                        names.Append(", ");
                    }
                    names.Append(_GetDeviceName(device));
                }
                _log.DebugFormat("ExecuteJob(job = '{0}', devices = [{1}]) in", job.Name, names);
            }

            IStateNav data = null;
            IExecutionReceipt jobReceipt = null;

            try
            {
                IServiceTargetTopology sttService = ServiceBroker.GetService<IServiceTargetTopology>();
                List<LNode> globalContextThreads = GetGlobalContextThreads().ToList<LNode>();

                // Only the first global context thread is used to find the domain, so this assumes
                // all of them share one domain; an empty list throws here and goes through the
                // catch below.
                LNodeDomain lNodeDomain = (LNodeDomain)globalContextThreads[0].FindAncestor<LNodeDomain>();
                PNodeDomain pNodeDomain = sttService.GetDomainPNode(lNodeDomain.Name);
                List<PNodeDebugPort> debugPorts = GetSyncTriggerDebugPorts(pNodeDomain);
                // A null list means no sync-trigger ports, and the job runs once on the given
                // devices; an empty, non-null list runs nothing and returns null.
                if (debugPorts != null)
                {
                    foreach (PNodeDebugPort debugPort in debugPorts)
                    {
                        // Every thread behind this debug port, of any enabled state, is passed to
                        // the job, not just the devices the caller gave; the caller's list only
                        // matters when no sync-trigger ports are found.
                        List<Node> Threads = sttService.FindAllThreadsOnTheSameDebugPort(debugPort, EEnabledType.Any).Cast<Node>().ToList();

                        // Strings are immutable, so this Insert builds a new string that is
                        // dropped; the job name is left as it was.
                        job.Name.Insert(job.Name.Count(), "- Pod " + debugPort.HardwareID.ToString());
                        // The previous port's receipt is disposed before the next port runs.
                        if (jobReceipt != null)
                        {
                            jobReceipt.Dispose();
                        }
                        jobReceipt = job.Execute(Threads);
                        // The receipt is published before WaitCompletion so that CancelOperation,
                        // called during the wait, can reach the running job.
                        _SetCurrentJobReceipt(jobReceipt);
                        jobReceipt.WaitCompletion();

                        // A cancel shows up as a receipt status rather than an exception, so it is
                        // turned into CommandsOperationCanceledException here; any ports after
                        // this one are not run.
                        if (jobReceipt.Status == EExecutionStatus.Canceled)
                        {
                            throw new CommandsOperationCanceledException();
                        }
                        // Each port overwrites data, so the returned state is the one from the
                        // last debug port in the list.
                        data = jobReceipt.GetData();
                    }
                }
                else
                {
                    jobReceipt = job.Execute(devices);
                    _SetCurrentJobReceipt(jobReceipt);
                    jobReceipt.WaitCompletion();

                    if (jobReceipt.Status == EExecutionStatus.Canceled)
                    {
                        throw new CommandsOperationCanceledException();
                    }
                    data = jobReceipt.GetData();
                }
            }
            catch (Exception e)
            {
                _log.ErrorFormat("ExecuteJob() error: {0}{1}", Environment.NewLine, e);
                _HandleBrokenWriteBackException(e);
                _HandleBrokenTDefException(e, null);
                throw;
            }
            finally
            {
                // The receipt from the last job started is disposed here; on the per-port path,
                // earlier receipts were disposed in the loop.
                if (jobReceipt != null)
                {
                    _log.Debug("ExecuteJob(IJob, List<Node>): Disposing of job receipt.");
                    jobReceipt.Dispose();
                }

                // The current receipt is always cleared, so a later CancelOperation finds no job
                // and does nothing.
                _SetCurrentJobReceipt(null);
            }

            // The state is formatted only when debug logging is on, because formatting the whole
            // state tree costs time.
            if (_log.IsDebugEnabled)
            {
                String dataFormatted = GetFormattedState(data, true);
                _log.DebugFormat("ExecuteJob() out: data = {0}{1}", Environment.NewLine, dataFormatted);
            }
            return data;
        }

        /// <summary>Cancels the currently running command.</summary>
        public void CancelOperation()
        {
            _log.Debug("CancelOperation() in");

            IExecutionReceipt jobReceipt = _GetCurrentJobReceipt();
            if (jobReceipt != null)
            {
                // The flag is set before CancelJob so that code checking it while the job winds
                // down already sees the cancel.
                _operationCanceled = true;
                _log.Info("Job is running, canceling job...");
                // Cancelling also powers the target down; with no job running, this method changes
                // nothing.
                jobReceipt.CancelJob(ECancelOption.PowerDown);
                _log.Info("Job canceled.");
            }

            _log.Debug("CancelOperation() out");
        }

        /// <summary>Gets the device node (as specified by the underlying DAL implementation for the target) that represents a device (thread, uncore, etc.) in the system.</summary>
        /// <param name="deviceID">The device ID for which to find a node.</param>
        /// <returns>The corresponding node.</returns>
        public LNode GetDeviceNodeForID(uint deviceID)
        {
            LNode retval = null;
            _AcquireDevicesWriterLock("Getting a device node for a device ID.");
            try
            {
                // The ID map is built once, on first use, while the writer lock is held, and stays
                // cached from then on; an unknown ID gives null rather than an exception.
                if (_nodesByDeviceID == null)
                {
                    _nodesByDeviceID = new Dictionary<uint, LNode>();
                    _GetNodesByLegacyDeviceID(_nodesByDeviceID, GetLogicalDeviceTree());
                }
                if (_nodesByDeviceID.ContainsKey(deviceID))
                {
                    retval = _nodesByDeviceID[deviceID];
                }
            }
            finally
            {
                _ReleaseDevicesWriterLock();
            }
            return retval;
        }

        /// <summary>Gets the uncore elements.</summary>
        public LNodeUncore[] GetUncores()
        {
            return _uncores.ToArray();
        }

        /// <summary>Gets the current device tree change indicator.</summary>
        /// <returns>The device tree change indicator.</returns>
        public uint GetDeviceTreeChangeIndicator()
        {
            return _devicetreeChangeIndicator;
        }

        /// <summary>Gets the physical address of the instruction currently being executed on a thread.</summary>
        /// <param name="thread">The thread for which to find the execution address.</param>
        /// <returns>Execution address.</returns>
        public TargAddr GetExecutionAddress(LNodeThread thread)
        {
            _log.DebugFormat("_GetExecutionAddress(thread = '{0}') in", thread.Name);

            IJobService jobService = ServiceBroker.GetService<IJobService>();
            IJob job = jobService.CreateJob("GetExecAddressJob");
            IBuilderExecutionControl bldrExecCtrl = jobService.GetBuilder<IBuilderExecutionControl>(job.Main);
            // A null argument asks for the execution point with no further options; the state key
            // read below must match the name this builder writes.
            bldrExecCtrl.GetExecutionPoint(null);
            // This runs synchronously on the single thread, so it blocks until the job completes
            // and can be cancelled like any other job.
            IStateNav state = ExecuteJob(job, thread);
            TargAddr retval = (TargAddr)((IStateAccess)state).ReadObj("ExecutionPoint");

            _log.DebugFormat("_GetExecutionAddress() out: {0}", retval);
            return retval;
        }

        /// <summary>Gets the Regbus Function Definitions</summary>
        /// <param name="device">The device of interest.</param>
        /// <returns>Definitions.</returns>
        public FunctionDefinition[] GetFunctionDefinitions(LNode device)
        {
            _log.DebugFormat("GetFunctionDefinitions(device = {0}) in", device.Name);

            List<FunctionDefinition> defs = new List<FunctionDefinition>();

            // A device whose Jtag node is not a PNodeTap has no register bus, and the result is an
            // empty array.
            PNodeTap pTap = device.Jtag as PNodeTap;
            if (pTap != null)
            {
                IServiceRegBus regbus = null;
                try
                {
                    regbus = pTap.GetService<IServiceRegBus>();
                }
                catch (ServiceRegistryException ex0)
                {
                    string extype = string.Empty;
                    if (ex0.InnerException != null)
                    {
                        extype = string.Format("{0}: {1}", ex0.InnerException.GetType().Name, ex0.InnerException.Message);
                    }
                    else
                    {
                        extype = string.Format("{0}: {1}", ex0.GetType().Name, ex0.Message);
                    }

                    _log.ErrorFormat("Failed to get Regbus service from device '{0}', probably not supported on that device{1}  {2}", device.Name, Environment.NewLine, extype);
                }
                catch (Exception ex1)
                {
                    _log.ErrorFormat("Problem getting RegBus Service from device '{0}'.  Ignoring device...{1}{2}", device.Name, Environment.NewLine, ex1);
                }

                if (regbus != null)
                {
                    try
                    {
                        _log.DebugFormat("Getting regbus names for device {0}...", device.Name);
                        string[] busNames = regbus.RegBusesList();
                        _log.DebugFormat("Number of regbus names found is {0}", busNames.Length);
                        foreach (string busName in busNames)
                        {
                            // Each bus is queried on its own, so one bad bus is logged and skipped
                            // without losing the definitions from the others.
                            try
                            {
                                _log.DebugFormat("  Querying regbus information on bus '{0}'...", busName);
                                IRegBusInfoQuery regBusInfoQuery = regbus.RegBusInfoQuery(busName);

                                _log.DebugFormat("Getting function definitions for bus {0}", busName);
                                FunctionDefinition def = regBusInfoQuery.GetFunctionDefinitions();
                                // Definitions with no name are dropped; access rights come from
                                // the query object, not from the definition.
                                if (!string.IsNullOrEmpty(def.Name))
                                {
                                    def.Access = regBusInfoQuery.eAccessability;
                                    defs.Add(def);
                                }
                            }
                            catch (Exception ex2)
                            {
                                _log.ErrorFormat("Error getting function definitions on bus {0}\n{1}", busName, ex2);
                            }
                        }

                        // This whole dump only runs at debug level; it lists every function with
                        // its parameters as name[bits]=default, for example "addr[32]=0".
                        if (_log.IsDebugEnabled)
                        {
                            StringBuilder sb = new StringBuilder();
                            foreach (FunctionDefinition regfdef in defs)
                            {
                                FunctionDefinition fdef = regfdef;
                                StringBuilder argsb = new StringBuilder();
                                StringBuilder parms = new StringBuilder();
                                foreach (ParameterDefinition p in fdef.Parameters)
                                {
                                    if (parms.Length > 0)
                                    {
                                        parms.Append(", ");
                                    }
                                    parms.AppendFormat("{0}[{1}]", p.Name, p.BitLength);
                                    if (p.DefaultValue != null)
                                    {
                                        parms.AppendFormat("={0}", p.DefaultValue);
                                    }
                                    argsb.AppendFormat("    {0} -- {1}\n", p.Name, p.Description);
                                }

                                sb.AppendFormat("\n{0}({1}) [{2}]\n", fdef.Name, parms.ToString(), fdef.Access);
                                sb.AppendFormat("  Summary:\n    {0}\n", fdef.Comments.Summary);
                                sb.AppendFormat("  Arguments:\n{0}", argsb.ToString());
                                sb.AppendFormat("  Returns:\n    {0}\n", fdef.Comments.Returns);
                                sb.AppendFormat("  Description:\n    {0}", fdef.Comments.Description);
                                sb.Append("\n");
                            }
                            _log.Debug(sb.ToString());
                        }
                    }
                    catch (Exception ex3)
                    {
                        _log.ErrorFormat("Error querying for bus function definitions!\n{0}", ex3);
                    }
                }
            }
            _log.DebugFormat("GetFunctionDefinitions() out");
            return defs.ToArray();
        }

        /// <summary>
        /// Events 0 and 1 toggle the BCLK pair and 2 and 3 the power pair; setting one event of a
        /// pair always resets the other, so only one state shows at a time. Other values do
        /// nothing.
        /// </summary>
        private void _setEvent(int iEvent)
        {
            if ((iEvent == 0))
            {
                this._bclkRestoreEvent.Reset();
                this._bclkLossEvent.Set();
            }
            else if ((iEvent == 1))
            {
                this._bclkLossEvent.Reset();
                this._bclkRestoreEvent.Set();
            }
            else if ((iEvent == 2))
            {
                this._powerRestoreEvent.Reset();
                this._powerLossEvent.Set();
            }
            else if ((iEvent == 3))
            {
                this._powerLossEvent.Reset();
                this._powerRestoreEvent.Set();
            }
        }
        #endregion

        #region ICommandSets Implementation

        /// <summary>Gets the feature-based command sets represented as an ICommandSets interface.</summary>
        public ICommandSets CommandSets
        {
            // The controller is its own command-set provider, and every Get call returns a new
            // command object bound to this controller.
            get { return this; }
        }

        /// <summary>Gets the command set for asm/dasm commands.</summary>
        public virtual IAsmDasmCommands GetAsmDasmCommands() { return new DalAsmDasmCommands(this); }
        /// <summary>Gets the command set for cache commands.</summary>
        public virtual ICacheCommands GetCacheCommands() { return new DalCacheCommands(this); }
        /// <summary>Gets the command set for configure commands.</summary>
        public virtual IConfigureCommands GetConfigureCommands() { return new DalConfigureCommands(this); }
        /// <summary>Gets the command set for CRB commands.</summary>
        public virtual ICrbCommands GetCrbCommands() { return new DalCrbCommands(this); }
        /// <summary>Gets the command set for Debug Port commands.</summary>
        public virtual IDebugPortCommands GetDebugPortCommands() { return new DalDebugPortCommands(this); }
        /// <summary>Gets the command set for execution commands.</summary>
        public virtual IExecutionCommands GetExecutionCommands() { return new DalExecutionCommands(this); }
        /// <summary>Gets the command set for general commands.</summary>
        public virtual IGeneralCommands GetGeneralCommands() { return new DalGeneralCommands(this); }
        /// <summary>Gets the command set for GDXC-related commands.</summary>
        public virtual IGdxcCommands GetGdxcCommands() { throw new NotImplementedException("IGdxcCommands are no longer supported"); }
        /// <summary>Gets the IA32 hooks command set.</summary>
        public virtual IHooksCommands GetHooksCommands() { return new DalHooksCommands(this); }
        /// <summary>Gets the command set for performance and diagnostics commands.</summary>
        public virtual IPerfDiagCommands GetPerfDiagCommands() { return new DalPerfDiagCommands(this); }
        /// <summary>Gets the command set for scan commands.</summary>
        public virtual IScanCommands GetScanCommands() { return new DalScanCommands(this); }
        /// <summary>Gets the command set for session commands.</summary>
        public virtual ISessionCommands GetSessionCommands() { return new DalSessionCommands(this); }
        /// <summary>Gets the command set for source debug commands.</summary>
        public virtual ISourceDebugCommands GetSourceDebugCommands() { return new DalSourceDebugCommands(this); }
        /// <summary>Gets the command set for trace commands.</summary>
        public virtual ITraceCommands GetTraceCommands() { return new DalTraceCommands(this); }
        /// <summary>Gets the command set for VMCS commands.</summary>
        public virtual IVmcsCommands GetVmcsCommands() { return new DalVmcsCommands(this); }

        /// <summary>Gets the command set for Software Events commands.</summary>
        /// <returns>ISECommands.</returns>
        public ISECommands GetSECommands() { return new DalSECommands(this); }
        /// <summary>
        /// These labels are indexed by event number, so their order must match the event values 0
        /// through 6.
        /// </summary>
        private static string[] _hwEventLabels = {
													 "0 (BCLK Fail)", //Event.BCLK_LOSS
													 "1 (BCLK Restored)", //Event.BCLK_RESTORE
													 "2 (Target Power fail)", // Event.POWER_LOSS
													 "3 (Target Power Restored)", //Event.POWER_RESTORE
													 "4 (Target Reset occurred)", //Event.RESET_OCCURRED
													 "5 (A TAP.7 device reset occurred)", //Event.TAP7_RESET_OCCURRED
													 "6 (A TAP.7 device went offline)", //Event.TAP7_OFFLINE
                                                 };
        #endregion
    }
}
