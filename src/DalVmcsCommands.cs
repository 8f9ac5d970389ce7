/*
 * Runs VMX and VMCS debugger operations as jobs. Each method gets an IJobService from the service
 * broker, creates a named job and queues builder requests on the job's main node. It then executes
 * the job on one LNodeThread and reads the results back by name. Vmcsinfo either reduces the
 * operating mode to a small numeric code or reads MSR 0x480 and extracts the VMCS size or revision
 * from it; VmcsinfoAll repeats this for each thread the control returns. VMCS field reads and
 * writes turn three known exception types into numeric error codes in out parameters and rethrow
 * every other exception.
 */
using System;
using System.Text;

using log4net;
using Intel.Composite.Interface;

using Intel.DAL.Common.IState;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Builders;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    /// <summary>
    /// Derives from MarshalByRefObject, so callers in another application domain can use an
    /// instance by reference. Its only state is the control and the broker captured in the
    /// constructor.
    /// </summary>
    public class DalVmcsCommands : MarshalByRefObject, IVmcsCommands
    {
        /// <summary>
        /// Runs the jobs that return state or no data, and lists the threads used by VmcsinfoAll.
        /// </summary>
        protected ICmdLibControl _control;
        /// <summary>
        /// Every job-building method calls GetService on this broker, so those methods need a
        /// control that is a DalControl.
        /// </summary>
        protected IServiceRegistry _serviceBroker;
        private readonly ILog _log = LogManager.GetLogger(typeof(DalVmcsCommands));

        public DalVmcsCommands(ICmdLibControl control)
        {
            _control = control;
            // The broker is taken only from a DalControl; any other control, or a null one, leaves
            // the broker null.
            _serviceBroker = (_control != null && _control is DalControl) ? ((DalControl)_control).ServiceBroker : null;
        }

        #region IVmcsCommands Members

        #region vmcsinfo
        /// <summary>
        /// Get information on the VMCS: VMX operating mode, VMCS revision or VMCS size.
        /// </summary>
        public virtual string VmcsinfoAll(string infoKind)
        {
            if (string.IsNullOrEmpty(infoKind))
            {
                throw new ArgumentNullException("infoKind", "Cannot be null or empty.");
            }

            StringBuilder sb = new StringBuilder();
            
            // Vmcsinfo validates its arguments again, so each call repeats the infoKind check
            // already made above.
            foreach (LNodeThread thread in _control.GetThreads())
            {
                BitData bData = Vmcsinfo(thread, infoKind);
                // Builds one line per thread as "[name] value" followed by the platform newline,
                // in the order GetThreads returns the threads.
                sb.AppendFormat("[{0}] {1}{2}", thread.Name, bData, Environment.NewLine);
            }

            return sb.ToString();
        }
        public virtual BitData Vmcsinfo(LNodeThread thread, string infoKind)
        {
            if (thread == null)
            {
                throw new ArgumentNullException("thread");
            }

            if (string.IsNullOrEmpty(infoKind))
            {
                throw new ArgumentNullException("infoKind", "Cannot be null or empty.");
            }

            _log.DebugFormat("Vmcsinfo(thread = '{0}', pointer = {1}) in", thread.Name, infoKind);

            // Declared outside the try block so that the finally block can dispose it, even when
            // executing the job or reading its data throws.
            IExecutionReceipt executionReceipt = null;
            BitData outData = new BitData();

            try
            {
                IJobService jobService = _serviceBroker.GetService<IJobService>();
                IJob job = jobService.CreateJob("VMCSInfo");

                // Both cases queue a request, execute the job and read one named value; the second
                // switch below then post-processes the MSR kinds.
                switch (infoKind)
                {
                    case "vmxmode":
                        // Only queues the request on the builder; nothing reaches the target until
                        // Execute runs on the next line.
                        jobService.GetBuilder<IBuilderExecutionControl>(job.Main).GetOperatingMode();
                        executionReceipt = job.Execute(thread).WaitCompletion();
                        
                        outData = executionReceipt.GetData().Read("OperatingMode") as BitData;

                        Type eOperatingModeType = typeof(Intel.DAL.Services.ExecutionControl.EOperatingMode);
                        // A missing or non-BitData result is treated as mode 0, which then falls
                        // through the flag tests below.
                        long val = (null == outData) ? 0 : (long)outData.ToUInt64();
                        Intel.DAL.Services.ExecutionControl.EOperatingMode mode = (Intel.DAL.Services.ExecutionControl.EOperatingMode)Enum.ToObject(eOperatingModeType, (ulong)val);

                        // Root is tested before non-root, so a mode value with both flags set is
                        // reported as root.
                        if ((mode & Intel.DAL.Services.ExecutionControl.EOperatingMode.VMXModeRoot) == Intel.DAL.Services.ExecutionControl.EOperatingMode.VMXModeRoot)
                        {
                            if ((mode & Intel.DAL.Services.ExecutionControl.EOperatingMode.ProtectedModeProtected) == Intel.DAL.Services.ExecutionControl.EOperatingMode.ProtectedModeProtected)
                            {
                                // The codes form a simple grid: root gives 1, non-root gives 3,
                                // and protected mode adds 10, giving 11 and 13.
                                outData = new BitData(32, 11);
                            }
                            else
                            {
                                outData = new BitData(32, 1);
                            }
                        }
                        else if ((mode & Intel.DAL.Services.ExecutionControl.EOperatingMode.VMXModeNonRoot) == Intel.DAL.Services.ExecutionControl.EOperatingMode.VMXModeNonRoot)
                        {
                            if ((mode & Intel.DAL.Services.ExecutionControl.EOperatingMode.ProtectedModeProtected) == Intel.DAL.Services.ExecutionControl.EOperatingMode.ProtectedModeProtected)
                            {
                                outData = new BitData(32, 13);
                            }
                            else
                            {
                                outData = new BitData(32, 3);
                            }
                        }
                        else
                        {
                            // Neither VMX flag is set, so the result is 0, including when no data
                            // came back.
                            outData = new BitData(32, 0);
                        }
                        break;

                    case "vmcsrevision":
                    case "vmcssize":
                        // The format renders 0x480 in lower-case hex, so the request string
                        // becomes msr._address('0x480'). Both infoKinds read the same MSR, and the
                        // fields are sliced out after execution.
                        jobService.GetBuilder<IBuilderArchReg>(job.Main).Read(string.Format("msr._address('0x{0:x}')", 0x480));
                        executionReceipt = job.Execute(thread).WaitCompletion();
                        // The "as" cast yields null if the value is not a BitData; the null check
                        // below then skips the slicing.
                        outData = executionReceipt.GetData().Read("msr") as BitData;
                       break;

                    default:
                        // The job is already created at this point, but nothing has executed, so
                        // no receipt exists for the finally block to dispose.
                        throw new Common.CommandsErrorException(string.Format("Unsupported parameter in vmcsinfo: {0}", infoKind));
                }

                // For vmxmode neither inner case matches, so the mode code computed above is
                // returned unchanged.
                if (null != outData)
                {
                    switch (infoKind)
                    {
                        case "vmcssize":
                            // IA32_VMX_BASIC: the VMCS region size is in bits 44:32, the revision
                            // identifier in bits 31:0.
                            outData = outData.Read(32, 13) as BitData;
                            // Reads 13 bits starting at bit 32. For example, a size field of
                            // 0x1000 in bits 44:32 returns 4096.
                            break;
                        case "vmcsrevision":
                            // The low 32 bits of the MSR hold the revision identifier.
                            outData = outData.Read(0, 32) as BitData;
                            break;
                    }
                }
            }
            finally
            {
                // Runs on success and on every exception, so each receipt created by Execute is
                // released exactly once.
                if (null != executionReceipt)
                {
                    executionReceipt.Dispose();
                }
            }

            _log.DebugFormat("Vmcsinfo() out: data = {0}", outData);

            return outData;
        }
        #endregion vmcsinfo

        #region vmcsptr
        /// <summary>
        /// Print or update selected VMCS pointer.
        /// </summary>
        public BitData Vmcsptr(LNodeThread thread, string ptrKind)
        {
            if (thread == null)
            {
                throw new ArgumentNullException("thread");
            }

            if (string.IsNullOrEmpty(ptrKind))
            {
                throw new ArgumentNullException("ptrKind", "Cannot be null or empty.");
            }

            string ptr = string.Empty;

            // The short forms wptr and cptr are translated to the builder's pointer names; any
            // other string is passed through unchanged and the builder interprets it.
            switch (ptrKind)
            {
                case "wptr":
                    ptr = "workingpointer";
                    break;
                case "cptr":
                    ptr = "controllingpointer";
                    break;
                default:
                    ptr = ptrKind;
                    break;
            }

            IExecutionReceipt executionReceipt = null;
            BitData outData = null;

            _log.DebugFormat("Vmcsptr(thread = '{0}', pointer = {1}) in", thread.Name, ptr);

            try
            {
                IJobService jobService = _serviceBroker.GetService<IJobService>();
                IJob job = jobService.CreateJob("VMCSPtr");
                // The pointer value comes back in the job data under the name PDR.
                jobService.GetBuilder<IBuilderMemAddr>(job.Main).ReadVMCSPointer(ptr);
               
                executionReceipt = job.Execute(thread).WaitCompletion();
                outData = executionReceipt.GetData().Read("PDR") as BitData;
            }
            finally
            {
                if (null != executionReceipt)
                {
                    executionReceipt.Dispose();
                }
            }

            _log.DebugFormat("Vmcsptr() out: data = {0}", outData);

            return outData;
        }
        /// <summary>
        /// Writes the selected VMCS pointer; the short forms map to the builder's names as above.
        /// </summary>
        public void Vmcsptr(LNodeThread thread, string ptrKind, ulong newValue)
        {
            // Applies the same short-form mapping as the read overload, without the argument
            // checks.
            string ptr = (ptrKind == "wptr") ? "workingpointer" : ((ptrKind == "cptr") ? "controllingpointer" : ptrKind);
            IJobService jobService = _serviceBroker.GetService<IJobService>();
            IJob job = jobService.CreateJob("VMCSPtr");
            // The new value is always wrapped as a 64-bit BitData, whatever width the pointer has
            // on the target.
            jobService.GetBuilder<IBuilderMemAddr>(job.Main).WriteVMCSPointer(ptr, new BitData(64, newValue));
            // ExecuteJobNoData runs the job without returning state, so there is no receipt here
            // to dispose.
            _control.ExecuteJobNoData(job, thread);
        }
        #endregion


        #region vmcsread and vmcswrite
        /// <summary>
        /// Performs the vmread instruction.
        /// </summary>
        /// <param name="error">A non-zero error is returned in case of a memory error</param>
        public void Vmcsread(LNodeThread thread, uint encoding, out BitData data, out BitData error)
        {
            if (thread == null)
            {
                throw new ArgumentNullException("thread");
            }

            // Both out parameters are assigned before any work starts, so they hold fresh BitData
            // values even when a handled exception stops the read.
            data = new BitData(64);
            error = new BitData(32);

            _log.DebugFormat("Vmcsread(thread = '{0}', encoding = {1}) in", thread.Name, encoding);
            IJobService jobService = _serviceBroker.GetService<IJobService>();
            IJob job = jobService.CreateJob("VMCSRead");

            // The field encoding is passed as a 32-bit value.
            jobService.GetBuilder<IBuilderMemAddr>(job.Main).VMRead(new BitData(32, encoding));

            try
            {
                // Unlike Vmcsinfo, this path gets the job state from the control rather than from
                // a receipt, and reads the field value as PDR.
                IStateNav jobState = _control.ExecuteJob(job, thread);
                data = (BitData)jobState.Read("PDR");
            }
            catch (Exception e)
            {
                _log.Error(e);

                // Each of the three recognised failures writes its own distinct code into the low
                // 32 bits of error; data keeps its fresh 64-bit value.
                if (e is MemoryInvalidVMCSEncodingException)
                {
                    error.WriteUInt32(8161u, 0);
                }
                else if (e is ProcessorNotHaltedException)
                {
                    error.WriteUInt32(8162u, 0);
                }
                else if (e is MemoryNotInVMXModeException)
                {
                    error.WriteUInt32(8163u, 0);
                }
                else
                {   // catch anything which is not handled properly above (e.g. unknown error...)
                    // A bare throw rethrows with the original stack trace, so the caller sees the
                    // real failure instead of an error code.
                    throw;
                }
            }

            _log.DebugFormat("Vmcsread() out: data = {0}, error = {1}", data, error);
        }

        /// <summary>
        /// Performs the vmread instruction for multiple fields.
        /// </summary>
        public void Vmcsread(LNodeThread thread, uint[] encoding, out BitData[] data, out BitData[] error)
        {
            if (thread == null)
            {
                throw new ArgumentNullException("thread");
            }
            // Both arrays are sized to match the encodings, so the result for encoding[i] lands at
            // index i.
            data = new BitData[encoding.Length];
            error = new BitData[encoding.Length];

            IJobService jobService = _serviceBroker.GetService<IJobService>();
            IJob job = jobService.CreateJob("VMCSRead");

            IBuilderMemAddr memAddrBuilder =
                jobService.GetBuilder<IBuilderMemAddr>(job.Main);
            // All reads are queued on one builder, and the whole batch executes as a single job in
            // this order.
            foreach (uint _uint in encoding)
            {
                memAddrBuilder.VMRead(new BitData(32, _uint));
            }

            try
            {
                // GetNextGenNodes yields one node per queued VMRead, and the loop relies on them
                // arriving in queue order.
                IStateNavIterator jobStateItr = _control.ExecuteJob(job, thread).GetNextGenNodes();

                int iCtr = 0;
                while (jobStateItr.MoveNext())
                {
                    // The counter pairs each result node with its encoding by position.
                    data[iCtr] = (BitData)jobStateItr.Current.Read();
                    iCtr++;
                }
            }
            catch (Exception e)
            {
                _log.Error(e);

                if (e is MemoryInvalidVMCSEncodingException)
                {
                    error[0] = new BitData(32, 8161);
                }
                else if (e is ProcessorNotHaltedException)
                {
                    // These two failures fill every slot of the error array with the same code.
                    for (int i = 0; i < error.Length; i++)
                    {
                        error[i] = new BitData(32, 8162);
                    }
                }
                else if (e is MemoryNotInVMXModeException)
                {
                    for (int i = 0; i < error.Length; i++)
                    {
                        error[i] = new BitData(32, 8163);
                    }
                }
                else
                {   // catch anything which is not handled properly above (e.g. unknown error...)
                    throw;
                }
            }
        }

        /// <summary>
        /// Performs the vmwrite instruction.
        /// </summary>
        public void Vmcswrite(LNodeThread thread, uint encoding, BitData data, out BitData error)
        {
            if (thread == null)
            {
                throw new ArgumentNullException("thread");
            }

            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            error = new BitData(32); // that's a bit odd, the error-value is typed as 32-bit BitData...

            _log.DebugFormat("Vmcswrite(thread = '{0}', encoding = {1}, data = {2}) in", thread.Name, encoding, data);
            IJobService jobService = _serviceBroker.GetService<IJobService>();
            IJob job = jobService.CreateJob("VMCSWrite");
            // Queues a single VMWrite with a 32-bit encoding and the caller's data at its own
            // width.
            jobService.GetBuilder<IBuilderMemAddr>(job.Main).VMWrite(new BitData(32, encoding), data);

            try
            {
                // No data is read back; success is shown only by the absence of an exception.
                _control.ExecuteJobNoData(job, thread);
            }
            catch (Exception e)
            {
                _log.Error(e);

                if (e is MemoryInvalidVMCSEncodingException)
                {
                    error.WriteUInt32(8161u, 0);
                }
                else if (e is ProcessorNotHaltedException)
                {
                    error.WriteUInt32(8162u, 0);
                }
                else if (e is MemoryNotInVMXModeException)
                {
                    error.WriteUInt32(8163u, 0);
                }
                else
                {   // catch anything which is not handled properly above (e.g. unknown error...)
                    throw;
                }
            }

            _log.DebugFormat("Vmcswrite() out: error = {0}", error);
        }

        public void Vmcswrite(LNodeThread thread, uint[] encoding, BitData[] data, out BitData[] error)
        {
            if (thread == null)
            {
                throw new ArgumentNullException("thread");
            }

            if (encoding == null)
            {
                throw new ArgumentNullException("encoding");
            }

            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            // The write loop indexes both arrays by the same counter, so the lengths must match.
            if (encoding.Length != data.Length)
            {
                throw new ArgumentException("'data' array must be same length as 'encoding' array.");
            }

            // The message is built only when debug logging is on, so the string work is skipped
            // otherwise.
            if (_log.IsDebugEnabled)
            {
                StringBuilder msg = new StringBuilder();
                msg.AppendFormat("Vmcswrite(thread = '{0}', ", thread.Name);
                msg.Append("encoding = [");
                for (int i = 0; i < encoding.Length; i++)
                {
                    msg.AppendFormat("{0}", encoding[i]);
                    if (i + 1 < encoding.Length) msg.Append(", ");
                }
                
                msg.Append("], data = [");
                for (int i = 0; i < data.Length; i++)
                {
                    msg.AppendFormat("{0}", data[i]); 
                    if (i + 1 < encoding.Length) msg.Append(", ");
                }
                msg.Append("])");
                _log.DebugFormat("{0} in", msg);
            }

            // Sized to data, which equals the encoding length after the check above, so each error
            // slot matches one write.
            error = new BitData[data.Length];
            for (int i = 0; i < encoding.Length; i++)
            {
                // Each field is written in its own job. A recognised failure is stored in error[i]
                // and the loop goes on, while any other exception stops the loop with the earlier
                // writes already applied.
                this.Vmcswrite(thread, encoding[i], data[i], out error[i]);
            }

            _log.Debug("Vmcswrite() out");
        }
        #endregion vmcsread and vmcswrite

        #endregion IVmcsCommands Members
    }
}
