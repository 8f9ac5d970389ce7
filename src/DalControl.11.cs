/*
 * Runs DAL jobs on target devices and wraps state reads and writes, register-definition lookups
 * and sync-trigger debug port discovery on top of them. GetStateValue and SetStateValue build a
 * one-step job through the job service's state builder and hand it to ExecuteJob. ExecuteJob waits
 * for any topology reconfiguration, remaps stale nodes, executes, waits for completion and
 * disposes the receipt. The ExecuteJob and ExecuteJobNoData variants keep the running receipt in a
 * lock-guarded field for the duration of the run and clear it afterwards. They pass failures to
 * two handlers that turn specific builder and TDEF errors into CommandsErrorException before the
 * rest are rethrown. ExecuteJobNoDataMultiPod uses GetSyncTriggerDebugPorts to split one run
 * across the debug ports of a sync chain.
 */
namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    using Intel.Composite.Interface;
    using Intel.DAL.Builders;
    using Intel.DAL.Builders.DfxHooks;
    using Intel.DAL.Builders.PreScan;
    using Intel.DAL.Common.BinaryUtilities;
    using Intel.DAL.Common.IState;
    using Intel.DAL.ServiceUtils.Private;
    using Intel.DAL.Services.CommandsLibrary.Common;
    using Intel.DAL.Services.CommandsLibrary.Private.DalAccess;
    using Intel.DAL.Services.DfxHooks;
    using Intel.DAL.Services.ExecutionControl;
    using Intel.DAL.Services.Job;
    using Intel.DAL.Services.PreScan;
    using Intel.DAL.Services.RegBus;
    using Intel.DAL.Services.RunControlManager;
    using Intel.DAL.Services.SoftwareDebug;
    using Intel.DAL.Services.TargetTopology;
    using log4net;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Management;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;
    using System.Text;
    using System.Threading;
    using ExpressionEvaluator;

    public partial class DalControl
        : MarshalByRefObject, IServiceCommandsLibrary, ICmdLibControl, ICommandSets
    {
        /// <summary>
        /// Reads one state path from a device and returns its value: a BitData when the read
        /// produced one, otherwise whatever ReadObj gives, or null when ExecuteJob returned no nav.
        /// Both arguments are required; an empty query is rejected before any job is built.
        /// </summary>
        public object GetStateValue(Node device, string stateQuery)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            if (string.IsNullOrEmpty(stateQuery))
            {
                throw new ArgumentNullException("stateQuery");
            }

            _log.DebugFormat("GetStateValue(device = {0}, stateQuery = {1}) in", device, stateQuery);

            // An empty result after stripping is treated as the root of the device state tree,
            // which has no single value, so it is rejected rather than submitted.
            stateQuery = this._StripDeviceNameFromSNLQuery(device, stateQuery);
            if (string.IsNullOrEmpty(stateQuery))
            {
                throw new CommandsErrorException("Cannot get a value for the root node of a device state tree.");
            }

            _log.DebugFormat("GetStateValue(): submitted query: {0}", stateQuery);

            IJobService jobSvc = this.ServiceBroker.GetService<IJobService>();
            IJob job = jobSvc.CreateJob("GetStateValueJob");
            // Only a Read step is queued on the job's main builder here; nothing reaches the
            // target until ExecuteJob runs the job.
            jobSvc.GetBuilder<IBuilderState>(job.Main).Read(stateQuery);

            // ExecuteJob does the reconfiguration wait, node remap, completion wait, cancel check
            // and receipt disposal, and converts known builder and TDEF errors, so none of that is
            // repeated here.
            IStateNav stateNav = this.ExecuteJob(job, device);

            object retVal = null;
            if (stateNav != null)
            {
                // The value for the query is taken from the first child of the returned nav.
                stateNav.MoveToFirstChild();
                // The as-cast yields null for any non-BitData value, which is how such values fall
                // through to ReadObj below.
                retVal = stateNav.Read() as BitData;
                if (retVal == null)
                {
                    retVal = stateNav.ReadObj();
                }
            }

            _log.DebugFormat("GetStateValue() out: {0} (type = {1})", retVal, (retVal != null ? retVal.GetType() : null));
            return retVal;
        }

        /// <summary>
        /// Accepts only BitData, StateNode or IStateNav values. Shadow-register failures are logged
        /// and rethrown, so the caller learns that the write failed.
        /// </summary>
        public void SetStateValue(Node device, string stateQuery, object value)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            if (string.IsNullOrEmpty(stateQuery))
            {
                throw new ArgumentNullException("stateQuery");
            }

            if (value == null)
            {
                throw new ArgumentNullException("value cannot be null.");
            }

            // Any other type, such as a plain int, is rejected here; callers can pack integers
            // into BitData first with ArrayToBitData.
            if (!((value is BitData) || (value is StateNode) || (value is IStateNav)))
            {
                throw new ArgumentException("Data type must be a BitData, StateNode, or IStateNav object", "value");
            }

            _log.DebugFormat("SetStateValue(device = {0}, stateQuery = {1}, value = {2}) in", device, stateQuery, (value != null ? value : "<NULL>"));

            // As in GetStateValue, a query that strips down to nothing would target the root of
            // the device state tree and is refused.
            stateQuery = this._StripDeviceNameFromSNLQuery(device, stateQuery);
            if (string.IsNullOrEmpty(stateQuery))
            {
                throw new CommandsErrorException("Cannot set a value on the root node of a device state tree.");
            }

            _log.DebugFormat("SetStateValue(): submitted query: {0}, value = {1}", stateQuery, value);

            IStateNav stateNav = null;
            // A StateNode is written through its CachedStateNav; when that is null the node cannot
            // be committed, and the method stops before any job is created.
            if (value is StateNode)
            {
                stateNav = (value as StateNode).CachedStateNav;
                if (stateNav == null)
                {
                    string errMsg = "The provided StateNode object is already part of the DAL state and cannot be committed.";
                    this._log.DebugFormat("SetStateValue() error:{0}{1}", Environment.NewLine, errMsg);
                    throw new CommandsErrorException(errMsg);
                }
            }
            else if (value is IStateNav)
            {
                stateNav = value as IStateNav;
            }

            try
            {
                IJobService jobSvc = this.ServiceBroker.GetService<IJobService>();
                IJob job = jobSvc.CreateJob("SetStateValueJob");
                IBuilderState stateBuilder = jobSvc.GetBuilder<IBuilderState>(job.Main);
                // stateNav is set only for StateNode and IStateNav values, so for those the nav
                // overload of Write is queued; BitData values go through the BitData overload just
                // below.
                if (stateNav != null)
                {
                    stateBuilder.Write(stateQuery, stateNav);
                }

                if (value is BitData)
                {
                    stateBuilder.Write(stateQuery, value as BitData);
                }

                // The returned nav is not needed; the write counts as done when ExecuteJob returns
                // without throwing, including the cancel check it performs.
                this.ExecuteJob(job, device);
            }
            catch (ArchRegShadowRegisterException)
            {
                this._log.ErrorFormat("An exception encountered in SetStateValue(ArchRegShadowRegisterException)");
                throw;
            }
            catch (ShadowRegisterException)
            {
                this._log.ErrorFormat("An exception encountered in SetStateValue(ShadowRegisterException)");
                throw;
            }

            _log.Debug("SetStateValue() out");
        }


        /// <summary>
        /// Packs the elements in array order into one BitData, each starting where the previous one
        /// (plus padding) ended. Fixed widths are int and uint 32 bits, long and ulong 64, byte 8,
        /// short and ushort 16; BitData elements keep their own width. Each element is padded up to
        /// a multiple of 8 bits. Example: a byte then a 12-bit BitData gives 8 bits, the 12 bits at
        /// offset 8, then a 4-bit pad, 24 bits in all. A null element or any other type, such as
        /// sbyte or string, throws with its index.
        /// </summary>
        public BitData ArrayToBitData(object[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("writeData");
            }

            BitData retVal = new BitData();

            int index = 0;
            foreach (object value in data)
            {
                if (value == null)
                {
                    string errMsg = string.Format(
                        "Null data element not supported: index {0}",
                        index
                        );
                    _log.ErrorFormat("ArrayToBitData() error: {0}", errMsg);
                    throw new CommandsErrorException(errMsg);
                }

                BitData elem = null;
                if (value is int)
                {
                    // Hex formatting of a negative value gives its two's-complement digits for the
                    // type's size, so -1 becomes "ffffffff" and fits the 32-bit width exactly; the
                    // same holds for the long and short branches.
                    elem = new BitData(32, "0x" + ((int)value).ToString("x"));
                }
                else if (value is uint)
                {
                    elem = new BitData(32, "0x" + ((uint)value).ToString("x"));
                }
                else if (value is long)
                {
                    elem = new BitData(64, "0x" + ((long)value).ToString("x"));
                }
                else if (value is ulong)
                {
                    elem = new BitData(64, "0x" + ((ulong)value).ToString("x"));
                }
                else if (value is byte)
                {
                    elem = new BitData(8, "0x" + ((byte)value).ToString("x"));
                }
                else if (value is short)
                {
                    elem = new BitData(16, "0x" + ((short)value).ToString("x"));
                }
                else if (value is ushort)
                {
                    elem = new BitData(16, "0x" + ((ushort)value).ToString("x"));
                }
                else if (value is BitData)
                {
                    // BitData elements are inserted as given rather than copied through a hex
                    // string, so their width may be any number of bits.
                    elem = value as BitData;
                }
                else
                {
                    string errMsg = string.Format(
                        "Unsupported data type at index {0}: {1}",
                        index,
                        value.GetType()
                        );
                    _log.ErrorFormat("ArrayToBitData() error: {0}", errMsg);
                    throw new CommandsErrorException(errMsg);
                }

                // Inserting at the current BitSize appends after everything packed so far, so
                // earlier array elements sit at lower bit offsets.
                retVal.Insert(elem, retVal.BitSize);

                //  need to pad out BitData to 8-bit boundary.
                int remainder = elem.BitSize % 8;
                // Only BitData elements can need this, since every primitive width above is
                // already a multiple of 8; a 12-bit element has remainder 4 and gets an 8 - 4 = 4
                // bit pad.
                if (remainder != 0)
                {
                    BitData padElem = new BitData(8 - remainder);
                    retVal.Insert(padElem, retVal.BitSize);
                }

                // index counts elements only for the error messages; it does not track bit
                // position.
                index += 1;
            }

            return retVal;
        }

        /// <summary>
        /// Packs with the other overload, then builds a new BitData of bitCount bits from the
        /// packed value's hex string, so the result's width is bitCount rather than the packed
        /// width.
        /// </summary>
        public BitData ArrayToBitData(uint bitCount, object[] data)
        {
            BitData buffer = ArrayToBitData(data);

            return new BitData(bitCount, buffer.ToHex());
        }

        public RegisterDefinition GetRegisterDefinition(string name, RegisterDefinition[] definitions)
        {
            // A definition with an empty name is the not-found result; callers, including the
            // recursion below, test Name for empty rather than for null.
            RegisterDefinition retVal = new RegisterDefinition("", 0, 0);

            // For a dotted path such as "A.B.C", A is found anywhere in definitions, B is then
            // searched only within A's components, and C within B's components.
            if (name.Contains('.'))
            {
                string[] regNames = name.Split('.');

                for (uint i = 0; i < regNames.Length - 1; i++)
                {
                    RegisterDefinition parentRegDef = this.GetRegisterDefinition(regNames[i], definitions);
                    if (string.IsNullOrEmpty(parentRegDef.Name))
                    {
                        // If any parent segment is missing, the empty not-found definition is
                        // returned at once and the remaining segments are ignored.
                        return parentRegDef;
                    }

                    definitions = parentRegDef.Components;
                }

                name = regNames[regNames.Length - 1];
            }

            // Depth-first search: each definition's own name is compared case-insensitively before
            // its components are searched, so the first match in that order wins, even if a
            // sibling later in the list has the same name.
            foreach (RegisterDefinition rd in definitions)
            {
                if (string.Equals(rd.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    retVal = rd;
                    break;
                }

                // retVal is overwritten on every miss; when nothing matches, it ends as the last
                // recursive result, which has an empty name, or stays the initial empty definition
                // when the list is empty.
                retVal = this.GetRegisterDefinition(name, rd.Components);
                if (!string.IsNullOrEmpty(retVal.Name))
                {
                    break;
                }
            }

            return retVal;
        }

        public RegisterDefinition GetRegisterDefinition(string registerName)
        {
            // Searches from the instance's RegisterDefinitions, so dotted names resolve from the
            // top of that tree.
            return this.GetRegisterDefinition(registerName, RegisterDefinitions);
        }

        /// <summary>
        /// An uncore node is returned as itself; a thread or core maps to the first enabled uncore
        /// related to it. Any other node type, or a thread or core with no enabled uncore, yields
        /// null.
        /// </summary>
        public LNodeUncore GetUncoreForDevice(LNode device)
        {
            LNodeUncore retVal = null;

            if (device is LNodeUncore)
            {
                retVal = device as LNodeUncore;
            }
            else if ((device is LNodeThread) || (device is LNodeCore))
            {
                List<LNodeUncore> unCoreList = device.FindRelatedLNodeUncores(EEnabledType.Enabled);
                if (unCoreList.Count > 0)
                {
                    retVal = unCoreList[0];
                }
            }

            return retVal;
        }

        /// <summary>
        /// Formats a node for log and error text: an LNode as its quoted name, any other Node as
        /// its type name in angle brackets, null as "&lt;null&gt;".
        /// </summary>
        private string _GetDeviceName(Node device)
        {
            string retVal = "<null>";

            if (device != null)
            {
                if (device is LNode)
                {
                    retVal = "'" + (device as LNode).Name + "'";
                }
                else
                {
                    retVal = "<" + device.GetType().Name + ">";
                }
            }

            return retVal;
        }

        /// <summary>
        /// Only a BuilderProcessWritebackException whose message contains both substrings is
        /// replaced by a CommandsErrorException, with the original as inner exception. Anything
        /// else returns normally so the caller's throw rethrows the original.
        /// </summary>
        private void _HandleBrokenWriteBackException(Exception e)
        {
            if ((e != null) && (e is BuilderProcessWritebackException))
            {
                if (e.Message.Contains("RegBusOperationStatusIsWrong")
                    && e.Message.Contains("status.msg_new_message"))
                {
                    this._log.Error("Converting broken RegBusOperationStatusIsWrong to CommandsErrorException.");
                    throw new CommandsErrorException(
                        "The part may be locked.",
                        e as BuilderProcessWritebackException
                        );
                }
            }
        }

        /// <summary>
        /// Replaces a TDefNavigationErrorException carrying the "Wrong TDEF structure" message with
        /// a CommandsErrorException that says the device lacks the command. Multi-device callers
        /// pass null, which selects the generic wording because the failing device is not known.
        /// </summary>
        private void _HandleBrokenTDefException(Exception e, Node device)
        {
            if ((e != null) && (e is TDefNavigationErrorException))
            {
                if (e.Message.Contains("Wrong TDEF structure"))
                {
                    this._log.Error("_HandleBrokenTDefException(): converting TDefNavigationErrorException to CommandsErrorException.");
                    string exMsg;
                    if (device != null)
                    {
                        exMsg = string.Format(
                            "The device {0} does not support this command.",
                            this._GetDeviceName(device)
                            );
                    }
                    else
                    {
                        exMsg = string.Format(
                            "One of the devices provided does not support this command."
                            );
                    }
                    throw new CommandsErrorException(exMsg, e);
                }
            }
        }

        /// <summary>
        /// Sets the receipt of the job now running, or null when none is. Every write and read of
        /// _currentJobReceipt goes through _currentJobReceiptLock, so another thread reading it
        /// sees either the old or the new receipt.
        /// </summary>
        private void _SetCurrentJobReceipt(IExecutionReceipt receipt)
        {
            object jobLock = this._currentJobReceiptLock;
            Monitor.Enter(jobLock);
            try
            {
                this._currentJobReceipt = receipt;
            }
            finally
            {
                Monitor.Exit(jobLock);
            }
        }

        /// <summary>
        /// Returns the receipt of the job in progress, or null between runs, read under the same
        /// lock as the setter.
        /// </summary>
        private IExecutionReceipt _GetCurrentJobReceipt()
        {
            IExecutionReceipt retVal = null;

            object jobLock = this._currentJobReceiptLock;
            Monitor.Enter(jobLock);
            try
            {
                retVal = this._currentJobReceipt;
            }
            finally
            {
                Monitor.Exit(jobLock);
            }

            return retVal;
        }

        /// <summary>
        /// Finds the debug ports a synchronized run should be split over. It takes the first
        /// sync-master port in the domain, then follows SyncOutDebugPort links, keeping each port
        /// that has at least one thread in the global context, or any thread when that context is
        /// null or empty. Returns null for a null domain, no master, or exactly one kept port. When
        /// a master exists but no port qualifies, it returns an empty list.
        /// </summary>
        public List<PNodeDebugPort> GetSyncTriggerDebugPorts(PNodeDomain physDomain)
        {
            List<PNodeDebugPort> retVal = null;
            if (physDomain != null)
            {
                PNodeDebugPort masterDebugPort = null;
                // Only the first sync master found is used, even if the domain has more than one.
                foreach (PNodeDebugPort dp in physDomain.FindDescendants<PNodeDebugPort>(EEnabledType.All))
                {
                    if (dp.IsSyncMaster)
                    {
                        masterDebugPort = dp;
                        break;
                    }
                }

                if (masterDebugPort != null)
                {
                    this._log.DebugFormat(
                        "GetSyncTriggerDebugPorts(): adding master debug port with HardwareID={0}",
                        masterDebugPort.HardwareID
                        );
                    retVal = new List<PNodeDebugPort>();

                    IServiceTargetTopology tt = this.ServiceBroker.GetService<IServiceTargetTopology>();
                    LNodeThread[] globalThreads = this.GetGlobalContextThreads();

                    //  the "Threads" returned by tt.FindAllThreadsOnTheSameDebugPort are combined LNode/
                    //  PNodes, physical threads and a special LNode representing the Global Context.
                    //  In order to determine if the debug port's "threads" are a valid sync trigger
                    //  for our current context, the only useful piece of data is the HWID which
                    //  identifies each individual debug port.
                    IEnumerable<Node> debugPortThreads = tt.FindAllThreadsOnTheSameDebugPort(
                        masterDebugPort,
                        EEnabledType.All
                        ).Cast<Node>();

                    //  the intersection between the threads on this debug port and the global context
                    //  represents the number of active threads assigned to this port.  For sync/trigger
                    //  to work, there needs to be at least one active thread on a debug port.
                    IEnumerable<Node> activeDebugPortThreads = debugPortThreads;
                    if ((globalThreads != null) && (globalThreads.Length > 0))
                    {
                        // With a non-empty global context, only threads that are in both sets
                        // count toward the port's activity.
                        activeDebugPortThreads = debugPortThreads.Intersect(globalThreads);
                    }

                    // The master is checked like every other port, so it can be left out while
                    // later ports in its chain are still kept.
                    if (activeDebugPortThreads.Count() > 0)
                    {
                        this._log.DebugFormat(
                            "GetSyncTriggerDebugPorts(): adding debug port with HardwareID={0}",
                            masterDebugPort.HardwareID
                            );
                        retVal.Add(masterDebugPort);
                    }

                    // The walk ends when the chain runs out or returns to the master's HardwareID,
                    // so a ring that closes on the master is visited once.
                    for (PNodeDebugPort syncTriggerDP = masterDebugPort.SyncOutDebugPort;
                        (syncTriggerDP != null) && (syncTriggerDP.HardwareID != masterDebugPort.HardwareID);
                        syncTriggerDP = syncTriggerDP.SyncOutDebugPort)
                    {
                        debugPortThreads = tt.FindAllThreadsOnTheSameDebugPort(
                            syncTriggerDP,
                            EEnabledType.All
                            ).Cast<Node>();

                        activeDebugPortThreads = debugPortThreads;
                        if ((globalThreads != null) && (globalThreads.Length > 0))
                        {
                            activeDebugPortThreads = debugPortThreads.Intersect(globalThreads);
                        }

                        if (activeDebugPortThreads.Count() > 0)
                        {
                            this._log.DebugFormat(
                                "GetSyncTriggerDebugPorts(): adding debug port with HardwareID={0}",
                                syncTriggerDP.HardwareID
                                );
                            retVal.Add(syncTriggerDP);
                        }
                    }
                }
            }

            // A single kept port is reported the same as none, so ExecuteJobNoDataMultiPod falls
            // back to one run on the caller's devices.
            if ((retVal != null) && (retVal.Count == 1))
            {
                retVal = null;
            }

            return retVal;
        }

        /// <summary>
        /// Waits with no timeout for any pending topology reconfiguration, so it can block the
        /// caller indefinitely. The execute methods remap their nodes when it returns true; the out
        /// flag is not used.
        /// </summary>
        public bool BlockOnReconfig()
        {
            bool reconfigOccurred;
            IServiceTargetTopology tt = this.ServiceBroker.GetService<IServiceTargetTopology>();
            return tt.WaitForReconfig(Timeout.Infinite, out reconfigOccurred);
        }

        /// <summary>
        /// A valid node is returned unchanged; otherwise the topology service is asked for the
        /// matching node in the current topology.
        /// </summary>
        public Node RemapNode(Node device)
        {
            if (device.Valid)
            {
                return device;
            }

            IServiceTargetTopology tt = this.ServiceBroker.GetService<IServiceTargetTopology>();
            return tt.MatchNode(device);
        }

        /// <summary>
        /// Remaps each node in order, so the result has the same count and positions as the input
        /// list.
        /// </summary>
        private List<Node> _RemapNodes(List<Node> oldNodes)
        {
            List<Node> retVal = new List<Node>();

            foreach (Node device in oldNodes)
            {
                retVal.Add(this.RemapNode(device));
            }

            return retVal;
        }

        /// <summary>
        /// Runs a job on one device and discards any data it produces. Steps: reconfiguration wait
        /// and remap, execute, publish the receipt, wait, treat cancel as an exception, and always
        /// dispose and clear the receipt.
        /// </summary>
        public void ExecuteJobNoData(IJob job, Node device)
        {
            if (job == null)
            {
                throw new ArgumentNullException("job");
            }

            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            if (this.BlockOnReconfig())
            {
                device = this.RemapNode(device);
            }

            if (_log.IsDebugEnabled)
            {
                string devName = this._GetDeviceName(device);
                _log.DebugFormat("ExecuteJobNoData(job = '{0}', device = {1}) in", job.Name, devName);
            }

            IExecutionReceipt jobReceipt = null;
            try
            {
                jobReceipt = job.Execute(device);
                // The receipt is published before the wait, so it can be read through
                // _GetCurrentJobReceipt for as long as the job runs.
                this._SetCurrentJobReceipt(jobReceipt);
                jobReceipt.WaitCompletion();
                if (jobReceipt.Status == EExecutionStatus.Canceled)
                {
                    // A canceled job still completes the wait; it is turned into
                    // CommandsOperationCanceledException here and goes through the catch and
                    // finally like any other failure.
                    throw new CommandsOperationCanceledException();
                }
            }
            catch (Exception e)
            {
                this._log.ErrorFormat("ExecuteJobNoData() error: {0}{1}", Environment.NewLine, e);
                // Each handler either throws its own replacement or returns; if both return,
                // throw; rethrows the original exception with its stack trace.
                this._HandleBrokenWriteBackException(e);
                this._HandleBrokenTDefException(e, device);
                throw;
            }
            finally
            {
                // The finally runs on success, failure and cancel alike, so the receipt is always
                // disposed and the shared field is cleared back to null.
                if (jobReceipt != null)
                {
                    this._log.Debug("ExecuteJobNoData(IJob, Node): Disposing of job receipt.");
                    jobReceipt.Dispose();
                }

                this._SetCurrentJobReceipt(null);
            }

            _log.Debug("ExecuteJobNoData() out");
        }

        /// <summary>
        /// Same sequence as the single-device overload, for a list that must be non-empty. The TDEF
        /// handler gets a null device, since it cannot tell which device failed.
        /// </summary>
        public void ExecuteJobNoData(IJob job, List<Node> devices)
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

            if (this.BlockOnReconfig())
            {
                devices = this._RemapNodes(devices);
            }

            if (_log.IsDebugEnabled)
            {
                StringBuilder devNames = new StringBuilder();
                foreach (Node device in devices)
                {
                    if (devNames.Length > 0) { devNames.Append(", "); }
                    devNames.Append(this._GetDeviceName(device));
                }
                _log.DebugFormat("ExecuteJobNoData(job = '{0}', devices = [{1}]) in", job.Name, devNames);
            }

            IExecutionReceipt jobReceipt = null;
            try
            {
                jobReceipt = job.Execute(devices);
                this._SetCurrentJobReceipt(jobReceipt);
                jobReceipt.WaitCompletion();
                if (jobReceipt.Status == EExecutionStatus.Canceled)
                {
                    throw new CommandsOperationCanceledException();
                }
            }
            catch (Exception e)
            {
                this._log.ErrorFormat("ExecuteJobNoData() error: {0}{1}", Environment.NewLine, e);
                this._HandleBrokenWriteBackException(e);
                this._HandleBrokenTDefException(e, null);
                throw;
            }
            finally
            {
                if (jobReceipt != null)
                {
                    this._log.Debug("ExecuteJobNoData(IJob, List<Node>): Disposing of job receipt.");
                    jobReceipt.Dispose();
                }

                this._SetCurrentJobReceipt(null);
            }

            _log.Debug("ExecuteJobNoData() out");
        }

        /// <summary>
        /// Runs a job with no returned data, splitting it by debug port when the first device's
        /// domain has a sync-trigger chain. In that case the job runs once per kept port, in chain
        /// order, each time on all threads of that port rather than on the caller's devices.
        /// Otherwise it runs once on the given devices.
        /// </summary>
        public void ExecuteJobNoDataMultiPod(IJob job, List<Node> devices)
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

            if (this.BlockOnReconfig())
            {
                devices = this._RemapNodes(devices);
            }

            if (_log.IsDebugEnabled)
            {
                StringBuilder devNames = new StringBuilder();
                foreach (Node device in devices)
                {
                    if (devNames.Length > 0) { devNames.Append(", "); }
                    devNames.Append(this._GetDeviceName(device));
                }
                _log.DebugFormat("ExecuteJobNoData(job = '{0}', devices = [{1}]) in", job.Name, devNames);
            }

            IExecutionReceipt jobReceipt = null;
            try
            {
                IServiceTargetTopology tt = ServiceBroker.GetService<IServiceTargetTopology>();

                // The physical domain is looked up by the name of the first device's domain
                // ancestor only; the other devices are assumed to share it.
                PNodeDomain phyDomain = tt.GetDomainPNode(devices[0].FindAncestor<LNodeDomain>().Name);
                List<PNodeDebugPort> syncTriggerDBs = GetSyncTriggerDebugPorts(phyDomain);
                if (syncTriggerDBs != null)
                {
                    foreach (PNodeDebugPort dP in syncTriggerDBs)
                    {
                        List<Node> devicesToExecOn =
                            tt.FindAllThreadsOnTheSameDebugPort(dP, EEnabledType.All).Cast<Node>().ToList();
                        job.Name.Insert(job.Name.Count(), "- Pod " + dP.HardwareID.ToString());

                        // The previous pod's receipt is disposed before the next pod runs; the last
                        // one is disposed in finally.
                        if (jobReceipt != null)
                        {
                            jobReceipt.Dispose();
                        }
                        // Each pod run replaces the published receipt, so the shared field always
                        // refers to the pod currently running.
                        jobReceipt = job.Execute(devicesToExecOn);
                        this._SetCurrentJobReceipt(jobReceipt);
                        jobReceipt.WaitCompletion();
                        // A cancel on one pod stops the loop, so later ports in the chain are not
                        // run.
                        if (jobReceipt.Status == EExecutionStatus.Canceled) { throw new CommandsOperationCanceledException(); }
                    }
                }
                else
                {
                    jobReceipt = job.Execute(devices);
                    this._SetCurrentJobReceipt(jobReceipt);
                    jobReceipt.WaitCompletion();
                    if (jobReceipt.Status == EExecutionStatus.Canceled) { throw new CommandsOperationCanceledException(); }
                }
            }
            catch (Exception e)
            {
                this._log.ErrorFormat("ExecuteJobNoData() error: {0}{1}", Environment.NewLine, e);
                this._HandleBrokenWriteBackException(e);
                this._HandleBrokenTDefException(e, null);
                throw;
            }
            finally
            {
                if (jobReceipt != null)
                {
                    this._log.Debug("ExecuteJobNoData(IJob, List<Node>): Disposing of job receipt.");
                    jobReceipt.Dispose();
                }
                this._SetCurrentJobReceipt(null);
            }

            _log.Debug("ExecuteJobNoData() out");
        }

        /// <summary>
        /// Runs a job through the privileged PriorityExecute and returns the receipt to the caller,
        /// who owns it and must dispose it. The receipt is not stored in the shared field. When
        /// waitCompletion is false it may still be running on return, and no cancel check is made
        /// on either path.
        /// </summary>
        public IExecutionReceipt ExecuteJobPriority(
            IJobService jobSvc, IJob job, List<Node> devices, bool waitCompletion
            )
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

            // Reconfiguration handling is the same as in the other execute methods, so a stale
            // list is remapped before the priority run.
            if (this.BlockOnReconfig())
            {
                devices = this._RemapNodes(devices);
            }

            IExecutionReceipt jobReceipt = null;
            if (_log.IsDebugEnabled)
            {
                StringBuilder devNames = new StringBuilder();
                foreach (Node device in devices)
                {
                    if (devNames.Length > 0) { devNames.Append(", "); }
                    devNames.Append(this._GetDeviceName(device));
                }
                _log.DebugFormat("ExecuteJobPriority(job = '{0}', devices = [{1}]) in", job.Name, devNames);
            }

            try
            {
                jobReceipt =
                    (jobSvc as IJobServicePriviledged)
                    .PriorityExecute(job, devices, null, (object[])null);
                if (waitCompletion)
                {
                    jobReceipt.WaitCompletion();
                }
            }
            catch (Exception e)
            {
                this._log.ErrorFormat("ExecuteJobPriority() error: {0}{1}", Environment.NewLine, e);
                this._HandleBrokenWriteBackException(e);
                this._HandleBrokenTDefException(e, null);
                throw;
            }

            _log.Debug("ExecuteJobPriority() out");
            return jobReceipt;
        }

        /// <summary>
        /// Runs a job on one device and returns the data it collected. The steps match
        /// ExecuteJobNoData, with the data read from the receipt before it is disposed.
        /// </summary>
        public IStateNav ExecuteJob(IJob job, Node device)
        {
            if (job == null)
            {
                throw new ArgumentNullException("job");
            }
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            if (this.BlockOnReconfig())
            {
                device = this.RemapNode(device);
            }

            if (_log.IsDebugEnabled)
            {
                string devName = this._GetDeviceName(device);
                _log.DebugFormat("ExecuteJob(job = '{0}', device = {1}) in", job.Name, devName);
            }

            IStateNav retVal = null;
            IExecutionReceipt jobReceipt = null;
            try
            {
                jobReceipt = job.Execute(device);
                this._SetCurrentJobReceipt(jobReceipt);
                jobReceipt.WaitCompletion();
                if (jobReceipt.Status == EExecutionStatus.Canceled)
                {
                    throw new CommandsOperationCanceledException();
                }
                // The data is taken inside the try, before the finally disposes the receipt, so
                // the returned nav is obtained while the receipt is still open.
                retVal = jobReceipt.GetData();
            }
            catch (Exception e)
            {
                this._log.ErrorFormat("ExecuteJob() error: {0}{1}", Environment.NewLine, e);
                this._HandleBrokenWriteBackException(e);
                this._HandleBrokenTDefException(e, device);
                throw;
            }
            finally
            {
                if (jobReceipt != null)
                {
                    this._log.Debug("ExecuteJob(IJob, Node): Disposing of job receipt.");
                    jobReceipt.Dispose();
                }

                this._SetCurrentJobReceipt(null);
            }

            // The state is formatted only when debug logging is on, so the formatting work is
            // skipped otherwise.
            if (_log.IsDebugEnabled)
            {
                string stateData = this.GetFormattedState(retVal, true);
                _log.DebugFormat("ExecuteJob() out: data = {0}{1}", Environment.NewLine, stateData);
            }
            return retVal;
        }

        /// <summary>
        /// List form of ExecuteJob: the job runs once on all given devices, and the returned nav is
        /// that one run's data. An empty list is rejected, and TDEF errors get the generic message
        /// because the failing device is not known.
        /// </summary>
        public IStateNav ExecuteJob(IJob job, List<Node> devices)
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

            if (this.BlockOnReconfig())
            {
                devices = this._RemapNodes(devices);
            }

            if (_log.IsDebugEnabled)
            {
                StringBuilder devNames = new StringBuilder();
                foreach (Node device in devices)
                {
                    if (devNames.Length > 0) { devNames.Append(", "); }
                    devNames.Append(this._GetDeviceName(device));
                }
                _log.DebugFormat("ExecuteJob(job = '{0}', devices = [{1}]) in", job.Name, devNames);
            }

            IStateNav retVal = null;
            IExecutionReceipt jobReceipt = null;
            try
            {
                jobReceipt = job.Execute(devices);
                this._SetCurrentJobReceipt(jobReceipt);
                jobReceipt.WaitCompletion();
                if (jobReceipt.Status == EExecutionStatus.Canceled)
                {
                    throw new CommandsOperationCanceledException();
                }
                // As in the single-device overload, GetData is called before the finally disposes
                // the receipt.
                retVal = jobReceipt.GetData();
            }
            catch (Exception e)
            {
                this._log.ErrorFormat("ExecuteJob() error: {0}{1}", Environment.NewLine, e);
                this._HandleBrokenWriteBackException(e);
                this._HandleBrokenTDefException(e, null);
                throw;
            }
            finally
            {
                if (jobReceipt != null)
                {
                    this._log.Debug("ExecuteJob(IJob, List<Node>): Disposing of job receipt.");
                    jobReceipt.Dispose();
                }

                this._SetCurrentJobReceipt(null);
            }

            if (_log.IsDebugEnabled)
            {
                string stateData = this.GetFormattedState(retVal, true);
                _log.DebugFormat("ExecuteJob() out: data = {0}{1}", Environment.NewLine, stateData);
            }
            return retVal;
        }
    }
}
