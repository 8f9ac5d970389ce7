using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    /// <summary>
    /// The command set for expression evaluation. A user holds only this interface (the DAL
    /// implementation is DalSessionCommands), so it lists every public command of that class.
    /// </summary>
    public interface ISessionCommands
    {
        /// <summary>Evaluates an expression on a thread, optionally converting the result to an address type and subtype.</summary>
        string Eval(LNodeThread thread, string expression);

        /// <summary>Evaluates an expression on a thread, optionally converting the result to an address type and subtype.</summary>
        string Eval(LNodeThread thread, string expression, string convertToType);

        /// <summary>Evaluates an expression on a thread, optionally converting the result to an address type and subtype.</summary>
        string Eval(LNodeThread thread, string expression, string convertToType, string convertToSubtype);
    }
}
