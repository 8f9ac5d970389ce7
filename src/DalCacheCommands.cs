/*
 * Provides cache commands for one thread. Invd and Wbinvd each create a job through the job
 * service, add a memory-address invalidate step to its main part, and run it on the thread with no
 * data returned. Flush always throws.
 */
using System;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.Job;
using Intel.DAL.Builders;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    public class DalCacheCommands : MarshalByRefObject, ICacheCommands
    {
        /// <summary>
        /// Protected so subclasses can reach it; it supplies the service broker and runs the built
        /// jobs.
        /// </summary>
        protected ICmdLibControl _control;

        public DalCacheCommands(ICmdLibControl control)
        {
            _control = control;
        }

        public virtual void Flush(LNodeThread thread)
        {
            // Flush has no job of its own and always fails, pointing callers to Wbinvd or Invd.
            throw new CommandsErrorException("Flush is not supported: Use Wbinvd() or Invd() to flush the cache.");
        }

        public void Invd(LNodeThread thread)
        {
            if (thread == null)
            {
                throw new ArgumentNullException("thread");
            }

            IJobService jobs = _control.ServiceBroker.GetService<IJobService>();
            IJob job = jobs.CreateJob("InvdJob");
            // The false flag is what sets this apart from Wbinvd, which passes true; the job name
            // also differs.
            jobs.GetBuilder<IBuilderMemAddr>(job.Main).Invalidate(false);
            // The invalidate step must already be added to the job before it runs here.
            _control.ExecuteJobNoData(job, thread);
        }

        public void Wbinvd(LNodeThread thread)
        {
            if (thread == null)
            {
                throw new ArgumentNullException("thread");
            }

            IJobService jobs = _control.ServiceBroker.GetService<IJobService>();
            IJob job = jobs.CreateJob("WBInvdJob");
            jobs.GetBuilder<IBuilderMemAddr>(job.Main).Invalidate(true);
            _control.ExecuteJobNoData(job, thread);
        }
    }
}
