namespace Intel.DAL.Services.CommandsLibrary
{
    /// <summary>
    /// The commands library service that the module registers with the host. The host initializes
    /// it once its own services are in place, then hands out its command sets.
    /// </summary>
    public interface IServiceCommandsLibrary
    {
        /// <summary>
        /// Hooks up the host's notifications and builds the device lists; a failed call may be
        /// repeated.
        /// </summary>
        void Initialize();

        /// <summary>Releases the host's notifications; Initialize starts over.</summary>
        void Terminate();

        /// <summary>Gets the command sets.</summary>
        ICommandSets CommandSets { get; }
    }
}
