using Intel.DAL.Services.CommandsLibrary.Dal;

namespace Intel.DAL.Services.CommandsLibrary
{
    /// <summary>
    /// The command set for performance and diagnostics reports. A user holds only this interface (the
    /// DAL implementation is DalPerfDiagCommands), so it lists every public command of that class.
    /// </summary>
    public interface IPerfDiagCommands
    {
        /// <summary>Measures and reports one group of performance and diagnostic figures.</summary>
        PerfResult[] PerfReport(int iGroup);
    }
}
