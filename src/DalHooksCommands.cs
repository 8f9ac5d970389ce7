/*
 * Drives and reads the hook pins of debug ports by building pod-hook jobs and running them through
 * the command library control. The port-less Holdhook and Pulsehook overloads repeat the per-port
 * call for each enabled debug port found under the physical topology root. Holdhook is Pulsehook
 * with a count of zero, so the pin is written once and left at that level. Hookstatus runs a
 * pin-read job and walks the returned state down to the HooksIn bits. Hook indices must be 0
 * through 7.
 */
using System;
using System.Text;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.Job;
using Intel.DAL.Builders;
using Intel.DAL.Services.TargetTopology;
using log4net;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    public class DalHooksCommands : MarshalByRefObject, IHooksCommands
    {
        /// <summary>
        /// Supplies the service broker and runs jobs; set once by the constructor and used by every
        /// method.
        /// </summary>
        private ICmdLibControl _control;
        private readonly ILog _log = LogManager.GetLogger(typeof(DalHooksCommands));

        public DalHooksCommands(ICmdLibControl control)
        {
            _control = control;
        }

        public virtual void Holdhook(uint hook, bool assertHook)
        {
            // Only enabled ports are visited. If one port's call throws, the exception leaves the
            // loop and the remaining ports are not driven.
            foreach (var debugPort in _control.ServiceBroker.GetService<IServiceTargetTopology>().PhysicalRoot.FindDescendants<PNodeDebugPort>(EEnabledType.Enabled))
            {
                Holdhook(debugPort, hook, assertHook);
            }
        }

        public virtual void Holdhook(PNodeDebugPort debugPort, uint hook, bool assertHook)
        {
            Pulsehook(debugPort, hook, assertHook, 0);
        }

        public virtual bool Hookstatus(PNodeDebugPort debugPort, uint hook)
        {
            if (debugPort == null)
            {
                throw new ArgumentNullException("debugPort");
            }
            // Accepted indices are 0 to 7, the bit position later read from HooksIn.
            if ((hook > 7) || (hook < 0))
            {
                throw new ArgumentOutOfRangeException("hook");
            }

            //prepare job to read current value of HooksIn pins
            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            IJob job = jobService.CreateJob("Hookstatus");

            jobService.GetBuilder<IBuilderPodHooks>(job.Main).PinsRead();
            // Runs the read on this port only and returns a navigator over the resulting state.
            IStateNav hookStateNav = _control.ExecuteJob(job, debugPort);

            //check value of the hook in the state
            if (!hookStateNav.MoveToChild("Pins"))
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("ERROR! Unable to determine hook {0} status on debug port {1}: could not find 'Pins' node", hook, debugPort);
                _log.ErrorFormat(sb.ToString());
                throw ExceptionHelper.CreateException(sb.ToString());
            }
            //pull HooksIn value:
            if (!hookStateNav.MoveToChild("HooksIn"))
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("ERROR! Unable to determine hook {0} status on debug port {1}: could not find 'HooksIn' node", hook, debugPort);
                _log.ErrorFormat(sb.ToString());
                throw ExceptionHelper.CreateException(sb.ToString());
            }
            if (!hookStateNav.HasValue)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("ERROR! Unable to determine hook {0} status on debug port {1}: 'HooksIn' node has no value", hook, debugPort);
                _log.ErrorFormat(sb.ToString());
                throw ExceptionHelper.CreateException(sb.ToString());
            }
            BitData hooksIn = hookStateNav.Read() as BitData;
            // The result is inverted: true when the hook's bit is off, and also true when the
            // value is not BitData. For example, hook 3 with bit 3 of HooksIn set returns false.
            return !(hooksIn == null ? false : hooksIn.IsBitOn((int) hook));
        }

        public virtual void Pulsehook(uint hook, bool assertHook, uint count)
        {
            foreach (var debugPort in _control.ServiceBroker.GetService<IServiceTargetTopology>().PhysicalRoot.FindDescendants<PNodeDebugPort>(EEnabledType.Enabled))
            {
                Pulsehook(debugPort, hook, assertHook, count);
            }
        }

        public virtual void Pulsehook(PNodeDebugPort debugPort, uint hook, bool assertHook, uint count)
        {
            if (debugPort == null)
            {
                throw new ArgumentNullException("debugPort");
            }
            if ((hook > 7) || (hook < 0))
            {
                throw new ArgumentOutOfRangeException("hook");
            }

            //pulse the hook
            const string jobName = "Pulsehook";
            // A one-bit value, 1 when asserting and 0 otherwise.
            BitData drive = new BitData(1, assertHook ? 1 : 0);
            StringBuilder sb2 = new StringBuilder();
            // The pin name comes from the index, so hook 5 gives DRIVE_HOOK5.
            sb2.AppendFormat("DRIVE_HOOK{0}", hook.ToString());

            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            IJob hooksJob = jobService.CreateJob(jobName);
            IBuilderPodHooks builder = jobService.GetBuilder<IBuilderPodHooks>(hooksJob.Main);
            builder.HooksWrite(sb2.ToString(), drive);
            // When count is nonzero, the same job writes the level, waits count, then writes its
            // complement. For example, assertHook true with count 10 writes 1, waits 10, then
            // writes 0. A count of zero leaves the pin held.
            if (count != 0)
            {
                builder.HooksWait(count);
                builder.HooksWrite(sb2.ToString(), ~drive);
            }

            // Executes without reading back data, so write failures surface only as exceptions
            // from the control.
            _control.ExecuteJobNoData(hooksJob, debugPort);
        }
    }
}
