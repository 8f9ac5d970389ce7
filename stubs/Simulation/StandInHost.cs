// The stand-in host's start-up: the registry holding the stand-in services over one simulated
// target. It is not the real host.
using System;

using Intel.Composite.Interface;
using Intel.DAL.Services.Calibration;
using Intel.DAL.Services.ExpressionEvaluator;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.TargetTopology;

namespace Simulation
{
    /// <summary>
    /// Builds the host registry over a simulated target.
    /// </summary>
    public static class StandInHost
    {
        /// <summary>
        /// A registry with the event broker, job service, topology over the target (forwarding the
        /// target's run-state changes as host notifications), expression evaluator and calibration service.
        /// </summary>
        public static ServiceRegistry CreateRegistry(SimTarget target)
        {
            ServiceRegistry registry = new ServiceRegistry();
            registry.RegisterServiceType<IEventBroker, EventBroker>(EMultiplicity.SingleInstance);
            JobService jobService = new JobService(registry);
            registry.RegisterInstance<IJobService>(jobService);
            registry.RegisterInstance<IJobServicePriviledged>(jobService);
            registry.RegisterInstance<IServiceTargetTopology>(new TargetTopologyService(registry, target));
            registry.RegisterServiceType<IServiceExpressionEvaluator, ExpressionEvaluatorService>(EMultiplicity.SingleInstance);
            registry.RegisterServiceType<ICalibrationService, CalibrationService>(EMultiplicity.SingleInstance);
            return registry;
        }
    }
}
