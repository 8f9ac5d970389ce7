// Stand-in for the host framework's target notifications: it turns the simulated target's
// run-state changes into the host's run-control and break notifications. It is not the real host.
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

using Intel.Composite.Interface;
using Simulation;

namespace Intel.DAL.Services.TargetTopology
{
    public partial class TargetTopologyService
    {
        private readonly object _notifyLock = new object();
        private Task _notifyTail = Task.CompletedTask;

        /// <summary>
        /// The logical thread of the current trees that stands for a simulated thread; null when
        /// there is none.
        /// </summary>
        public LNodeThread FindThreadNode(SimThread thread)
        {
            return LogicalRoot.FindDescendants<LNodeThread>(EEnabledType.All).FirstOrDefault(t => t.SimThread == thread);
        }

        // Publishes a run-state change of the simulated target through the registry's event broker:
        // TargetRunControlNotification for each halt (0) or start (1), and TargetBreakNotification
        // with "[thread] cause at cs:ip" for each halt. They are published in order on a worker
        // thread, never on the thread that runs a job.
        private void _OnRunStateChanged(object sender, SimRunEventArgs change)
        {
            lock (_notifyLock)
            {
                _notifyTail = _notifyTail.ContinueWith(t => _Publish(change), TaskScheduler.Default);
            }
        }

        private void _Publish(SimRunEventArgs change)
        {
            try
            {
                LNodeThread thread = FindThreadNode(change.Thread);
                if (thread == null)
                {
                    return;
                }
                IEventBroker broker = Registry.GetService<IEventBroker>();
                TargetRunControlNotification.Args args = new TargetRunControlNotification.Args();
                args.Event = (int)change.Change;
                args.Thread = thread;
                args.DebugPort = FindDebugPort(thread);
                broker.GetEvent<TargetRunControlNotification>().Publish(args);
                if (change.BreakMessage != null)
                {
                    broker.GetEvent<TargetBreakNotification>().Publish(change.BreakMessage);
                }
            }
            catch (Exception e)
            {
                // A failing subscriber must not stop the notifications that follow.
                Trace.TraceError("Target notification failed: {0}", e);
            }
        }
    }
}
