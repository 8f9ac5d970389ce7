using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    /// <summary>
    /// The command set for hook pins of the debug ports. A user holds only this interface (the DAL
    /// implementation is DalHooksCommands), so it lists every public command of that class.
    /// </summary>
    public interface IHooksCommands
    {
        /// <summary>Asserts or deasserts a hook pin (on a debug port, or the default one) and holds it.</summary>
        void Holdhook(uint hook, bool assertHook);

        /// <summary>Asserts or deasserts a hook pin (on a debug port, or the default one) and holds it.</summary>
        void Holdhook(PNodeDebugPort debugPort, uint hook, bool assertHook);

        /// <summary>Tells whether a hook input of a debug port is asserted.</summary>
        bool Hookstatus(PNodeDebugPort debugPort, uint hook);

        /// <summary>Pulses a hook pin (on a debug port, or the default one) for count ticks.</summary>
        void Pulsehook(uint hook, bool assertHook, uint count);

        /// <summary>Pulses a hook pin (on a debug port, or the default one) for count ticks.</summary>
        void Pulsehook(PNodeDebugPort debugPort, uint hook, bool assertHook, uint count);
    }
}
