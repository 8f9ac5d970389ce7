namespace Intel.DAL.Services.CommandsLibrary
{
    /// <summary>
    /// Hands out the command sets. Every call returns a new command object bound to the same
    /// control.
    /// </summary>
    public interface ICommandSets
    {
        /// <summary>Gets the command set for asm/dasm commands.</summary>
        IAsmDasmCommands GetAsmDasmCommands();

        /// <summary>Gets the command set for cache commands.</summary>
        ICacheCommands GetCacheCommands();

        /// <summary>Gets the command set for configure commands.</summary>
        IConfigureCommands GetConfigureCommands();

        /// <summary>Gets the command set for CRB commands.</summary>
        ICrbCommands GetCrbCommands();

        /// <summary>Gets the command set for debug port commands.</summary>
        IDebugPortCommands GetDebugPortCommands();

        /// <summary>Gets the command set for execution commands.</summary>
        IExecutionCommands GetExecutionCommands();

        /// <summary>Gets the command set for general commands.</summary>
        IGeneralCommands GetGeneralCommands();

        /// <summary>Gets the command set for GDXC commands, which are no longer supported.</summary>
        IGdxcCommands GetGdxcCommands();

        /// <summary>Gets the command set for hook commands.</summary>
        IHooksCommands GetHooksCommands();

        /// <summary>Gets the command set for performance and diagnostics commands.</summary>
        IPerfDiagCommands GetPerfDiagCommands();

        /// <summary>Gets the command set for scan commands.</summary>
        IScanCommands GetScanCommands();

        /// <summary>Gets the command set for session commands.</summary>
        ISessionCommands GetSessionCommands();

        /// <summary>Gets the command set for source debug commands.</summary>
        ISourceDebugCommands GetSourceDebugCommands();

        /// <summary>Gets the command set for trace commands.</summary>
        ITraceCommands GetTraceCommands();

        /// <summary>Gets the command set for VMCS commands.</summary>
        IVmcsCommands GetVmcsCommands();

        /// <summary>Gets the command set for enclave (SE) commands.</summary>
        ISECommands GetSECommands();
    }

    /// <summary>
    /// The GDXC command set. It has no commands left: the getter of the DAL control throws
    /// NotImplementedException.
    /// </summary>
    public interface IGdxcCommands
    {
    }
}
