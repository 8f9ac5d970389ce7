using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    /// <summary>
    /// The command set for run control (halt, go, step, run until) and breakpoints. A user holds only
    /// this interface (the DAL implementation is DalExecutionCommands), so it lists every public
    /// command of that class.
    /// </summary>
    public interface IExecutionCommands
    {
        /// <summary>Steps the thread to the next branch.</summary>
        void Bstep(LNodeThread thread);

        /// <summary>Queries, creates or changes a breakpoint by ID (or name), depending on which arguments are given.</summary>
        string Br(LNodeThread thread, uint? breakpointID, Address address, string breakType, uint? dbreg, bool? enable);

        /// <summary>Queries, creates or changes a breakpoint by ID (or name), depending on which arguments are given.</summary>
        string Br(LNodeThread thread, string breakpointName, Address address, string breakType, uint? dbreg, bool? enable);

        /// <summary>Lists all breakpoints, one by ID or name, or those of a thread.</summary>
        string Brget();

        /// <summary>Lists all breakpoints, one by ID or name, or those of a thread.</summary>
        string Brget(uint breakpointID);

        /// <summary>Lists all breakpoints, one by ID or name, or those of a thread.</summary>
        string Brget(string breakpointName);

        /// <summary>Lists all breakpoints, one by ID or name, or those of a thread.</summary>
        string Brget(LNodeThread thread);

        /// <summary>Creates a breakpoint on a thread (or on all enabled threads).</summary>
        void Brnew(LNodeThread thread, uint? breakpointID, Address address, string breakType, uint? dbreg, bool? enable);

        /// <summary>Creates a breakpoint on a thread (or on all enabled threads).</summary>
        void Brnew(LNodeThread thread, string breakpointName, Address address, string breakType, uint? dbreg, bool? enable);

        /// <summary>Creates a breakpoint on a thread (or on all enabled threads).</summary>
        void Brnew(Address address, string breakType, uint? dbreg, bool? enable);

        /// <summary>Changes the address, type, debug register or enable state of a breakpoint.</summary>
        void Brchange(uint breakpointID, Address address, string breakType, uint? dbreg, bool? enable);

        /// <summary>Changes the address, type, debug register or enable state of a breakpoint.</summary>
        void Brchange(string breakpointName, Address address, string breakType, uint? dbreg, bool? enable);

        /// <summary>Disables breakpoints: all of a thread's, or the given IDs or names.</summary>
        void Brdisable(LNodeThread thread);

        /// <summary>Disables breakpoints: all of a thread's, or the given IDs or names.</summary>
        void Brdisable(uint breakpointID, params object[] otherBreakpoints);

        /// <summary>Disables breakpoints: all of a thread's, or the given IDs or names.</summary>
        void Brdisable(string breakpointName, params object[] otherBreakpoints);

        /// <summary>Enables breakpoints: all of a thread's, or the given IDs or names.</summary>
        void Brenable(LNodeThread thread);

        /// <summary>Enables breakpoints: all of a thread's, or the given IDs or names.</summary>
        void Brenable(uint breakpointID, params object[] otherBreakpoints);

        /// <summary>Enables breakpoints: all of a thread's, or the given IDs or names.</summary>
        void Brenable(string breakpointName, params object[] otherBreakpoints);

        /// <summary>Removes breakpoints: all, all of a thread's, or the given IDs or names.</summary>
        void Brremove();

        /// <summary>Removes breakpoints: all, all of a thread's, or the given IDs or names.</summary>
        void Brremove(LNodeThread thread);

        /// <summary>Removes breakpoints: all, all of a thread's, or the given IDs or names.</summary>
        void Brremove(uint breakpointID, params object[] otherBreakpoints);

        /// <summary>Removes breakpoints: all, all of a thread's, or the given IDs or names.</summary>
        void Brremove(string breakpointName, params object[] otherBreakpoints);

        /// <summary>Resumes a thread; with addresses, runs it until one of them is reached.</summary>
        void Go(LNodeThread thread);

        /// <summary>Resumes a thread; with addresses, runs it until one of them is reached.</summary>
        void Go(LNodeThread thread, Address address, GoTilType gotilType);

        /// <summary>Resumes a thread; with addresses, runs it until one of them is reached.</summary>
        void Go(LNodeThread thread, Address address, GoTilType? gotilType, params object[] args);

        /// <summary>Resumes all threads; with addresses, runs them until one of them is reached.</summary>
        void GoAll();

        /// <summary>Resumes all threads; with addresses, runs them until one of them is reached.</summary>
        void GoAll(Address address, GoTilType gotilType);

        /// <summary>Resumes all threads; with addresses, runs them until one of them is reached.</summary>
        void GoAll(Address address, GoTilType? gotilType, params object[] args);

        /// <summary>Halts all threads.</summary>
        void HaltAll();

        /// <summary>Halts one thread.</summary>
        void Halt(LNodeThread thread);

        /// <summary>Steps the thread by the given number of instructions.</summary>
        void Istep(LNodeThread thread, uint steps);

        /// <summary>Steps the thread (instruction, branch, step out or step over) the given number of times.</summary>
        void Step(LNodeThread thread, StepType stepType, uint steps);

        /// <summary>Changes the address, type, debug register or enable state of a breakpoint.</summary>
        void Brchange(Breakpoint breakpoint);

        /// <summary>Creates a breakpoint on a thread and returns it with its assigned ID.</summary>
        Breakpoint Brnew(LNodeThread thread, Breakpoint breakpoint);

        /// <summary>Returns the breakpoint with the given name or ID.</summary>
        Breakpoint GetBreakpoint(string breakpointName);

        /// <summary>Returns the breakpoint with the given name or ID.</summary>
        Breakpoint GetBreakpoint(uint breakpointID);

        /// <summary>Counts the breakpoints, over all enabled threads or on one thread.</summary>
        uint GetBreakpointCount();

        /// <summary>Counts the breakpoints, over all enabled threads or on one thread.</summary>
        uint GetBreakpointCount(LNodeThread thread);

        /// <summary>Returns the breakpoints, over all enabled threads or of one thread.</summary>
        Breakpoint[] GetBreakpoints();

        /// <summary>Returns the breakpoints, over all enabled threads or of one thread.</summary>
        Breakpoint[] GetBreakpoints(LNodeThread thread);

        /// <summary>Resumes every thread of a core group.</summary>
        void GoAll(GNodeCoreGroup coreGroup);

        /// <summary>Halts every thread of a core group.</summary>
        void HaltAll(GNodeCoreGroup coreGroup);

        /// <summary>Lists the breakpoints of every thread of a core group.</summary>
        string BrGetAll(GNodeCoreGroup coreGroup);

        /// <summary>Creates a breakpoint on every thread of a core group.</summary>
        void BrNewAll(GNodeCoreGroup coreGroup, Address address, string breakType);

        /// <summary>Removes the breakpoints (all, or those at an address of a type) of every thread of a core group.</summary>
        void BrRemoveAll(GNodeCoreGroup coreGroup);

        /// <summary>Removes the breakpoints (all, or those at an address of a type) of every thread of a core group.</summary>
        void BrRemoveAll(GNodeCoreGroup coreGroup, Address address, string breakType);

        /// <summary>Enables the breakpoints (all, or those at an address of a type) of every thread of a core group.</summary>
        void BrEnableAll(GNodeCoreGroup coreGroup);

        /// <summary>Enables the breakpoints (all, or those at an address of a type) of every thread of a core group.</summary>
        void BrEnableAll(GNodeCoreGroup coreGroup, Address address, string breakType);

        /// <summary>Disables the breakpoints (all, or those at an address of a type) of every thread of a core group.</summary>
        void BrDisableAll(GNodeCoreGroup coreGroup);

        /// <summary>Disables the breakpoints (all, or those at an address of a type) of every thread of a core group.</summary>
        void BrDisableAll(GNodeCoreGroup coreGroup, Address address, string breakType);
    }
}
