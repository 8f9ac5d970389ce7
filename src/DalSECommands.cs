/*
 * Runs enclave debug operations against a target thread as jobs. Each public lowercase method
 * forwards to a private worker. The worker resolves the given address in two stages: first
 * AddressConverter.EvaluateToAddress, then a translation job in GetPhysicalAdress. It then builds
 * a job with one IBuilderMemAddr step and executes it through the shared ICmdLibControl. The read
 * worker pulls one BitData out of the returned state tree. The structure getters hand back the
 * whole tree. The write and opt-in workers ignore what comes back. The only state shared between
 * calls is the control object given to the constructor, plus the logger.
 */
using System;
using Intel.DAL.Common.BinaryUtilities;
using log4net;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Builders;
using Intel.DAL.Common.IState;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    /// <summary>
    /// Deriving from MarshalByRefObject means a caller in another application domain reaches this
    /// object through a proxy instead of receiving a copy.
    /// </summary>
    public class DalSECommands : MarshalByRefObject, ISECommands
    {
		/// <summary>
		/// Supplies the service broker used to create every job and executes every job except the
		/// address translation job, which GetPhysicalAdress runs directly.
		/// </summary>
		private ICmdLibControl _control;
		private readonly ILog _log = LogManager.GetLogger(typeof(DalSECommands));

		public DalSECommands(ICmdLibControl control)
        {
            _control = control;
        }

        /// <summary>
        /// Gets its result in three steps: it turns the address into a physical TargAddr, then
        /// builds a job named from the address and thread name with a single EDbgRead step, then
        /// reads the value out of the state the job returns. The address passes through
        /// EvaluateToAddress with "physical"/"data" and then through a second translation job, so
        /// each read costs two job executions.
        /// </summary>
        private BitData _eDbgRead(LNodeThread thread, Address address)
        {
            _log.DebugFormat("_eDbgRead(address = 0x{0:x})", address);

            //convert whatever type of address we got into physical address
            TargAddr addr = GetPhysicalAdress(thread, AddressConverter.EvaluateToAddress(thread, address.RawAddress, "physical", "data", _control));

            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            IJob jobRead = jobService.CreateJob(string.Format("EDbgRead{0}Job_{1}", address, thread.Name));
            IBuilderMemAddr builder = jobService.GetBuilder<IBuilderMemAddr>(jobRead.Main);
            builder.EDbgRead(addr);

            // The value sits in the first child of the returned state tree, so the navigator has
            // to move there before Read. The `as` cast yields null rather than throwing when that
            // node does not hold BitData.
            IStateNav stateNav = _control.ExecuteJob( jobRead, thread);
            stateNav.MoveToFirstChild();
            BitData result =  ((Intel.DAL.Common.IState.IStateAccess)stateNav).Read() as BitData;
            _log.DebugFormat("_eDbgRead(): returned data = {0}", result);
            return result;
        }
        /// <summary>
        /// Follows the same address resolution as the read, then adds one EDbgWrite step carrying
        /// the caller's value. The state returned by ExecuteJob is not inspected, and nothing is
        /// returned.
        /// </summary>
        private void _eDbgWrite(LNodeThread thread, Address address, BitData bdWriteVal)
        {
            _log.DebugFormat("_eDbgWrite(address = 0x{0:x})", address);

            //convert whatever type of address we got into physical address
            TargAddr addr = GetPhysicalAdress(thread, AddressConverter.EvaluateToAddress(thread, address.RawAddress, "physical", "data", _control));

            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            IJob jobRead = jobService.CreateJob(string.Format("EDbgWrite{0}Job_{1}", address, thread.Name));
            IBuilderMemAddr builder = jobService.GetBuilder<IBuilderMemAddr>(jobRead.Main);
            builder.EDbgWrite(addr, bdWriteVal);
           
            _control.ExecuteJob(jobRead, thread);
        }

        /// <summary>
        /// Unlike _eDbgRead, this returns the job's state navigator untouched, so the caller has to
        /// do its own navigation. _GetEPCM, _GetTCS and _GetSSA work the same way and differ only
        /// in the builder step and the job name.
        /// </summary>
        private IStateNav _GetSECS(LNodeThread thread, Address address)
        {
            _log.DebugFormat("_GetSECS(address = 0x{0:x})", address);

            //convert whatever type of address we got into physical address
            TargAddr addr = GetPhysicalAdress(thread, AddressConverter.EvaluateToAddress(thread, address.RawAddress, "physical", "data", _control));

            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            IJob jobRead = jobService.CreateJob(string.Format("GetSECS{0}Job_{1}", address, thread.Name));
            IBuilderMemAddr builder = jobService.GetBuilder<IBuilderMemAddr>(jobRead.Main);
            builder.GetSECS(addr);

            IStateNav result = _control.ExecuteJob(jobRead, thread);
            _log.DebugFormat("_GetSECS(): returned data = {0}", result);
            return result;
        }
        
        /// <summary>
        /// Fetches the page map entry for the address.
        /// </summary>
        private IStateNav _GetEPCM(LNodeThread thread, Address address)
        {
            _log.DebugFormat("_GetEPCM(address = 0x{0:x})", address);

            //convert whatever type of address we got into physical address
            TargAddr addr = GetPhysicalAdress(thread, AddressConverter.EvaluateToAddress(thread, address.RawAddress, "physical", "data", _control));

            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            IJob jobRead = jobService.CreateJob(string.Format("GetEPCM{0}Job_{1}", address, thread.Name));
            IBuilderMemAddr builder = jobService.GetBuilder<IBuilderMemAddr>(jobRead.Main);
            builder.GetEPCM(addr);

            IStateNav result = _control.ExecuteJob(jobRead, thread);
            _log.DebugFormat("_GetEPCM(): returned data = {0}", result);
            return result;
        }

        private IStateNav _GetTCS(LNodeThread thread, Address address)
        {
            _log.DebugFormat("_GetTCS(address = 0x{0:x})", address);

            //convert whatever type of address we got into physical address
            TargAddr addr = GetPhysicalAdress(thread, AddressConverter.EvaluateToAddress(thread, address.RawAddress, "physical", "data", _control));

            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            IJob jobRead = jobService.CreateJob(string.Format("GetTCS{0}Job_{1}", address, thread.Name));
            IBuilderMemAddr builder = jobService.GetBuilder<IBuilderMemAddr>(jobRead.Main);
            builder.GetTCS(addr);

            IStateNav result = _control.ExecuteJob(jobRead, thread);
            _log.DebugFormat("_GetTCS(): returned data = {0}", result);
            return result;
        }
        private IStateNav _GetSSA(LNodeThread thread, Address address)
        {
            _log.DebugFormat("_GetSSA(address = 0x{0:x})", address);

            //convert whatever type of address we got into physical address
            TargAddr addr = GetPhysicalAdress(thread, AddressConverter.EvaluateToAddress(thread, address.RawAddress, "physical", "data", _control));

            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            IJob jobRead = jobService.CreateJob(string.Format("GetSSA{0}Job_{1}", address, thread.Name));
            IBuilderMemAddr builder = jobService.GetBuilder<IBuilderMemAddr>(jobRead.Main);
            builder.GetSSA(addr);

            IStateNav result = _control.ExecuteJob(jobRead, thread);
            _log.DebugFormat("_GetSSA(): returned data = {0}", result);
            return result;
        }


        /// <summary>
        /// Runs the job only for its effect on the target; the state returned by ExecuteJob is
        /// discarded.
        /// </summary>
        private void _SetDebugOptin(LNodeThread thread, Address address)
        {
            _log.DebugFormat("_SetDebugOptin(address = 0x{0:x})", address);

            //convert whatever type of address we got into physical address
            TargAddr addr = GetPhysicalAdress(thread, AddressConverter.EvaluateToAddress(thread, address.RawAddress, "physical", "data", _control));

            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            IJob jobRead = jobService.CreateJob(string.Format("SetDebugOptin{0}Job_{1}", address, thread.Name));
            IBuilderMemAddr builder = jobService.GetBuilder<IBuilderMemAddr>(jobRead.Main);
            builder.SetDebugOptin(addr);

             _control.ExecuteJob(jobRead, thread);
            _log.DebugFormat("_SetDebugOptin()");
        }

        /// <summary>
        /// Builds a job named "MemAddrTranslateJob" that translates addr to EAddressType.Physical.
        /// It runs the job directly on the thread and waits for completion. It then reads the item
        /// named "address" from the receipt data; the `as` cast gives null if that item is not a
        /// TargAddr.
        /// </summary>
        public TargAddr GetPhysicalAdress(LNodeThread thread ,TargAddr addr)
        {
            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            IJob jobAddr = jobService.CreateJob("MemAddrTranslateJob");

            IBuilderMemAddr builder = jobService.GetBuilder<IBuilderMemAddr>(jobAddr.Main);
            builder.TranslateTo(EAddressType.Physical, addr);

            // Starting at null lets the finally block skip Dispose when Execute throws before a
            // receipt exists. Any receipt that was obtained is disposed, whether or not reading
            // the result succeeds.
            IExecutionReceipt receipt = null;
            try
            {
                receipt = jobAddr.Execute(thread);
                // GetData is read only after WaitCompletion returns, so the address comes from a
                // finished job.
                receipt.WaitCompletion();

                //get address result and returns it
                return ((Intel.DAL.Common.IState.IStateAccess)receipt.GetData()).ReadObj("address") as TargAddr;
            }
            finally
            {
                if (receipt != null)
                    receipt.Dispose();
            }
        }

        /// <summary>
        /// The public methods forward their arguments unchanged to the private workers and add no
        /// checks of their own.
        /// </summary>
        public BitData edbgread(LNodeThread thread, Address address)
        {
            return _eDbgRead(thread,address);
        }
        public void edbgwrite(LNodeThread thread, Address address, BitData writeValue)
        {
            _eDbgWrite(thread,address,writeValue);
        }
        public IStateNav get_SECS(LNodeThread thread, Address address)
        {
            return _GetSECS(thread, address);
        }
        public IStateNav get_EPCM(LNodeThread thread, Address address)
        {
            return _GetEPCM(thread, address);
        }
        public IStateNav get_TCS(LNodeThread thread, Address address)
        {
            return _GetTCS(thread, address);
        }
        public IStateNav get_SSA(LNodeThread thread, Address address)
        {
            return _GetSSA(thread, address);
        }
        public void set_debugoptin(LNodeThread thread, Address address)
        {
            _SetDebugOptin(thread, address);
        }
    }
}
