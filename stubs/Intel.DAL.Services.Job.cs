// Stand-in for the host framework's job service. It is not the real host: a job's main procedure
// collects the operations that builders record, and executing the job runs them in order on the
// simulated target, on a worker thread, filling the state tree that the receipt hands back.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

using Intel.Composite.Interface;
using Intel.DAL.Builders;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.Job
{
    /// <summary>
    /// State of an execution.
    /// </summary>
    public enum EExecutionStatus
    {
        Running,
        Completed,
        Failed,
        Canceled,
    }

    /// <summary>
    /// How a cancel leaves the target.
    /// </summary>
    public enum ECancelOption
    {
        PowerDown,
    }

    /// <summary>
    /// The running or finished execution of a job.
    /// </summary>
    public interface IExecutionReceipt
    {
        /// <summary>State of the execution.</summary>
        EExecutionStatus Status { get; }

        /// <summary>Waits until the execution ends; rethrows its failure.</summary>
        IExecutionReceipt WaitCompletion();

        /// <summary>Waits at most timeout ms; false when the execution still runs.</summary>
        bool WaitCompletion(int timeout);

        /// <summary>The state tree the execution filled (waits for the end first).</summary>
        IStateNav GetData();

        /// <summary>Asks the running execution to stop.</summary>
        void CancelJob(ECancelOption cancelOption);

        /// <summary>Releases the receipt; its data stays readable.</summary>
        void Dispose();
    }

    /// <summary>
    /// A job: a main procedure of recorded operations.
    /// </summary>
    public interface IJob
    {
        /// <summary>Job name.</summary>
        string Name { get; }

        /// <summary>The procedure builders record into.</summary>
        IProcedure Main { get; set; }

        /// <summary>A free text the caller attaches.</summary>
        string Tag { get; set; }

        /// <summary>Runs the job on one node.</summary>
        IExecutionReceipt Execute(Node device);

        /// <summary>Runs the job on each node in turn.</summary>
        IExecutionReceipt Execute(List<Node> devices);

        /// <summary>Releases the job.</summary>
        void Dispose();
    }

    /// <summary>
    /// The host's job service.
    /// </summary>
    public interface IJobService
    {
        /// <summary>A new empty job.</summary>
        IJob CreateJob(string jobName);

        /// <summary>A builder of type T that records into the given procedure.</summary>
        T GetBuilder<T>(IProcedure main);
    }

    /// <summary>
    /// The job service's privileged part.
    /// </summary>
    public interface IJobServicePriviledged
    {
        /// <summary>Marks the start of a section that runs priority jobs.</summary>
        void Lock();

        /// <summary>Marks the end of that section.</summary>
        void UnLock();

        /// <summary>Runs a job ahead of others.</summary>
        IExecutionReceipt PriorityExecute(IJob job, List<Node> devices, object context, params object[] args);
    }

    /// <summary>
    /// The stand-in job service.
    /// </summary>
    public class JobService : IJobService, IJobServicePriviledged
    {
        // The constructor (taking the procedure) of the builder class of each builder interface.
        private static readonly ConcurrentDictionary<Type, ConstructorInfo> _builders = new ConcurrentDictionary<Type, ConstructorInfo>();

        /// <summary>
        /// Built by the registry.
        /// </summary>
        public JobService(IServiceRegistry registry)
        {
        }

        /// <summary>
        /// Names of the jobs created, oldest first (the host's job log).
        /// </summary>
        public ConcurrentQueue<string> JobNames { get; } = new ConcurrentQueue<string>();

        /// <inheritdoc/>
        public IJob CreateJob(string jobName)
        {
            JobNames.Enqueue(jobName);
            return new Job(jobName);
        }

        /// <inheritdoc/>
        public T GetBuilder<T>(IProcedure main)
        {
            ConstructorInfo ctor = _builders.GetOrAdd(typeof(T), builder => typeof(JobService).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && builder.IsAssignableFrom(t))
                .Select(t => t.GetConstructor(new[] { typeof(Procedure) })).FirstOrDefault(c => c != null));
            if (ctor == null)
            {
                throw new ServiceRegistryException(String.Format("No builder {0}", typeof(T).Name));
            }
            return (T)ctor.Invoke(new object[] { (Procedure)main });
        }

        /// <summary>
        /// Marks nothing: priority jobs run as any other.
        /// </summary>
        public void Lock()
        {
        }

        /// <summary>
        /// Marks nothing: priority jobs run as any other.
        /// </summary>
        public void UnLock()
        {
        }

        /// <inheritdoc/>
        public IExecutionReceipt PriorityExecute(IJob job, List<Node> devices, object context, params object[] args)
        {
            return job.Execute(devices);
        }
    }

    /// <summary>
    /// The stand-in job.
    /// </summary>
    public class Job : IJob
    {
        /// <summary>
        /// Creates an empty job.
        /// </summary>
        public Job(string name)
        {
            Name = name;
            Main = new Procedure();
        }

        /// <inheritdoc/>
        public string Name { get; private set; }

        /// <inheritdoc/>
        public IProcedure Main { get; set; }

        /// <inheritdoc/>
        public string Tag { get; set; }

        /// <inheritdoc/>
        public IExecutionReceipt Execute(Node device)
        {
            return Execute(new List<Node> { device });
        }

        /// <inheritdoc/>
        public IExecutionReceipt Execute(List<Node> devices)
        {
            if (devices == null)
            {
                throw new ArgumentNullException("devices");
            }
            return new ExecutionReceipt(this, devices.ToList());
        }

        /// <inheritdoc/>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The stand-in receipt: runs the job's operations on a worker thread.
    /// </summary>
    public class ExecutionReceipt : IExecutionReceipt
    {
        private readonly StateTreeNode _root = new StateTreeNode("receipt_root");
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private readonly Task _task;
        private EExecutionStatus _status = EExecutionStatus.Running;

        /// <summary>
        /// Starts running a job on nodes.
        /// </summary>
        public ExecutionReceipt(Job job, List<Node> devices)
        {
            List<Operation> operations = ((Procedure)job.Main).Operations.ToList();
            _task = Task.Run(() => _Run(job, devices, operations));
        }

        /// <inheritdoc/>
        public EExecutionStatus Status
        {
            get { return _status; }
        }

        /// <inheritdoc/>
        public IExecutionReceipt WaitCompletion()
        {
            WaitCompletion(Timeout.Infinite);
            return this;
        }

        /// <inheritdoc/>
        public bool WaitCompletion(int timeout)
        {
            try
            {
                return _task.Wait(Math.Max(timeout, Timeout.Infinite));
            }
            catch (AggregateException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <inheritdoc/>
        public IStateNav GetData()
        {
            WaitCompletion();
            return new StateNav(_root);
        }

        /// <inheritdoc/>
        public void CancelJob(ECancelOption cancelOption)
        {
            _cancel.Cancel();
        }

        /// <inheritdoc/>
        public void Dispose()
        {
        }

        private void _Run(Job job, List<Node> devices, List<Operation> operations)
        {
            try
            {
                int running = 0;
                foreach (Node device in devices)
                {
                    OperationContext context = new OperationContext(device, _root, _cancel.Token);
                    try
                    {
                        foreach (Operation operation in operations)
                        {
                            context.ThrowIfCanceled();
                            operation.Run(context);
                        }
                    }
                    catch (ExecutionControlProcAlreadyRunningException)
                    {
                        // A go over several nodes starts the halted ones and refuses only when
                        // all of them already run.
                        if (++running == devices.Count)
                        {
                            throw;
                        }
                    }
                }
                _status = EExecutionStatus.Completed;
            }
            catch (OperationCanceledException)
            {
                _status = EExecutionStatus.Canceled;
            }
            catch
            {
                _status = EExecutionStatus.Failed;
                throw;
            }
        }
    }
}
