/*
 * Registers DalControl as a single-instance IServiceCommandsLibrary, once keyed by
 * DalDiscriminator and once without a key, when Initialize runs.
 */
using Intel.Composite.Interface;
using Intel.DAL.Services.CommandsLibrary.Common;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    public class CommandsLibraryModule : IModule
    {
        readonly IServiceRegistry _container; // we don't own it
        void _RegisterServices()
        {
            _container.RegisterServiceType<IServiceCommandsLibrary, DalControl, DalDiscriminator>(EMultiplicity.SingleInstance);
            _container.RegisterServiceType<IServiceCommandsLibrary, DalControl>(EMultiplicity.SingleInstance);
        }

        /// <summary>
        /// The constructor only stores the registry, so nothing is registered until Initialize is
        /// called.
        /// </summary>
        public CommandsLibraryModule(IServiceRegistry container)
        {
            _container = container;
        }

        public void Initialize()
        {
            _RegisterServices();
        }
    }
}
