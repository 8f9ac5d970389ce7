/*
 * Implements the debugger's execution-control commands for a target. These create, list, change,
 * enable, disable and remove software and hardware breakpoints, and run, halt or step single
 * threads, the active context or whole core groups. Each target action is built as a job from the
 * job service, filled through a builder (break manager, execution control or pod hooks), and
 * handed to the control object together with the threads it should run on. Breakpoints are located
 * by scanning each thread's break-manager list by numeric ID or by name, and the public commands
 * funnel into a small set of private helpers that do this scanning and job building. Run and halt
 * operations that span several debug ports either drive each pod separately or, when sync-trigger
 * ports exist, sequence the pods in phases while the job service is locked. The only state is the
 * control object given to the constructor and the service broker taken from it, and every call
 * shares both.
 */
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.TargetTopology;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using log4net;
using Intel.DAL.Builders;
using Intel.DAL.Services.BreakManager;
using Intel.Composite.Interface;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands {
  /// <summary>
  /// Deriving from MarshalByRefObject lets callers in another application domain use an instance
  /// through a proxy instead of receiving a serialized copy.
  /// </summary>
  public class DalExecutionCommands : MarshalByRefObject, IExecutionCommands {
    /// <summary>
    /// Runs the jobs built here and supplies the thread lists (global context, enabled threads),
    /// the sync-trigger and plain debug ports, and control variables such as halttimeout.
    /// </summary>
    protected ICmdLibControl _control;
    /// <summary>
    /// Assigned only when the control is a DalControl and stays null otherwise. In that case Go,
    /// GoAll, HaltAll and Halt do nothing beyond logging, and methods that call
    /// _serviceBroker.GetService directly raise a NullReferenceException.
    /// </summary>
    protected IServiceRegistry _serviceBroker;
    private readonly ILog _log = LogManager.GetLogger(typeof( DalExecutionCommands));
    private const string THREAD_NULL_ERROR = "The thread node passed in is null.";
    private const string COREGROUP_NULL_ERROR = "The core group node passed in is null.";
    private const string ADDRESS_NULL_ERROR = "The address passed in is null.";
    private const string BREAKTYPE_NULL_OR_EMPTY_ERROR = "The break type passed in is null or empty";
    public DalExecutionCommands(ICmdLibControl control) {
      _control = control;
      if (_control is DalControl) {
        this._serviceBroker = ((DalControl)control).ServiceBroker;
      }
    }

    /// <summary>
    /// Converts a boxed integer, such as a breakpoint ID taken from a params object[] list, to
    /// uint. Byte, Int16, UInt16, Int32 and UInt32 are cast directly. Int64 is accepted only
    /// between Int32.MinValue and Int32.MaxValue, and UInt64 only up to Int32.MaxValue, so
    /// 3000000000UL is rejected even though it would fit in a uint. Null throws
    /// ArgumentNullException, and any other type, a string or a double for example, is logged and
    /// throws CommandsErrorException.
    /// </summary>
    private uint _ObjectToUInt( object value )
    {
      uint result = 0;

      if( value == null )
      {
        throw new ArgumentNullException("value");
      }

      if( value is Int32)
      {
        result = (uint)(Int32)value;
      }
      else if( value is UInt32 )
      {
        result = (UInt32)value;
      }
      else if (value is Int64)
      {
        Int64 longVal = (Int64)value;
        if (longVal < Int32.MinValue || longVal > Int32.MaxValue)
        {
          string message = string.Format("Long value {0} is too large to cast to unsigned integer.", longVal);
          throw new ArgumentOutOfRangeException("value", message);
        }
        result = (uint) (Int64)value;
      }
      else if (value is UInt64)
      {
        UInt64 ulongVal = (UInt64)value;
        if (ulongVal > Int32.MaxValue)
        {
          string message = string.Format("Unsigned long value {0} is too large to cast to unsigned integer.", ulongVal);
          throw new ArgumentOutOfRangeException("value", message);
        }
        result = (uint)(UInt64)value;
      }
      else if( value is Byte )
      {
        result = (Byte)value;
      }
      else if( value is Int16 )
      {
        result = (uint)(Int16)value;
      }
      else if( value is UInt16 )
      {
        result = (UInt16)value;
      }
      else
      {
        string message = string.Format("Cannot convert value type to unsigned 32-bit integer: {0}", value.GetType() );
        _log.ErrorFormat("_ObjectToUInt() error: {0}", message);
        throw new CommandsErrorException(message);
      }

      return result;
    }

    /// <summary>
    /// Replaces a breakpoint by releasing the existing one by name on its thread and creating the
    /// new definition on that same thread. The IDs must match before anything is removed. If the
    /// new creation fails, the old definition held in breakInfo is recreated; a failure there is
    /// only logged, and the exception from the first Brnew is the one rethrown.
    /// </summary>
    private void _ChangeBreakpoint( ref BreakpointInfo breakInfo, ref Breakpoint breakpoint )
    {
      var id = breakInfo.breakpoint.BreakID;
      if (id != breakpoint.BreakID)
      {
        throw new CommandsErrorException("Breakpoint ID mismatch when trying to change a breakpoint.");
      }
      // An exception from this removal propagates before any creation is attempted, so the
      // recovery below covers only failures of the new creation.
      _RemoveBreakpointByName(breakInfo.thread, breakInfo.breakpoint.Name);

      // If something goes wrong creating the new breakpoint, let's
      // try to create the old one again...
      try
      {
        Brnew( breakInfo.thread, breakpoint );
      }
      catch( Exception )
      {
        try
        {
          Breakpoint oldBreakpoint = breakInfo.ToBreakpoint();
          Brnew(breakInfo.thread, oldBreakpoint);
        }
        catch( Exception )
        {
          _log.ErrorFormat("An exception encountered in _ChangeBreakpoint");
        }

        throw;
      }
    }

    /// <summary>
    /// Lower half of hardware-break creation: builds a job holding a single break request on the
    /// break-manager builder and runs it on the given thread. The break ID is embedded in the job
    /// name.
    /// </summary>
    private void _CreateHWBreakpoint( LNodeThread thread,
                                    bool? enable,
                                    HardwareBreak breakOp )
    {
      _log.DebugFormat( "_CreateHWBreakpoint(thread = '{0}', breakpointID = {1}, enable = {2}, breakOp = {3}) in",
                        thread.Name,
                        breakOp.BreakID,
                        enable,
                        breakOp );

      IJobService jobService = _serviceBroker.GetService<IJobService>();

      // Create the break
      IJob newBreakJob = jobService.CreateJob(string.Format("HWNewBreakJob:#{0}", breakOp.BreakID));
      IBuilderBreakManager breakBuilder = jobService.GetBuilder<IBuilderBreakManager>(newBreakJob.Main);
      // A null enable means enabled, so a breakpoint with no explicit state is created active.
      breakOp.Enabled = enable.GetValueOrDefault(true);
      breakBuilder.RequestBreak(breakOp);

      _control.ExecuteJobNoData( newBreakJob, thread );

      _log.DebugFormat( "_CreateHWBreakpoint(thread = '{0}', breakpointID = {1}, enable = {2}, breakOp = {3}) out",
                        thread.Name,
                        breakOp.BreakID,
                        enable,
                        breakOp );
    }

    /// <summary>
    /// Turns a Breakpoint description into a HardwareBreak request and returns the description
    /// updated with the assigned ID and debug register. The raw address text is first evaluated in
    /// the thread's context to a target address, and the thread's own break manager hands out the
    /// ID. Name, type, scope and requested debug register are then copied onto the request before
    /// the lower overload runs the job.
    /// </summary>
    private Breakpoint _CreateHWBreakpoint(LNodeThread thread,
                                           Breakpoint hwBreakpoint,
                                           EHwBreakType hwBreakType,
                                           EHwBreakScope hwBreakScope)
    {
      _log.DebugFormat( "_CreateHWBreakpoint(thread = '{0}', breakpointID = {1}, address = '{2}', hwBreakScope = {3}, hwBreakType = {4}, dbreg = {5}, enable = {6}) in",
                        thread.Name,
                        hwBreakpoint.BreakID,
                        hwBreakpoint.BreakAddress,
                        hwBreakScope,
                        hwBreakType,
                        hwBreakpoint.Dbreg,
                        hwBreakpoint.Enabled );

      // Create the break
      Intel.DAL.Builders.TargAddr targAddr = AddressConverter.EvaluateToAddress( thread, hwBreakpoint.BreakAddress.RawAddress, null, null, _control );
      _log.DebugFormat("_CreateHWBreakpoint(): address resolved to '{0}'", targAddr);
      HardwareBreak breakOp = new HardwareBreak(targAddr);
      IServiceBreakManager breakMgr = thread.GetService<IServiceBreakManager>();
      // When the requested ID is above Int32.MaxValue, GetNextBreakID is first called once with
      // Int32.MinValue and its result discarded, before the int cast below.
      if (hwBreakpoint.BreakID.GetValueOrDefault(0) > System.Int32.MaxValue)
      {
        breakMgr.GetNextBreakID(System.Int32.MinValue);
      }
      // A null requested ID is passed as -1. The value returned by the break manager becomes the
      // request's ID and, through UpdateBreakID, the ID of the description that is returned.
      breakOp.BreakID = breakMgr.GetNextBreakID(hwBreakpoint.BreakID.HasValue ? (int)hwBreakpoint.BreakID.Value : -1);
      BreakpointSupport.UpdateBreakID(breakOp.BreakID, ref hwBreakpoint);
      breakOp.Name = hwBreakpoint.Name;
      breakOp.BreakType = hwBreakType;
      breakOp.BreakScope = hwBreakScope;
      // The numeric dbreg is turned into a register name for the request and converted back to a
      // number only after the job has run.
      breakOp.DebugRegister = BreakpointSupport.DebugRegisterValueToName(hwBreakpoint.Dbreg);

      _CreateHWBreakpoint( thread, hwBreakpoint.Enabled.GetValueOrDefault(true), breakOp );

      // Read back from the request after execution, so the returned breakpoint reports the
      // register the request holds once the job has completed, not necessarily the value passed
      // in.
      hwBreakpoint.Dbreg = BreakpointSupport.DebugRegisterNameToValue(breakOp.DebugRegister);

      _log.DebugFormat( "_CreateHWBreakpoint(thread = '{0}', breakpointID = {1}, address = '{2}', hwBreakScope = {3}, hwBreakType = {4}, dbreg = {5}, enable = {6}) out",
                        thread.Name,
                        hwBreakpoint.BreakID,
                        hwBreakpoint.BreakAddress,
                        hwBreakScope,
                        hwBreakType,
                        hwBreakpoint.Dbreg,
                        hwBreakpoint.Enabled );


      return hwBreakpoint;
    }

    /// <summary>
    /// Same job pattern as the hardware version: one break request, Enabled defaulting to true when
    /// enable is null, executed on the given thread.
    /// </summary>
    private void _CreateSWBreakpoint(LNodeThread thread,
                                   bool? enable,
                                   SoftwareBreak breakOp )
    {
      // Create the break
      IJobService jobService = _serviceBroker.GetService<IJobService>();
      IJob newBreakJob = jobService.CreateJob( string.Format("NewSWBreakpointJob:#{0}", breakOp.BreakID) );
      IBuilderBreakManager breakBuilder = jobService.GetBuilder<IBuilderBreakManager>( newBreakJob.Main );
      breakOp.Enabled = enable.GetValueOrDefault(true);
      breakBuilder.RequestBreak(breakOp);

      _control.ExecuteJobNoData(newBreakJob, thread);
    }

    /// <summary>
    /// Software counterpart of the description-to-request conversion. It evaluates the address,
    /// obtains an ID from the thread's break manager with the same Int32 handling as the hardware
    /// path, and copies the name. No type, scope or debug register is set on a software break.
    /// </summary>
    private Breakpoint _CreateSWBreakpoint( LNodeThread thread,
                                            Breakpoint swBreakpoint )
    {
      // Create the break
      SoftwareBreak breakOp = new SoftwareBreak( AddressConverter.EvaluateToAddress( thread, swBreakpoint.BreakAddress.RawAddress, null, null, _control ) );
      IServiceBreakManager breakMgr = thread.GetService<IServiceBreakManager>();
      if (swBreakpoint.BreakID.GetValueOrDefault(0) > int.MaxValue)
      {
        breakMgr.GetNextBreakID(int.MinValue);
      }
      breakOp.BreakID = breakMgr.GetNextBreakID(swBreakpoint.BreakID.HasValue ? (int)swBreakpoint.BreakID.Value : -1);
      BreakpointSupport.UpdateBreakID( breakOp.BreakID, ref swBreakpoint );
      breakOp.Name = swBreakpoint.Name;

      _CreateSWBreakpoint( thread,
                           swBreakpoint.Enabled.GetValueOrDefault(true),
                           breakOp);


      return swBreakpoint;
    }

    /// <summary>
    /// Enables or disables one named break on one thread through a job with a single request;
    /// callers locate the thread that holds the break first.
    /// </summary>
    private void _EnableDisableBreakpoint(LNodeThread thread, string breakpointName, bool enable)
    {
      IJobService jobService = _control.ServiceBroker.GetService<IJobService>();

      // Create the break
      IJob breakJob = jobService.CreateJob("EnableDisableBreakpointJob");
      IBuilderBreakManager breakBuilder = jobService.GetBuilder<IBuilderBreakManager>(breakJob.Main);
      if (enable)
      {
        breakBuilder.EnableBreak(breakpointName);
      }
      else
      {
        breakBuilder.DisableBreak(breakpointName);
      }

      _control.ExecuteJobNoData(breakJob, thread);
    }

    /// <summary>
    /// Handles the extra items passed to Brenable and Brdisable. Each element is either a name
    /// (string) or a numeric ID of any type _ObjectToUInt accepts; for example { "b1", 7, 9L }
    /// toggles one break by name and two by ID. Items are processed in order, and the first null,
    /// unconvertible or unknown entry throws, leaving the earlier entries already changed.
    /// </summary>
    private void _EnableDisableBreakpoints(object[] brIDs, bool enable )
    {
      if (brIDs == null)
      {
        throw new ArgumentNullException("brIDs");
      }

      for (int i = 0; i < brIDs.Length; i++)
      {
        if (brIDs[i] == null)
        {
          string message = string.Format("Null breakpoint ID not allowed: index {0}", i);
          _log.ErrorFormat("_EnableDisableBreakpoint() error: {0}", message);
          throw new CommandsErrorException(message);
        }

        if (brIDs[i] is string)
        {
          string name = brIDs[i] as string;
          _EnableDisableBreakpoint( name, enable );
        }
        else
        {
          uint id = _ObjectToUInt( brIDs[i]);
          _EnableDisableBreakpoint( id, enable );
        }
      }
    }

    /// <summary>
    /// Searches every thread of the global context, not only enabled ones, toggles the first break
    /// whose ID matches and then stops both loops. Other threads holding the same ID are not
    /// visited. If no thread has the ID, BreakpointIdIsInvalidException is thrown.
    /// </summary>
    private void _EnableDisableBreakpoint(uint breakpointID, bool enable)
    {
      LNodeThread[] threads = _control.GetGlobalContextThreads();
      bool foundBreakpoint = false;

      foreach (LNodeThread thread in threads)
      {
        // Iterate through the threads to find the break w/ the specified
        // breakpointID

        var breaks = thread.GetService<IServiceBreakManager>().CurrentBreakList;
        foreach (var breakPoint in breaks)
        {
          if (breakPoint != null && breakpointID == breakPoint.BreakID)
          {
            _EnableDisableBreakpoint(thread, breakPoint.Name, enable);
            foundBreakpoint = true;
            break;
          }
        }

        if (foundBreakpoint == true)
        {
          break;
        }
      }

      if (foundBreakpoint == false)
      {
        throw new BreakpointIdIsInvalidException(breakpointID);
      }
    }

    /// <summary>
    /// Unlike the ID form, the outer loop keeps going after a match. Every thread in the global
    /// context that has a break of this name therefore gets its own enable or disable job, and the
    /// exception is raised only when no thread has it.
    /// </summary>
    private void _EnableDisableBreakpoint(string breakpointName, bool enable)
    {
      LNodeThread[] threads = _control.GetGlobalContextThreads();
      bool foundBreakpoint = false;

      foreach (LNodeThread thread in threads)
      {
        // Iterate through the threads to find the break w/ the specified
        // breakpointName

        var breaks = thread.GetService<IServiceBreakManager>().CurrentBreakList;
        foreach (var breakPoint in breaks)
        {
          if (breakPoint != null && breakpointName == breakPoint.Name)
          {
            _EnableDisableBreakpoint(thread, breakPoint.Name, enable);
            foundBreakpoint = true;
            break;
          }
        }
      }

      if (foundBreakpoint == false)
      {
        throw new BreakpointNameIsInvalidException(breakpointName);
      }
    }

    /// <summary>
    /// Returns an empty BreakpointInfo when nothing matches, and callers test IsValid() on it
    /// rather than catching an exception. A null thread limits the search to the enabled threads of
    /// the global context.
    /// </summary>
    private BreakpointInfo _FindBreakByID(LNodeThread thread, uint breakpointID)
    {
      BreakpointInfo breakInfo = new BreakpointInfo();

      // If no thread is specified, then we find the first thread that has
      // a matching breakpoint.
      if (thread == null)
      {
        foreach (var threadCandidate in _control.GetGlobalContextEnabledThreads())
        {
          BreakpointInfo candidateInfo = _FindBreakInThreadByID(threadCandidate, breakpointID);
          if (candidateInfo.IsValid())
          {
            breakInfo = candidateInfo;
            break;
          }
        }
      }
      // Otherwise, find the breakpoint on the given thread
      else
      {
        breakInfo = _FindBreakInThreadByID(thread, breakpointID);
      }

      return breakInfo;
    }

    /// <summary>
    /// Name search with the same thread rules as _FindBreakByID. With an explicit thread, an
    /// invalid-name exception from the break manager is logged and turned into the empty result, so
    /// Br can fall through to creating the break. The null-thread path does not catch that
    /// exception.
    /// </summary>
    private BreakpointInfo _FindBreakByName(LNodeThread thread, string breakpointName)
    {
      BreakpointInfo breakInfo = new BreakpointInfo();

      // If no thread is specified, then we find the first thread that has
      // a matching breakpoint.
      if (thread == null)
      {
        foreach (var threadCandidate in _control.GetGlobalContextEnabledThreads())
        {
          BreakpointInfo candidateInfo = _FindBreakInThreadByName(threadCandidate, breakpointName);
          if (candidateInfo.IsValid())
          {
            breakInfo = candidateInfo;
            break;
          }
        }
      }
      // Otherwise, find the breakpoint on the given thread
      else
      {
        try
        {
          breakInfo = _FindBreakInThreadByName(thread, breakpointName);
        }
        catch (BreakManInvalidBreakNameException)
        {
          _log.ErrorFormat("An exception encountered in _FindBreakByName");
        }
      }

      return breakInfo;
    }

    /// <summary>
    /// Linear scan of the thread's current break list. Null entries are skipped, and the first ID
    /// match fills in both the break and its thread.
    /// </summary>
    private BreakpointInfo _FindBreakInThreadByID(LNodeThread thread, uint breakpointID)
    {
      BreakpointInfo breakInfo = new BreakpointInfo();

        var breaks = thread.GetService<IServiceBreakManager>().CurrentBreakList;
        foreach (var tempBreakpoint in breaks)
        {
          if (tempBreakpoint != null && breakpointID == tempBreakpoint.BreakID)
          {
            breakInfo.breakpoint = tempBreakpoint;
            breakInfo.thread     = thread;
            break;
          }
        }

      return breakInfo;
    }

    /// <summary>
    /// Asks the break manager directly instead of scanning, with CheckIfBreakExists guarding
    /// GetBreakByName. Only the breakpoint field is filled here; the thread field keeps the value
    /// it was constructed with.
    /// </summary>
    private BreakpointInfo _FindBreakInThreadByName(LNodeThread thread, string breakpointName)
    {
      BreakpointInfo breakInfo = new BreakpointInfo();

      IServiceBreakManager breakMgr = thread.GetService<IServiceBreakManager>();
      if (breakMgr.CheckIfBreakExists(breakpointName))
      {
        breakInfo.breakpoint = breakMgr.GetBreakByName(breakpointName);
      }
      
      return breakInfo;
    }

    /// <summary>
    /// Removes the break from the first enabled thread that holds the ID and stops there, or throws
    /// BreakpointIdIsInvalidException if none does. Unlike _EnableDisableBreakpoint(uint), only
    /// enabled threads are searched.
    /// </summary>
    private void _RemoveBreakByID(uint breakpointID)
    {
      LNodeThread[] threads = _control.GetGlobalContextEnabledThreads();
      bool foundBreakpoint = false;

      foreach( var thread in threads)
      {
        var breaks = thread.GetService<IServiceBreakManager>().CurrentBreakList;
        foreach (var tempBreakpoint in breaks)
        {
          if (tempBreakpoint != null && tempBreakpoint.BreakID == breakpointID)
          {
            _RemoveBreakpointByName(thread, tempBreakpoint.Name);
            foundBreakpoint = true;
            break;
          }
        }

        if( foundBreakpoint == true )
        {
          break;
        }
      }

      if (foundBreakpoint == false)
      {
        throw new BreakpointIdIsInvalidException( breakpointID );
      }
    }

    /// <summary>
    /// Name-based removal over the enabled threads of the global context.
    /// </summary>
    private void _RemoveBreakByName(string breakpointName)
    {
      IEnumerable<LNodeThread> threads = _control.GetGlobalContextEnabledThreads();
      _RemoveBreakByName( threads,
                          breakpointName );
    }

    /// <summary>
    /// Name-based removal restricted to the threads of one core group.
    /// </summary>
    private void _RemoveBreakByName( GNodeCoreGroup coreGroup, string breakpointName )
    {
      IEnumerable<LNodeThread> threads = coreGroup.GetAllThreads();
      _RemoveBreakByName( threads,
                          breakpointName );
    }

    /// <summary>
    /// Each thread in the sequence that holds the name gets its own removal job, because the outer
    /// loop does not stop at the first match. The inner loop stops right after the job has run, so
    /// that thread's list is not iterated any further. BreakpointNameIsInvalidException is thrown
    /// only when no thread held the name.
    /// </summary>
    private void _RemoveBreakByName( IEnumerable<LNodeThread> threads, string breakpointName )
    {
      bool foundBreakpoint = false;

      foreach( var thread in threads)
      {
        var breaks = thread.GetService<IServiceBreakManager>().CurrentBreakList;
        foreach (var tempBreakpoint in breaks)
        {
          if (tempBreakpoint != null && tempBreakpoint.Name == breakpointName)
          {
            _RemoveBreakpointByName(thread, tempBreakpoint.Name);
            foundBreakpoint = true;
            break;
          }
        }
      }

      if (foundBreakpoint == false)
      {
        throw new BreakpointNameIsInvalidException(breakpointName);
      }
    }

    /// <summary>
    /// Uses the same element rules as _EnableDisableBreakpoints: a string is removed by name across
    /// enabled threads, anything else by numeric ID. Processing stops at the first failing element.
    /// </summary>
    private void _RemoveBreakpoints(object[] breakpoints)
    {
      if (breakpoints == null)
      {
        throw new ArgumentNullException("brIDs");
      }

      for (int i = 0; i < breakpoints.Length; i++)
      {
        if (breakpoints[i] == null)
        {
          string message = string.Format("Null breakpoint ID not allowed: index {0}", i);
          _log.ErrorFormat("_EnableDisableBreakpoint() error: {0}", message);
          throw new CommandsErrorException(message);
        }

        if (breakpoints[i] is string)
        {
          string name = breakpoints[i] as string;
          _RemoveBreakByName( name );
        }
        else
        {
          uint id = _ObjectToUInt( breakpoints[i]);
          _RemoveBreakByID( id );
        }
      }
    }

    /// <summary>
    /// Releases one named break on one thread through a job holding a single ReleaseBreak request.
    /// </summary>
    private void _RemoveBreakpointByName(LNodeThread thread, string breakpointName)
    {
      IJobService jobService = _control.ServiceBroker.GetService<IJobService>();

      // Create the break
      IJob breakJob = jobService.CreateJob("RemoveBreakpointJob");
      IBuilderBreakManager breakBuilder = jobService.GetBuilder<IBuilderBreakManager>(breakJob.Main);
      breakBuilder.ReleaseBreak(breakpointName);

      _control.ExecuteJobNoData(breakJob, thread);
    }

    #region /****** EXECUTION CONTROL COMMANDS - BREAKPOINTS ******/

    public virtual void Bstep(LNodeThread thread)
    {
      Step(thread, StepType.BSTEP, 1);
    }

    /// <summary>
    /// Single entry point that dispatches on which arguments are present. With address, breakType,
    /// dbreg and enable all null it is a query: Br(null, null, ...) lists every enabled thread,
    /// Br(t, 5, ...) and Br(null, 5, ...) both format break 5, and Br(t, null, ...) lists thread t.
    /// Otherwise it creates or changes. Without a thread, a null ID creates on all enabled threads
    /// and a given ID changes that break. With a thread, a null ID or one not found on that thread
    /// creates there, and a found ID is changed. Only queries return text; every other path returns
    /// null.
    /// </summary>
    public string Br(LNodeThread thread, uint? breakpointID, Address address, string breakType, uint? dbreg, bool? enable)
    {
      string data = null;
      if ((address == null) && (breakType == null) && (dbreg == null) && (enable == null))
      {
        if ((thread == null) || (breakpointID != null))
        {
          if (breakpointID == null)
          {
            data = Brget();
          }
          else
          {
            data = Brget(breakpointID.Value);
          }
        }
        else
        {
          data = Brget(thread);
        }
      }
      else if (thread == null)
      {
        if (breakpointID == null)
        {
          Brnew(address, breakType, dbreg, enable);
        }
        else
        {
          Brchange(breakpointID.Value, address, breakType, dbreg, enable);
        }
      }
      else 
      {
        if (breakpointID == null)
        {
          Brnew(thread, breakpointID, address, breakType, dbreg, enable);
        }
        else  
        {
          BreakpointInfo brkInfo = _FindBreakByID(thread, breakpointID.Value);

          if (brkInfo.IsValid())
          {
            Brchange(breakpointID.Value, address, breakType, dbreg, enable);
          }
          else
          {
            Brnew(thread, breakpointID, address, breakType, dbreg, enable);
          }
        }
      }

      return data;
    }

    /// <summary>
    /// Same dispatch as the ID overload, keyed by name. A name given without a thread must already
    /// exist, because Brchange(string, ...) throws when it cannot find it. With a thread, a name
    /// that is not found on that thread leads to a new break carrying that name.
    /// </summary>
    public string Br(LNodeThread thread, string breakpointName, Address address, string breakType, uint? dbreg, bool? enable)
    {
      string data = null;
      if ((address == null) && (breakType == null) && (dbreg == null) && (enable == null))
      {
        if ((thread == null) || (breakpointName != null))
        {
          if (breakpointName == null)
          {
            data = Brget();
          }
          else
          {
            data = Brget(breakpointName);
          }
        }
        else
        {
          data = Brget(thread);
        }
      }
      else if (thread == null)
      {
        if (breakpointName == null)
        {
          Brnew(address, breakType, dbreg, enable);
        }
        else
        {
          Brchange(breakpointName, address, breakType, dbreg, enable);
        }
      }
      else 
      {
        if (breakpointName == null)
        {
          Brnew(thread, breakpointName, address, breakType, dbreg, enable);
        }
        else  
        {
          BreakpointInfo brkInfo = _FindBreakByName(thread, breakpointName);

          if (brkInfo.IsValid())
          {
            Brchange(breakpointName, address, breakType, dbreg, enable);
          }
          else
          {
            Brnew(thread, breakpointName, address, breakType, dbreg, enable);
          }
        }
      }

      return data;
    }

    /// <summary>
    /// Lists the breaks of enabled threads only.
    /// </summary>
    public virtual string Brget()
    {
      LNodeThread[] threads = _control.GetGlobalContextEnabledThreads();
      return _FormatBreakpoints( threads );
    }

    /// <summary>
    /// Builds one line per valid break per thread, each prefixed with the thread name, so a break
    /// present on three threads appears three times. The first pass only computes the longest break
    /// name over all the threads, and that width goes to FormatBreakInfo for every line; for
    /// example, names "a" and "loop_top" give maxLen 8. The lines are then sorted with the default
    /// string comparison, which groups them by the "[thread]" prefix, and joined with line breaks.
    /// With no breaks the result is an empty string.
    /// </summary>
    private string _FormatBreakpoints( LNodeThread[] threads )
    {
      List<string> tempResults = new List<string>();
      int maxLen = 0;

      foreach (var thread in threads)
      {
        var breaks = thread.GetService<IServiceBreakManager>().CurrentBreakList;
        foreach (var breakPt in breaks)
        {
          // Skip null, and '*'
          if (BreakpointSupport.IsValidBreakpoint(breakPt))
          {
            if (breakPt.Name.Length > maxLen)
            {
              maxLen = breakPt.Name.Length;
            }
          }
        }
      }

      foreach( var thread in threads)
      {
        var breaks = thread.GetService<IServiceBreakManager>().CurrentBreakList;
        foreach( var breakPt in breaks)
        {
          // Skip null, and '*'
          if (BreakpointSupport.IsValidBreakpoint(breakPt))
          {
            string tempString = string.Format( "[{0}] {1}", thread.Name, BreakpointSupport.FormatBreakInfo(breakPt, maxLen) );
            tempResults.Add( tempString );
          }
        }
      }

      tempResults.Sort();
      StringBuilder results = new StringBuilder();
      foreach( var str in tempResults )
      {
        results.AppendLine( str );
      }

      return results.ToString();
    }

    /// <summary>
    /// Formats only the first match found on enabled threads, with no thread prefix or width
    /// argument. An unknown ID throws instead of returning empty text.
    /// </summary>
    public virtual string Brget(uint breakpointID)
    {
      BreakpointInfo brkInfo = _FindBreakByID(null, breakpointID);
      if (!brkInfo.IsValid())
      {
        throw new BreakpointIdIsInvalidException(breakpointID);
      }
      return BreakpointSupport.FormatBreakInfo(brkInfo.breakpoint);
    }

    /// <summary>
    /// Name version of the single-break query, with the same first-match and throwing behaviour.
    /// </summary>
    public virtual string Brget(string breakpointName)
    {
      BreakpointInfo brkInfo = _FindBreakByName(null, breakpointName);
      if (!brkInfo.IsValid())
      {
        throw new BreakpointNameIsInvalidException(breakpointName);
      }
      return BreakpointSupport.FormatBreakInfo(brkInfo.breakpoint);
    }

    /// <summary>
    /// Per-thread form of the listing: the same two passes (widest name, then formatting) and the
    /// same sort, but without a thread-name prefix.
    /// </summary>
    public virtual string Brget(LNodeThread thread)
    {
      if (thread == null)
      {
        throw new ArgumentNullException("thread", THREAD_NULL_ERROR);
      }

      var breaks = thread.GetService<IServiceBreakManager>().CurrentBreakList;
      List<string> results = new List<string>(breaks.Count);

      int maxLen = 0;

      foreach (var breakPt in breaks)
      {
        // Skip null, and '*'
        if (BreakpointSupport.IsValidBreakpoint(breakPt))
        {
          if (breakPt.Name.Length > maxLen)
          {
            maxLen = breakPt.Name.Length;
          }
        }
      }

      foreach (var breakPt in breaks)
      {
        // Skip null, and '*'
        if (BreakpointSupport.IsValidBreakpoint(breakPt))
        {
          results.Add(BreakpointSupport.FormatBreakInfo(breakPt, maxLen));
        }
      }

      results.Sort();

      StringBuilder sb = new StringBuilder();

      foreach (var result in results)
      {
        sb.AppendLine(result);
      }

      return sb.ToString();
    }

    /// <summary>
    /// Builds a Breakpoint from loose arguments and hands it to Brnew(thread, Breakpoint), which
    /// validates it and picks the software or hardware path. breakpointID is only a request; the
    /// thread's break manager assigns the final ID in the creation helpers.
    /// </summary>
    public virtual void Brnew(LNodeThread thread, uint? breakpointID, Address address, string breakType, uint? dbreg, bool? enable)
    {
      EBreakpointType breakpointType = BreakpointSupport.StringToBreakpointType(breakType);
      Breakpoint breakpoint = new Breakpoint(address,
                                             breakpointID,
                                             breakpointType,
                                             dbreg,
                                             enable);

      Brnew(thread, breakpoint);
    }

    /// <summary>
    /// Same as the ID overload, except that the ID is left null so that one is assigned, and the
    /// name is set on the description before creation.
    /// </summary>
    public virtual void Brnew(LNodeThread thread, string breakpointName, Address address, string breakType, uint? dbreg, bool? enable)
    {
      EBreakpointType breakpointType = BreakpointSupport.StringToBreakpointType(breakType);
      Breakpoint breakpoint = new Breakpoint(address,
                                             null,
                                             breakpointType,
                                             dbreg,
                                             enable);

      breakpoint.Name = breakpointName;

      Brnew(thread, breakpoint);
    }

    /// <summary>
    /// Creates one breakpoint definition across the enabled threads of the global context, after
    /// validating it without requiring an ID.
    /// </summary>
    public virtual void Brnew(Address address, string breakType, uint? dbreg, bool? enable)
    {
      EBreakpointType breakpointType = BreakpointSupport.StringToBreakpointType(breakType);
      Breakpoint breakpoint = new Breakpoint(address,
                                             null,
                                             breakpointType,
                                             dbreg,
                                             enable);

      BreakpointSupport.ValidateBreakpointStruct(ref breakpoint, false);
      IJobService jobService = _serviceBroker.GetService<IJobService>();
      LNodeThread[] threads = _control.GetGlobalContextEnabledThreads();
      // Software breaks are created per domain rather than per thread: a thread is used only when
      // its domain differs from the previous thread's domain. Threads in domains D1, D1, D2, D2
      // create on the first and third thread, while an order of D1, D2, D1 creates three times.
      if( breakpoint.IsSwBreak )
      {
        LNodeDomain lastDomain = null;
        foreach (var threadIter in threads)
        {
          var domain = threadIter.FindAncestor<LNodeDomain>();
          if (domain != lastDomain)
          {
            _CreateSWBreakpoint(threadIter, breakpoint);
          }
          lastDomain = domain;
        }
      }
      else
      {
        // Both values are only starting points passed by ref; GetBreakTypeAndScope uses them to
        // derive the hardware type and scope from the breakpoint's BreakType.
        EHwBreakType hwBreakType = EHwBreakType.Execute;
        EHwBreakScope hwBreakScope = EHwBreakScope.Thread;
        BreakpointSupport.GetBreakTypeAndScope(breakpoint.BreakType.Value, ref hwBreakType, ref hwBreakScope);

        // Hardware breaks go on every enabled thread, and each thread gets its own job and an ID
        // from its own break manager.
        foreach (var thread in threads)
        {
          _CreateHWBreakpoint(thread,
                            breakpoint,
                            hwBreakType,
                            hwBreakScope);
        }
      }
    }

    /// <summary>
    /// Builds a partial breakpoint in which null means "keep the current value", and
    /// Brchange(Breakpoint) merges only its non-null fields into the existing definition. A null or
    /// empty breakType leaves the type untouched, and the name is left null, so the existing name
    /// is kept.
    /// </summary>
    public virtual void Brchange(uint breakpointID, Address address, string breakType, uint? dbreg, bool? enable)
    {
      Breakpoint breakpoint = new Breakpoint(address, breakpointID, null, dbreg, enable);

      if( !string.IsNullOrEmpty( breakType ) )
      {
        EBreakpointType eBreakType = BreakpointSupport.StringToBreakpointType( breakType );
        breakpoint.BreakType = eBreakType;
      }

      Brchange( breakpoint );
    }

    /// <summary>
    /// Looks the name up on enabled threads to obtain the break's ID, because the merge in
    /// Brchange(Breakpoint) works by ID. An unknown name throws BreakpointNameIsInvalidException
    /// before anything is changed.
    /// </summary>
    public virtual void Brchange(string breakpointName, Address address, string breakType, uint? dbreg, bool? enable)
    {
      if( breakpointName == null )
      {
        throw new ArgumentNullException("breakpointName", "The breakpoint Name is null.");
      }

      BreakpointInfo brkInfo = _FindBreakByName(null, breakpointName);
      if (!brkInfo.IsValid())
      {
        throw new BreakpointNameIsInvalidException(breakpointName);
      }
      Breakpoint breakpoint = new Breakpoint(address, brkInfo.breakpoint.BreakID, null, dbreg, enable);
      breakpoint.Name = breakpointName;
      if( !string.IsNullOrEmpty( breakType ) )
      {
        EBreakpointType eBreakType = BreakpointSupport.StringToBreakpointType( breakType );
        breakpoint.BreakType = eBreakType;
      }

      Brchange( breakpoint );
    }

    /// <summary>
    /// Disables every valid break of one thread in a single job, with all DisableBreak requests
    /// queued on one builder and executed together. A thread that has no breaks still gets an empty
    /// job executed.
    /// </summary>
    public virtual void Brdisable(LNodeThread thread)
    {
      if (thread == null)
      {
        throw new ArgumentNullException("thread", THREAD_NULL_ERROR);
      }

      var breaks = thread.GetService<IServiceBreakManager>().CurrentBreakList;
      IJobService jobService = _control.ServiceBroker.GetService<IJobService>();

      // Create the break
      IJob breakJob = jobService.CreateJob("DisableBreakpointJob");
      IBuilderBreakManager breakBuilder = jobService.GetBuilder<IBuilderBreakManager>(breakJob.Main);

      foreach (var breakPt in breaks)
      {
        if (BreakpointSupport.IsValidBreakpoint(breakPt))
        {
          breakBuilder.DisableBreak(breakPt.Name);
        }
      }

      _control.ExecuteJobNoData(breakJob, thread);
    }

    /// <summary>
    /// The first ID is required. otherBreakpoints may mix names and numeric IDs, and it is
    /// processed only after the first ID succeeded.
    /// </summary>
    public virtual void Brdisable(uint breakpointID, params object[] otherBreakpoints)
    {
      _EnableDisableBreakpoint( breakpointID, false);

      // Set on other breakpoints if some were included
      if (otherBreakpoints != null)
      {
        _EnableDisableBreakpoints( otherBreakpoints, false );
      }
    }

    public virtual void Brdisable(string breakpointName, params object[] otherBreakpoints)
    {
      _EnableDisableBreakpoint(breakpointName, false);

      // Set on other breakpoints if some were included
      if( otherBreakpoints != null )
      {
        _EnableDisableBreakpoints( otherBreakpoints, false );
      }
    }

    /// <summary>
    /// Enable counterpart of Brdisable(thread): one job enabling every valid break on the thread.
    /// </summary>
    public virtual void Brenable(LNodeThread thread)
    {
      if (thread == null)
      {
        throw new ArgumentNullException("thread", THREAD_NULL_ERROR);
      }

      var breaks = thread.GetService<IServiceBreakManager>().CurrentBreakList;
      IJobService jobService = _control.ServiceBroker.GetService<IJobService>();

      // Create the break
      IJob breakJob = jobService.CreateJob("EnableBreakpointJob");
      IBuilderBreakManager breakBuilder = jobService.GetBuilder<IBuilderBreakManager>(breakJob.Main);

      foreach (var breakPt in breaks)
      {
        if (BreakpointSupport.IsValidBreakpoint(breakPt))
        {
          breakBuilder.EnableBreak(breakPt.Name);
        }
      }

      _control.ExecuteJobNoData(breakJob, thread);
    }

    public virtual void Brenable(uint breakpointID, params object[] otherBreakpoints)
    {
      _EnableDisableBreakpoint(breakpointID, true);

      // Set on other breakpoints if some were included
      if( otherBreakpoints != null )
      {
        _EnableDisableBreakpoints( otherBreakpoints, true );
      }
    }

    public virtual void Brenable(string breakpointName, params object[] otherBreakpoints)
    {
      _EnableDisableBreakpoint(breakpointName, true);

      // Set on other breakpoints if some were included
      if( otherBreakpoints != null )
      {
        _EnableDisableBreakpoints( otherBreakpoints, true );
      }
    }

    /// <summary>
    /// Clears all software and hardware breaks on every enabled thread. One job holding both
    /// removal requests is built once and executed thread by thread. A null or empty thread list
    /// throws before any job is created.
    /// </summary>
    public virtual void Brremove()
    {
      IEnumerable<LNodeThread> threads = _control.GetGlobalContextEnabledThreads();
      if( threads == null || threads.Count() == 0 )
      {
        throw new CommandsErrorException("There are no enabled threads.");
      }
      IJobService jobService = _control.ServiceBroker.GetService<IJobService>();

      // Create the break
      IJob breakJob = jobService.CreateJob("RemoveBreakpointJob");
      IBuilderBreakManager breakBuilder = jobService.GetBuilder<IBuilderBreakManager>(breakJob.Main);
      breakBuilder.RemoveSoftwareBreaks();
      breakBuilder.RemoveHardwareBreaks();

      foreach( var thread in threads )
      {
        _control.ExecuteJobNoData( breakJob, thread );
      }
    }

    /// <summary>
    /// The same removal job as Brremove(), run on a single thread.
    /// </summary>
    public virtual void Brremove(LNodeThread thread)
    {
      if (thread == null)
      {
        throw new ArgumentNullException("thread", THREAD_NULL_ERROR);
      }

      IJobService jobService = _control.ServiceBroker.GetService<IJobService>();

      // Create the break
      IJob breakJob = jobService.CreateJob("RemoveBreakpointJob");
      IBuilderBreakManager breakBuilder = jobService.GetBuilder<IBuilderBreakManager>(breakJob.Main);
      breakBuilder.RemoveSoftwareBreaks();
      breakBuilder.RemoveHardwareBreaks();

      _control.ExecuteJobNoData(breakJob, thread);
    }

    /// <summary>
    /// Removes the first ID from the first enabled thread holding it, then the extra items in
    /// order. A failure on any item stops the rest, and the removals already done stay in effect.
    /// </summary>
    public virtual void Brremove(uint breakpointID, params object[] otherBreakpoints)
    {
      _RemoveBreakByID( breakpointID );

      // Set on other breakpoints if some were included
      if (otherBreakpoints != null)
      {
        _RemoveBreakpoints( otherBreakpoints );
      }
    }

    /// <summary>
    /// Removes the name from every enabled thread that holds it, then handles the extra items in
    /// the same way as the ID form.
    /// </summary>
    public void Brremove(string breakpointName, params object[] otherBreakpoints)
    {
      _RemoveBreakByName( breakpointName );

      // Set on other breakpoints if some were included
      if (otherBreakpoints != null)
      {
        _RemoveBreakpoints( otherBreakpoints );
      }
    }

    #endregion

    #region /****** EXECUTION CONTROL COMMANDS (excluding breakpoints) ******/

    /// <summary>
    /// Resumes execution. When the thread's break manager has BreakAll set to anything other than
    /// NONE and the thread's domain has sync-trigger debug ports, the pods behind those ports are
    /// resumed through the multi-pod or the per-pod path. Otherwise a single Go job runs on this
    /// thread alone.
    /// </summary>
    public virtual void Go(LNodeThread thread)
    {
      if (thread == null)
      {
        throw new ArgumentNullException("thread", THREAD_NULL_ERROR);
      }

      _log.DebugFormat( "Go(thread = '{0}') in", thread.Name );
      if (_serviceBroker != null)
      {
        IServiceBreakManager breakMgr = thread.GetService<IServiceBreakManager>();
        IServiceTargetTopology topo = _control.ServiceBroker.GetService<IServiceTargetTopology>();
        // The name of the thread's logical domain is used to look up its physical node, which
        // GetSyncTriggerDebugPorts needs.
        PNodeDomain domain = topo.GetDomainPNode(((LNode)(thread.FindAncestor<LNodeDomain>())).Name);
        List<PNodeDebugPort> debugPorts = _control.GetSyncTriggerDebugPorts(domain);
        IJobService jobService = _serviceBroker.GetService<IJobService>();

        if (breakMgr.BreakAll != EBreakAll.NONE && debugPorts != null)
        {
          // Ports of the "Targsim" hardware type are resumed pod by pod, and other hardware takes
          // the synchronized multi-pod sequence; _GoAllMultiPods repeats the same test itself.
          if (debugPorts[0].HardwareType != "Targsim")
          {
            _GoAllMultiPods(topo, jobService, debugPorts);
          }
          else
          {
            _GoAllNonSynch(topo, jobService, debugPorts);
          }
        }
        else
        {
          IJob goJob = jobService.CreateJob("GoJob");
          IBuilderExecutionControl execCtrl = jobService.GetBuilder<IBuilderExecutionControl>(goJob.Main);
          execCtrl.Go();
          _control.ExecuteJobNoData(goJob, thread);
        }
      }
      _log.DebugFormat("Go(thread = '{0}') out", thread.Name);
    }

    /// <summary>
    /// Convenience form with a non-null go-til type and no extra addresses; it delegates with an
    /// empty args array.
    /// </summary>
    public virtual void Go(LNodeThread thread, Address address, GoTilType gotilType)
    {
      if (thread == null)
      {
        throw new ArgumentNullException("thread", THREAD_NULL_ERROR);
      }

      if( address == null )
      {
        throw new ArgumentNullException("address", ADDRESS_NULL_ERROR);
      }
      _log.DebugFormat( "Go(thread = '{0}', address = {1}, gotilType = {2}) in", thread.Name, address, gotilType);

      Go( thread,  address,  gotilType, new Object[] {} );

      _log.DebugFormat( "Go(thread = '{0}', address = {1}, gotilType = {2}) out", thread.Name, address, gotilType);
    }

    /// <summary>
    /// Run-until: creates a temporary hardware breakpoint on the thread for each address and type
    /// pair, then calls Go(thread). The user's own breakpoints are hidden first, and on a creation
    /// failure the temporary ones set so far are removed and they are restored before the
    /// exception is rethrown.
    /// </summary>
    public virtual void Go(LNodeThread thread, Address address, GoTilType? gotilType, params object[] args)
    {
      if (thread == null)
      {
        throw new ArgumentNullException("thread", THREAD_NULL_ERROR);
      }

      if( address == null )
      {
        throw new ArgumentNullException("address", ADDRESS_NULL_ERROR);
      }

      // The args list is formatted only when debug logging is enabled, so the string building
      // costs nothing otherwise.
      if( _log.IsDebugEnabled )
      {
        StringBuilder argsStr = new StringBuilder();
        argsStr.Append("[");
        int argCount = 0;
        foreach( var arg in args )
        {
          if( argCount != 0)
          {
            argsStr.Append(", ");
          }
          argsStr.Append(arg);
          ++argCount;
        }
        argsStr.Append("]");

        _log.DebugFormat( "Go(thread = '{0}', address = {1}, goTilType = {2}, args = {3}) in",
                          thread.Name,
                          address,
                          (gotilType.HasValue ? gotilType.Value.ToString() : "null"),
                          argsStr );
      }

      // At this point, we need to process the list of "args", with the general
      // idea being that we create a breakpoint for every address in the specified
      // list.
      AddressGoTilPair[] gotilParameters = _GetGotilParamPairs( address, gotilType, args );

      // Make a copy of the user's breakpoints.  We don't want to change their make-up, etc
      ((DalControl)_control).HidePermanentBreakpoints( thread );

      // Each (address, type) pair becomes its own thread-scoped hardware break with a newly
      // assigned ID, created in list order. After each creation the break is looked up again by
      // its new ID on this thread, and the break manager's own record is handed to
      // SaveTemporaryBreakpoint.
      foreach (var pair in gotilParameters)
      {
        Breakpoint breakpoint;
        try
        {
          EHwBreakType hwBreakType = _GetHwBreakType( pair.goTilType );
          // Only the address goes into the description; the hardware break type comes from the
          // pair's go-til type, not from the Breakpoint.
          breakpoint = new Breakpoint( pair.address );
          breakpoint = _CreateHWBreakpoint(thread, breakpoint, hwBreakType, EHwBreakScope.Thread);
        }
        catch( Exception ex )
        {
          _log.Error(ex);
          try
          {
            _log.Debug( "Go(): Error creating temporary breakpoint.  Restoring pre-existing breakpoints.");
            ((DalControl)_control).ReinstallPermanentBreakpoints( thread, ex.Message );
          }
          catch( Exception )
          {
            _log.ErrorFormat("An exception encountered in Go");
          }

          // Rethrows the creation error with its stack trace once restoration has been attempted;
          // a failure of the restoration itself is only logged.
          throw;
        }

        // Save the breakpoint information
        BreakpointInfo infoTempBrkpoint = _FindBreakByID( thread, breakpoint.BreakID.Value );
        ((DalControl)_control).SaveTemporaryBreakpoint( infoTempBrkpoint.breakpoint, thread );
      }

      // Call the standard Go()
      Go( thread );

      _log.DebugFormat( "Go(thread = '{0}', address = {1}, goTilType = {2}, args = {3}) out",
                        thread.Name,
                        address,
                        (gotilType.HasValue ? gotilType.Value.ToString() : "null"),
                        args );
    }

    /// <summary>
    /// Maps a GoTilType to a change-of-flow hardware break type, ANY to an execution break. Every
    /// other value throws.
    /// </summary>
    private EHwBreakType _GetHwBreakType(GoTilType gotilType)
    {
      EHwBreakType eGotilType;
      switch (gotilType)
      {
        case GoTilType.ANY:
          eGotilType = EHwBreakType.ExecuteTriggerOnly;
          break;
        case GoTilType.BRANCH:
          eGotilType = EHwBreakType.CofBranch;
          break;
        case GoTilType.CALL:
          eGotilType = EHwBreakType.CofCall;
          break;
        case GoTilType.RET:
          eGotilType = EHwBreakType.CofRET;
          break;
        case GoTilType.IRET:
          eGotilType = EHwBreakType.CofIRET;
          break;
        // Any other value ends here, including integers cast to GoTilType by _GetGotilParamPairs
        // that fall outside the declared cases.
        default:
          throw new CommandsErrorException(string.Format("Unsupported GoTilType for hardware breakpoints: {0}", gotilType ) );
      }

      return eGotilType;
    }

    /// <summary>
    /// Accepts an Address as it is, or builds one from a string. Any other object, null included,
    /// returns false with actualAddress left null. _GetGotilParamPairs uses this test to tell
    /// addresses apart from go-til types in the args list.
    /// </summary>
    private bool _MakeAsAddress(object address, out Address actualAddress)
    {
      actualAddress = null;
      bool makeAddressSucceeded = true;

      if( address is Address)
      {
        actualAddress = address as Address;
      }
      else if( address is string )
      {
        actualAddress = new Address( address as string );
      }
      else
      {
        makeAddressSucceeded = false;
      }

      return makeAddressSucceeded;
    }

    /// <summary>
    /// Turns the first address and the flat args list into (address, type) pairs, with a null first
    /// type becoming ANY. In args, each entry in an address position must be an Address or a
    /// string. The entry after an address, if it is not itself an address, is consumed as that
    /// address's type, but it is applied only when it is a boxed int and otherwise ANY is used.
    /// Example: args { "0x100", 2, addrB } gives ("0x100", (GoTilType)2) and (addrB, ANY), while
    /// args { 5 } throws because 5 is not an address.
    /// </summary>
    private AddressGoTilPair[] _GetGotilParamPairs( Address address, GoTilType? gotilType, Object[] args )
    {
      _log.Debug("_GetGotilParamPairs() in");

      List<AddressGoTilPair> pairs = new List<AddressGoTilPair>();
      if ( !gotilType.HasValue )
      {
        gotilType = GoTilType.ANY;
      }
      pairs.Add( new AddressGoTilPair( address, gotilType.Value ) );

      int i = 0;
      while (i < args.Length)
      {
        Address sourceAddress;
        GoTilType? nextGoTilType = GoTilType.ANY;
        
        if( !_MakeAsAddress( args[i], out sourceAddress ))
        {
          throw new CommandsErrorException("A 'go til' address must be a string or Address object.");
        }

        ++i;
        Address nextAddress;
        if ((i < args.Length) && !_MakeAsAddress(args[i], out nextAddress))
        {
          // A GoTilType value passed directly is boxed as the enum type, not as int, so this test
          // fails for it and the entry is consumed with ANY; only plain ints are cast.
          if( args[i] != null && (args[i].GetType() == typeof(int)) )
          {
            nextGoTilType = (GoTilType)args[i];
          }

          ++i;
        }

        pairs.Add( new AddressGoTilPair( sourceAddress, nextGoTilType.Value ) );
      }

      if (_log.IsDebugEnabled)
      {
        StringBuilder breakpoints = new StringBuilder();
        foreach( var pair in pairs )
        {
          breakpoints.AppendFormat("{0} {1}{2}", pair.address, pair.goTilType, Environment.NewLine );
        }
        _log.DebugFormat("Temporary breakpoints = {0}{1}", Environment.NewLine, breakpoints);
      }
      _log.Debug("_GetGotilParamPairs() out");
      return pairs.ToArray();
    }

    /// <summary>
    /// Resumes pods one at a time without sync coordination. For each port, a job writes BitData(1,
    /// 0) to SYNC_TRIGGER_EN and requests Go, and it runs only on those threads of the port that
    /// are also in the global context. Ports with no such thread are skipped and their job is never
    /// executed. An "already running" error on one pod is remembered and the loop continues, so it
    /// surfaces only if no pod was resumed: with three pods where one is already running and two
    /// succeed, no exception reaches the caller. Any other exception stops the loop at that pod.
    /// </summary>
    private void _GoAllNonSynch( IServiceTargetTopology topo, IJobService jobService, List<PNodeDebugPort> debugPorts )
    {
      _log.Debug("_GoAllNonSynch() in");
      int podNum = 0;
      Exception lastException = null;
      if( topo == null )
      {
        throw new ArgumentNullException("topo");
      }
      if( jobService == null )
      {
        throw new ArgumentNullException("jobService");
      }
      if( debugPorts == null )
      {
        throw new ArgumentNullException("debugPorts");
      }
      var numPods = debugPorts.Count;
      
      for( int index=0; index<numPods; index++ )
      {
        PNodeDebugPort debugPort = debugPorts[index];

        try
        {
          IJob goAllJob = jobService.CreateJob(string.Format("GoAllJob - Pod {0} 0x{1:X}", index, debugPort.HardwareID));
          IBuilderExecutionControl execCtrl = jobService.GetBuilder<IBuilderExecutionControl>(goAllJob.Main);
          IBuilderPodHooks podHooks = jobService.GetBuilder<IBuilderPodHooks>(goAllJob.Main);
          // The hook write is queued ahead of the Go request in the same per-pod job.
          podHooks.HooksWrite("SYNC_TRIGGER_EN", new BitData(1, 0));

          execCtrl.Go();
          // Intersect uses the nodes' default equality and keeps each node that appears in both
          // sequences once.
          var threads = topo.FindAllThreadsOnTheSameDebugPort(debugPort).Cast<Node>().Intersect(_control.GetGlobalContextThreads());

          if (threads.Count() > 0)//Skip pods which do not have any thread for the active coregroup
          {
            _control.ExecuteJobNoData(goAllJob, threads.ToList());
            podNum++;
          }
        }
        catch (ExecutionControlProcAlreadyRunningException ex)
        {
          lastException = ex;
        }
      }

      //Check if all pods failed with ExecutionControlProcAlreadyRunning exception, then throw an exception
      if (podNum == 0 && lastException != null)
        throw lastException;

      _log.Debug("_GoAllNonSynch() out");
    }

    /// <summary>
    /// Synchronized resume across pods, run under the job-service lock when the service supports
    /// locking. Phase one runs, pod by pod, a RestoreState job that also writes
    /// SYNC_TRIGGER_PARTICIPATE (BITS_0, then BITS_1) and SYNC_TRIGGER_EN (BITS_1). Phase two
    /// builds one ExitProbeMode job per pod that writes both hooks back to BITS_0. Phase three
    /// dispatches those jobs without waiting, and phase four waits on each receipt. The finally
    /// block releases the lock on every exit from the try.
    /// </summary>
    private void _GoAllMultiPods( IServiceTargetTopology topo, IJobService jobService, List<PNodeDebugPort> debugPorts )
    {
      var BITS_0 = new BitData( 1, 0 );
      var BITS_1 = new BitData(1, 1);

      _log.Debug("_GoAllMultiPods() in");
      if (topo == null)
      {
        throw new ArgumentNullException("topo");
      }
      if (jobService == null)
      {
        throw new ArgumentNullException("jobService");
      }
      if (debugPorts == null)
      {
        throw new ArgumentNullException("debugPorts");
      }

      // No Synch triggers, no need to check the "Sync_Triggers_Participate" settings.
      // Just issue a Go on all pods.
      if(debugPorts[0].HardwareType == "Targsim")
      {
        _GoAllNonSynch( topo, jobService, debugPorts );
      }
      else
      {
        // Only a job service implementing IJobServicePriviledged can be locked; with any other
        // service the sequence runs without a lock.
        IJobServicePriviledged lockableJobService = jobService as IJobServicePriviledged;

        if (lockableJobService != null)
        {
          lockableJobService.Lock();
        }

        var numPods = debugPorts.Count;
        var RDPIReceipts = new List<IExecutionReceipt>(numPods);
        // Per-pod thread lists, filled in phase one and reused by the go and cleanup phases. An
        // entry stays null if phase one never reached the assignment for that pod.
        List<Node>[] allThreads = new List<Node>[numPods];
        IJob[] execControlGoJobs = new IJob[numPods];

        LNodeThread[] globalContextThreads = _control.GetGlobalContextThreads();

        try
        {
          ExecutionControlUnableToGoAllException unableToGoAllException = null;

          for (int index = 0; index < numPods; index++)
          {
            try
            {
              PNodeDebugPort debugPort = debugPorts[index];
              var exitProbeModeJob = jobService.CreateJob(string.Format("RestoreState Job - Pod {0} 0x{1:X}", index, debugPorts[index].HardwareID));
              IBuilderExecutionControl execCtrl = jobService.GetBuilder<IBuilderExecutionControl>(exitProbeModeJob.Main);
              IBuilderPodHooks podHooks = jobService.GetBuilder<IBuilderPodHooks>(exitProbeModeJob.Main);
              execCtrl.RestoreState();

              podHooks.HooksWrite("SYNC_TRIGGER_PARTICIPATE", BITS_0);
              podHooks.HooksWrite("SYNC_TRIGGER_PARTICIPATE", BITS_1);
              podHooks.HooksWrite("SYNC_TRIGGER_EN", BITS_1);

              var threads = (from Node threadNode in topo.FindAllThreadsOnTheSameDebugPort(debugPort) select threadNode) as IEnumerable<Node>;

              // When the global context has threads, only those are targeted on the pod; a null or
              // empty context leaves every thread of the port in the list.
              if (globalContextThreads != null && globalContextThreads.Length > 0)
              {
                threads = threads.Intersect(globalContextThreads);
              }

              allThreads[index] = threads.ToList();
              exitProbeModeJob.Tag = "CONCURRENT_PER_POD";
              // Runs with the final argument true, unlike the go jobs in phase three, which pass
              // false and are waited on through their receipts.
              _control.ExecuteJobPriority(jobService, exitProbeModeJob, allThreads[index], true);
            }
            catch (ExecutionControlUnableToGoAllException unableToGoEx)
            {
              // Only the first such error is kept; it takes precedence over RDPI and timeout
              // errors when the results are checked after the waits.
              _log.Error( string.Format("_GoAllMultiPods(): Observed UnableToGoAllException Message: {0}", unableToGoEx.Message), unableToGoEx);
              //Save it for later and continue processing with the other threads rather than failing for all the threads
              if (unableToGoAllException == null)
                unableToGoAllException = unableToGoEx;
            }
          }

          // All go jobs are built before any of them is dispatched, so the pods are released back
          // to back in the next loop.
          for (int index = 0; index < numPods; index++)
          {
            var exitProbeModeJob = jobService.CreateJob(string.Format("GoAllSyncJob Job - Pod {0} 0x{1:X}", index, debugPorts[index].HardwareID));
            IBuilderExecutionControl execCtrl = jobService.GetBuilder<IBuilderExecutionControl>(exitProbeModeJob.Main);
            IBuilderPodHooks podHooks = jobService.GetBuilder<IBuilderPodHooks>(exitProbeModeJob.Main);
            execCtrl.ExitProbeMode();
            podHooks.HooksWrite("SYNC_TRIGGER_EN", BITS_0);
            podHooks.HooksWrite("SYNC_TRIGGER_PARTICIPATE", BITS_0);
            exitProbeModeJob.Tag = "CONCURRENT_PER_POD";
            execControlGoJobs[index] = exitProbeModeJob;
          }

          for (int podIndex = 0; podIndex < numPods; podIndex++)
          {
            var lNodeThread = allThreads[podIndex];
            var job = execControlGoJobs[podIndex];
            // Dispatched without waiting; each call returns a receipt that the following loop
            // waits on.
            RDPIReceipts.Add(_control.ExecuteJobPriority(jobService, job, lNodeThread, false));
          }

          //Wait for Completion of all Threads shouldnt exceed default halttimeout (msecs)
          int halttimeout = 60 * 1000;
          bool wereAllPodsGoneOverNetwork = true;
          RDPIErrorSignalReceivedException rdpiError = null;

          // Each receipt gets up to 60000 ms of its own, so the total wait can reach 60 s times
          // the pod count. A timeout stops waiting on the remaining pods and marks the go as
          // failed. An RDPI error is recorded, a later one replacing an earlier one, and waiting
          // continues with the next pod.
          for (int podIndex = 0; podIndex < numPods; podIndex++)
          {
            try
            {
              if (!RDPIReceipts[podIndex].WaitCompletion(halttimeout))
              {
                _log.ErrorFormat( "_GoAllMultiPods(): Could NOT complete GoAllSyncJob - Pod {0} 0x{1:X}, Will break here and cancel all the jobs", podIndex, debugPorts[podIndex].HardwareID );
                wereAllPodsGoneOverNetwork = false;
                break;
              }
              else
              {
                _log.InfoFormat("_GoAllMultiPods(): Completed GoAllSyncJob - Pod {0} 0x{1:X}", podIndex, debugPorts[podIndex].HardwareID);
              }
            }
            catch (RDPIErrorSignalReceivedException rDPIEx)
            {
              wereAllPodsGoneOverNetwork = false;
              _log.Error( string.Format( "_GoAllMultiPods(): Observed RDPIErrorSignalReceivedException Pod {0} 0x{1:X} - Message: {2} ", podIndex, debugPorts[podIndex].HardwareID, rDPIEx.Message ), rDPIEx );
              rdpiError = rDPIEx;
            }
          }

          //Throw the saved UnableToGoAllException here if no other serious exceptions occured
          if (unableToGoAllException != null)
            throw unableToGoAllException;

          // Reporting order: the saved unable-to-go error first, then the last RDPI error, then a
          // generic error if a pod timed out. Each of these lands in the catch below and triggers
          // the per-pod cleanup before it reaches the caller.
          if (rdpiError != null)
            throw rdpiError;

          //Check there was some network issue where one or more pods cannot synchronized, then cancel all the jobs and report back the pod
          if (!wereAllPodsGoneOverNetwork)
          {
            throw new CommandsErrorException(string.Format("Unable to complete itp.go() operation, Please check to make sure sync cables are properly connected."));
          }
        }
        catch (Exception ex)
        {
          // Any failure in the sequence, including the errors thrown deliberately above, runs the
          // cleanup on every pod whose thread list was filled, and the exception is then rethrown.
          _log.Error( string.Format("Received Exception {0}", ex.Message), ex );
          
          // Cleanup Sequence: clear SYNC_TRIGGER_EN and SYNC_TRIGGER_PARTICIPATE on every pod
          // so that no pod is left depending on sync after the failure.
          for (int index = 0; index < numPods; index++)
          {
            // Make the job
            var pod = debugPorts[index];
            var exitProbeModeJob = jobService.CreateJob(string.Format("GoAllSyncCleanupError - Pod {0} 0x{1:X}", index, debugPorts[index].HardwareID));
            IBuilderPodHooks podHooks = jobService.GetBuilder<IBuilderPodHooks>(exitProbeModeJob.Main);
            podHooks.HooksWrite("SYNC_TRIGGER_EN", BITS_0);
            podHooks.HooksWrite("SYNC_TRIGGER_PARTICIPATE", BITS_0);

            // Execute the Job.  For the given pod
            var lNodeThread = allThreads[index];
            if (lNodeThread == null)
              continue; // phase one never reached this pod
            exitProbeModeJob.Tag = "CONCURRENT_PER_POD";
            _control.ExecuteJobPriority(jobService, exitProbeModeJob, lNodeThread, true);
          }
          throw ex;
        }
        finally
        {
          if (lockableJobService != null)
          {
            lockableJobService.UnLock();
          }
        }
      }
    _log.Debug("_GoAllMultiPods() out");
    }

    /// <summary>
    /// Resumes the pods behind the active context's domain. Sync-trigger ports on non-"Targsim"
    /// hardware take the synchronized path; otherwise each debug port from GetDebugPorts is resumed
    /// one by one, limited to global-context threads. Unlike Go(thread), BreakAll is not consulted,
    /// and unlike HaltAll, the breakall control variable is not checked. An empty global context
    /// throws.
    /// </summary>
    public virtual void GoAll()
    {
      _log.Debug("GoAll() in");
      if (_serviceBroker != null)
      {
        IServiceTargetTopology topo = _control.ServiceBroker.GetService<IServiceTargetTopology>();
        List<PNodeDebugPort> debugPorts = null;
        List<PNodeDebugPort> debugPortList = new List<PNodeDebugPort>();


        LNodeThread[] threads = _control.GetGlobalContextThreads();
        if (threads.Length > 0)
        {
          // The domain comes from the first thread of the global context, so threads in other
          // domains do not affect which sync ports are used.
          PNodeDomain domain = topo.GetDomainPNode(((LNode)(((Node)threads[0]).FindAncestor<LNodeDomain>())).Name);
          debugPorts = _control.GetSyncTriggerDebugPorts(domain);
          debugPortList.AddRange(_control.GetDebugPorts());
        }
        else
        {
          throw new CommandsErrorException("There are no threads available in the active core group to do this operation.");
        }

        IJobService jobService = _serviceBroker.GetService<IJobService>();
        if (debugPorts != null && debugPorts[0].HardwareType != "Targsim")
        {
          _GoAllMultiPods(topo, jobService, debugPorts);
        }
        else
        {
          _GoAllNonSynch(topo, jobService, debugPortList);
        }
      }
      _log.Debug("GoAll() out");
    }

    /// <summary>
    /// Sets one temporary hardware break at the address on every enabled thread, hiding that
    /// thread's permanent breaks first, and then resumes everything through GoAll(). The breakpoint
    /// variable built from the address is passed for each thread, and each creation gets its ID
    /// from that thread's break manager.
    /// </summary>
    public virtual void GoAll(Address address, GoTilType gotilType)
    {
      if (address == null)
      {
        throw new ArgumentNullException("address", ADDRESS_NULL_ERROR);
      }
      _log.DebugFormat("GoAll(address = {0}, gotilType = {1}) in",
                       address,
                       gotilType );

      LNodeThread[] threads = _control.GetGlobalContextEnabledThreads();
      Breakpoint breakpoint = new Breakpoint(address);
      Breakpoint createdBreakpoint;

      // Set a breakpoint on all threads
      foreach (var thread in threads)
      {
        // The list already holds enabled threads; Enabled is still checked for each thread before
        // anything is hidden.
        if (thread.Enabled)
        {
          EHwBreakType hwBreakType = _GetHwBreakType(gotilType);

          ((DalControl)_control).HidePermanentBreakpoints(thread);
          
          try
          {
            createdBreakpoint = _CreateHWBreakpoint(thread, breakpoint, hwBreakType, EHwBreakScope.Thread);
          }
          catch( Exception ex )
          {
            _log.Error(ex);
            try
            {
              _log.Debug("GoAll(): Error creating temporary breakpoint.  Restoring pre-existing breakpoints.");
              // Restores permanent breaks on every thread up to and including the failing one: a
              // failure on the third thread (index 2) takes the first three.
              foreach (var done in threads.Take(Array.IndexOf(threads, thread) + 1))
              {
                ((DalControl)_control).ReinstallPermanentBreakpoints( done, ex.Message );
              }
            }
            catch( Exception )
            {
              _log.ErrorFormat("An exception encountered in GoAll");
            }

            throw;
          }

          // The break is looked up on this thread by its new ID, so the break manager's record
          // rather than the local description is saved as temporary.
          BreakpointInfo infoTempBrkpoint = _FindBreakByID(thread, createdBreakpoint.BreakID.Value);
          ((DalControl)_control).SaveTemporaryBreakpoint( infoTempBrkpoint.breakpoint, thread );
        }
      }

      //Now go to all the threads
      GoAll();

      _log.DebugFormat("GoAll(address = {0}, gotilType = {1}) out",
                       address,
                       gotilType );
    }

    /// <summary>
    /// Multi-address form of GoAll. As in Go(thread, ...), a failure while creating a breakpoint
    /// removes the temporary ones set so far and restores the hidden permanent breakpoints of
    /// every thread done so far before the exception is rethrown.
    /// </summary>
    public virtual void GoAll(Address address, GoTilType? gotilType, params object[] args)
    {
      if (address == null)
      {
        throw new ArgumentNullException("address", ADDRESS_NULL_ERROR);
      }

      if (_log.IsDebugEnabled)
      {
        StringBuilder argsStr = new StringBuilder();
        argsStr.Append("[");
        int argCount = 0;
        foreach (var arg in args)
        {
          if (argCount != 0)
          {
            argsStr.Append(", ");
          }
          argsStr.Append(arg);
          ++argCount;
        }
        argsStr.Append("]");

        _log.DebugFormat("GoAll(address = {0}, goTilType = {1}, args = {2}) in",
                          address,
                          (gotilType.HasValue ? gotilType.Value.ToString() : "null"),
                          argsStr );
      }

      // At this point, we need to process the list of "args", with the general
      // idea being that we create a breakpoint for every address in the specified
      // list.

      AddressGoTilPair[] gotilParameters = _GetGotilParamPairs(address, gotilType, args);

      // Set a breakpoint on all threads
      LNodeThread[] threads = _control.GetGlobalContextEnabledThreads();
      // Every pair becomes a break on every enabled thread; two pairs on four threads create eight
      // temporary breaks, and each thread's permanent breaks are hidden just before its own pairs
      // are created.
      foreach (var thread in threads)
      {
        if (thread.Enabled)
        {
          ((DalControl)_control).HidePermanentBreakpoints(thread);

          // Create the breakpoints on this thread.
          foreach (var pair in gotilParameters)
          {
            Breakpoint breakpoint;
            try
            {
              EHwBreakType hwBreakType = _GetHwBreakType(pair.goTilType);
              breakpoint = _CreateHWBreakpoint(thread, new Breakpoint(pair.address), hwBreakType, EHwBreakScope.Thread);
            }
            catch( Exception ex )
            {
              _log.Error(ex);
              try
              {
                _log.Debug("GoAll(): Error creating temporary breakpoint.  Restoring pre-existing breakpoints.");
                // Same restoration range as in the single-address GoAll; threads after the failing
                // one were never hidden.
                foreach (var done in threads.Take(Array.IndexOf(threads, thread) + 1))
                {
                  ((DalControl)_control).ReinstallPermanentBreakpoints( done, ex.Message );
                }
              }
              catch( Exception )
              {
                _log.ErrorFormat("An exception encountered in GoAll");
              }

              throw;
            }

            ((DalControl)_control).SaveTemporaryBreakpoint(_FindBreakByID(thread, breakpoint.BreakID.Value).breakpoint, thread);
          }
        }
      }

      // Call the standard GoAll();
      GoAll();

      _log.DebugFormat("GoAll(address = {0}, goTilType = {1}, args = {2}) out",
                       address,
                       (gotilType.HasValue ? gotilType.Value.ToString() : "null"),
                       args );
    }

    /// <summary>
    /// Halts pods one at a time. The timeout, the retry count and the tap-reset flag are parsed
    /// from control variables on each call, so a non-numeric halttimeout or num_halt_retries, or a
    /// resettaponhaltfailure that is not a boolean string, throws before any pod is touched. Each
    /// pod's job requests Halt and then a wait of up to halttimeout, and it runs on those threads
    /// of the port that belong to the global context. A pod without such threads is skipped.
    /// </summary>
    private void _HaltAllNonSynch( IServiceTargetTopology topo, IJobService jobService, List<PNodeDebugPort> debugPorts )
    {
      _log.Debug("_HaltAllNonSynch() in");
      if (topo == null)
      {
        throw new ArgumentNullException("topo");
      }
      if (jobService == null)
      {
        throw new ArgumentNullException("jobService");
      }
      if (debugPorts == null)
      {
        throw new ArgumentNullException("debugPorts");
      }
      uint haltTimeout = uint.Parse(_control.GetControlVariable("halttimeout"));
      int retryCount = int.Parse(_control.GetControlVariable("num_halt_retries"));
      int retries;
      bool issueTapReset = bool.Parse(_control.GetControlVariable("resettaponhaltfailure"));
      var numPods = debugPorts.Count;
      for (int index = 0; index < numPods; index++)
      {
        retries = 0;
        PNodeDebugPort debugPort = debugPorts[index];
        string jobname = string.Format("HaltAllJob - Pod {0} 0x{1:X}", index, debugPort.HardwareID);
        IJob haltAllJob = jobService.CreateJob(jobname);
        IBuilderExecutionControl execCtrl = jobService.GetBuilder<IBuilderExecutionControl>(haltAllJob.Main);

        execCtrl.Halt();
        // The wait is queued after Halt in the same job, so each attempt halts and then waits up
        // to the full halttimeout.
        execCtrl.Wait(haltTimeout, true);
        var threads = (from Node threadNode in topo.FindAllThreadsOnTheSameDebugPort(debugPort) select threadNode) as IEnumerable<Node>;
        threads = threads.Intersect(_control.GetGlobalContextThreads());
        var listThreads = threads.ToList();
        if (listThreads.Count > 0)
        {
            // A failed attempt re-executes the same job, so a pod gets up to num_halt_retries + 1
            // attempts. With a value of 2, the first two failures raise retries to 1 and 2, and
            // the third failure throws. The continue jumps to the while test, and the break after
            // a successful attempt leaves the loop.
            do
            {
                try
                {
                    _control.ExecuteJobNoData(haltAllJob, listThreads);
                }
                catch (Exception haltEx)
                {
                    _log.Error(haltEx);
                    #region "reset tap on halt failure"
                    // The tap reset runs after every failed attempt, including the last one,
                    // before the decision to retry or throw.
                    if (issueTapReset)
                    {
                        ((IServiceCommandsLibrary)_control).CommandSets.GetGeneralCommands().Reset("tap");
                    }
                    #endregion
                    if (retries < retryCount)
                    {
                        retries++;
                        _log.DebugFormat("HaltAll failed in attempt# : {0}", retries);
                    }
                    else
                    {
                        _log.DebugFormat("HaltAll failed despite attempting {0} times.", retryCount);
                        throw haltEx;
                    }
                    continue;
                }
                break;//break from the loop here as halt/wait are successfull
            }
            while (retries <= retryCount);
        }
      }
      _log.Debug("_HaltAllNonSynch() out");
    }

    /// <summary>
    /// Synchronized halt, run under the job-service lock when the service supports locking. An
    /// EnterProbeModePreScan job is first built for every pod, and all of them are dispatched
    /// without waiting. Each receipt is then waited on through WaitCompletion() with no timeout
    /// argument, and an RDPI error from any pod (the last one kept) aborts before probe mode. Only
    /// when no RDPI error occurred are EnterProbeMode jobs run pod by pod with Wait(halttimeout),
    /// using the same retry and tap-reset handling as the per-pod halt.
    /// </summary>
    private void _HaltAllMultiPods( IServiceTargetTopology topo, IJobService jobService, List<PNodeDebugPort> debugPorts )
    {
      _log.Debug("_HaltAllMultiPods() in");

      if (topo == null)
      {
        throw new ArgumentNullException("topo");
      }
      if (jobService == null)
      {
        throw new ArgumentNullException("jobService");
      }
      if (debugPorts == null)
      {
        throw new ArgumentNullException("debugPorts");
      }

      // Ports of the "Targsim" hardware type use the per-pod halt instead.
      if(debugPorts[0].HardwareType == "Targsim")
      {
        _HaltAllNonSynch( topo, jobService, debugPorts );
      }
      else
      {
        uint haltTimeout = uint.Parse(_control.GetControlVariable("halttimeout"));
        int retryCount = int.Parse(_control.GetControlVariable("num_halt_retries"));
        int retries = 0;
        bool issueTapReset = bool.Parse(_control.GetControlVariable("resettaponhaltfailure"));

        IJobServicePriviledged lockableJobService = jobService as IJobServicePriviledged;
        var numPods = debugPorts.Count;
        var RDPIReceipts = new List<IExecutionReceipt>(numPods);
        List<Node>[] allThreads = new List<Node>[numPods];
        IJob[] execControlGoJobs = new IJob[numPods];
        LNodeThread[] globalContextThreads = _control.GetGlobalContextThreads();

        try
        {
          if (lockableJobService != null)
          {
            lockableJobService.Lock();
          }

          RDPIErrorSignalReceivedException possibleRDPIError = null;

          for (int index = 0; index < numPods; index++)
          {
            PNodeDebugPort debugPort = debugPorts[index];
            var jobName = string.Format("EnterProbeModePreScan Job - Pod {0} 0x{1:X}", index, debugPorts[index].HardwareID);
            var enterProbeModePreScanJob = jobService.CreateJob(jobName);
            IBuilderExecutionControl execCtrl = jobService.GetBuilder<IBuilderExecutionControl>(enterProbeModePreScanJob.Main);
            IBuilderPodHooks podHooks = jobService.GetBuilder<IBuilderPodHooks>(enterProbeModePreScanJob.Main);
            execCtrl.EnterProbeModePreScan();

            var threads = (from Node threadNode in topo.FindAllThreadsOnTheSameDebugPort(debugPort) select threadNode) as IEnumerable<Node>;

            if (globalContextThreads != null && globalContextThreads.Length > 0)
            {
              threads = threads.Intersect(globalContextThreads);
            }

            allThreads[index] = threads.ToList();
            enterProbeModePreScanJob.Tag = "CONCURRENT_PER_POD";
            execControlGoJobs[index] = enterProbeModePreScanJob;
          }

          for (int podIndex = 0; podIndex < numPods; podIndex++)
          {
            var lNodeThread = allThreads[podIndex];
            var job = execControlGoJobs[podIndex];

            RDPIReceipts.Add( _control.ExecuteJobPriority(jobService,
                                                          job,
                                                          lNodeThread,
                                                          false) );
          }

          foreach (var RDPIReceipt in RDPIReceipts)
          {
            try
            {
              RDPIReceipt.WaitCompletion();
            }
            catch (RDPIErrorSignalReceivedException rDPIEx)
            {
              _log.Error( string.Format("_HaltAllMultiPods(): Observed RDPIErrorSignalReceivedException Message: {0}",rDPIEx.Message), rDPIEx);
              possibleRDPIError = rDPIEx;
            }
          }

          if (possibleRDPIError != null)
          {
            // Thrown before any EnterProbeMode job is built, so no pod is moved into probe mode
            // after an RDPI error.
            throw possibleRDPIError;
          }

          //Move the threads into probe mode only when all the threads are halted
          for (int index = 0; index < numPods; index++)
          {
            // The retry counter starts again for each pod, so one pod's failures do not use up
            // another pod's attempts.
            retries = 0;
            PNodeDebugPort debugPort = debugPorts[index];
            var jobName = string.Format("EnterProbeMode Job - Pod {0} 0x{1:X}", index, debugPorts[index].HardwareID);
            var enterProbeModeJob = jobService.CreateJob(jobName);
            IBuilderExecutionControl execCtrl = jobService.GetBuilder<IBuilderExecutionControl>(enterProbeModeJob.Main);
            execCtrl.EnterProbeMode();
            execCtrl.Wait(haltTimeout, true);
            enterProbeModeJob.Tag = "CONCURRENT_PER_POD";

            do
            {
              try
              {
                _control.ExecuteJobPriority(jobService,
                                            enterProbeModeJob,
                                            allThreads[index],
                                            true);
              }
              catch (Exception haltEx)
              {
                _log.Error(haltEx);
                #region "reset tap on halt failure"
                if (issueTapReset)
                {
                  ((IServiceCommandsLibrary)_control).CommandSets.GetGeneralCommands().Reset("tap");
                }
                #endregion
                if (retries < retryCount)
                {
                  retries++;
                  _log.DebugFormat("HaltAll failed in attempt# : {0}", retries);
                }
                else
                {
                  _log.DebugFormat("HaltAll failed despite attempting {0} times.", retryCount);
                  throw haltEx;
                }
                continue;
              }
              break;//break from the loop here as halt/wait are successfull
            }
            while (retries <= retryCount);
          }
        }
        catch (Exception ex)
        {
          // Logs and rethrows. The only cleanup is the lock release in finally; unlike the go
          // path, no hooks are written back on failure.
          _log.Error(ex);
          throw ex;
        }
        finally
        {
          if (lockableJobService != null)
          {
            lockableJobService.UnLock();
          }
        }
      }
      _log.Debug("_HaltAllMultiPods() out");
    }

    /// <summary>
    /// Takes the synchronized multi-pod halt only when sync-trigger ports exist, the first of them
    /// is not "Targsim", and the formatted breakall control variable equals "Global" exactly.
    /// Otherwise every debug port is halted one by one; for example, breakall "Global" on a
    /// "Targsim" target still halts pod by pod.
    /// </summary>
    public virtual void HaltAll()
    {
      _log.Debug("HaltAll() in");
      if (_serviceBroker != null)
      {
        IServiceTargetTopology topo = _control.ServiceBroker.GetService<IServiceTargetTopology>();
        List<PNodeDebugPort> debugPorts = null;
        List<PNodeDebugPort> debugPortList = new List<PNodeDebugPort>();

        LNodeThread[] threads = _control.GetGlobalContextThreads();
        if (threads.Length > 0)
        {
          PNodeDomain domain = topo.GetDomainPNode(((LNode)(((Node)threads[0]).FindAncestor<LNodeDomain>())).Name);
          debugPorts = _control.GetSyncTriggerDebugPorts(domain);
          debugPortList.AddRange(_control.GetDebugPorts());
        }
        else
        {
          throw new CommandsErrorException("There are no threads available in the active core group to do this operation.");
        }
        IJobService jobService = _serviceBroker.GetService<IJobService>();
        bool breakAllGlobally = _control.GetControlVariableFormatted( "breakall" ) == "Global";
        if (debugPorts != null && 
            debugPorts[0].HardwareType != "Targsim" &&
            breakAllGlobally)
        {
          _HaltAllMultiPods( topo, jobService, debugPorts );
        }
        else
        {
          _HaltAllNonSynch(topo, jobService, debugPortList);
        }
      }
      _log.Debug("HaltAll() out");
    }

    /// <summary>
    /// Halts one thread with a job that requests Halt and then waits a quarter of halttimeout. A
    /// halttimeout of 4000 gives a wait of 1000, and integer division turns 10 into 2. Unlike
    /// HaltAll, there is no retry or tap reset.
    /// </summary>
    public virtual void Halt(LNodeThread thread)
    {
      if (thread == null)
      {
        throw new ArgumentNullException("thread", THREAD_NULL_ERROR);
      }

      _log.DebugFormat( "Halt(thread = '{0}') in", thread.Name );
      if (_serviceBroker != null)
      {
        uint haltTimeout = uint.Parse(_control.GetControlVariable("halttimeout"));

        IJobService jobService = _serviceBroker.GetService<IJobService>();

        IJob haltJob = jobService.CreateJob("HaltJob");
        IBuilderExecutionControl execCtrl = jobService.GetBuilder<IBuilderExecutionControl>(haltJob.Main);
        execCtrl.Halt();
        execCtrl.Wait(haltTimeout / 4, true);
        _control.ExecuteJobNoData(haltJob, thread);
      }
      _log.DebugFormat("Halt(thread = '{0}') out", thread.Name);
    }

    public virtual void Istep(LNodeThread thread, uint steps)
    {
      Step(thread, StepType.ISTEP, steps);
    }

    /// <summary>
    /// Steps a thread "steps" times by requesting a redirection break named after the step kind:
    /// SSTEP for ISTEP, or BSTEP, STEPOUT or STEPOVER. Any other StepType leaves the name empty.
    /// One job holds the request and, unless all threads are released while stepping and sync ports
    /// exist, also a Go and a wait of half of halttimeout. That job is executed once per step, and
    /// the step break is released after every iteration in finally. With steps 0, no job is
    /// executed.
    /// </summary>
    public virtual void Step(LNodeThread thread, StepType stepType, uint steps)
    {
      if (thread == null)
      {
        throw new ArgumentNullException("thread", THREAD_NULL_ERROR);
      }
      string strStepType = "";

      if ((stepType == StepType.ISTEP))
      {
        strStepType = "SSTEP";
      }

      if ((stepType == StepType.BSTEP))
      {
        strStepType = "BSTEP";
      }


      if ((stepType == StepType.STEPOUT))
      {
        strStepType = "STEPOUT";
      }

      if ((stepType == StepType.STEPOVER))
      {
        strStepType = "STEPOVER";
      }

      try
      {
        bool releaseAllThreads = thread.GetService<IServiceBreakManager>().ReleaseAllThreadsWhileStepping;
        IJobService jobService = _serviceBroker.GetService<IJobService>();
        // The break is named by the step string, which is also the name _ReleaseStep checks and
        // releases.
        RedirectionBreak brk = new RedirectionBreak(strStepType);

        IJob stepJob = jobService.CreateJob("StepRequestJob");
        IBuilderBreakManager breakBuilder = jobService.GetBuilder<IBuilderBreakManager>(stepJob.Main);
        IBuilderExecutionControl exControl = jobService.GetBuilder<IBuilderExecutionControl>(stepJob.Main);

        IServiceTargetTopology topo = _control.ServiceBroker.GetService<IServiceTargetTopology>();
        // The sync-port lookup uses the domain of the first global-context thread, not necessarily
        // the stepped thread's domain, so the global context must not be empty here.
        PNodeDomain domain = topo.GetDomainPNode(((LNode)(_control.GetGlobalContextThreads()[0].FindAncestor<LNodeDomain>())).Name);
        List<PNodeDebugPort> debugPorts = _control.GetSyncTriggerDebugPorts(domain);
        
        uint halttimeout = uint.Parse(_control.GetControlVariable("halttimeout"));

        _log.DebugFormat("Step ={0} on thread = '{1}' ", brk.Name, thread.Name);
        breakBuilder.RequestBreak(brk);


        //Only if Sync Triggers are not enabled we want to do this
        if (!releaseAllThreads || debugPorts == null)
        {
            // Go and Wait are queued after the break request in the same job, so each execution
            // requests the step break, resumes the thread and waits up to halttimeout / 2.
            exControl.Go();
            exControl.Wait(halttimeout / 2, true);
        }

        for (uint i = 0; i < steps; i++)
        {
          try
          {
            _control.ExecuteJobNoData(stepJob, thread);
            //Only in case of Sync triggers do we release all threads while stepping
            if (releaseAllThreads && debugPorts != null)
              {
                // With release-all stepping, the step job carries no Go. After it runs, all pods
                // are resumed, and a separate job waits up to three times halttimeout for the
                // stepped thread to halt.
                if (debugPorts[0].HardwareType != "Targsim")
                {
                  _GoAllMultiPods(topo, jobService, debugPorts);
                }
                else
                {
                    _GoAllNonSynch(topo, jobService, debugPorts);
                }
                IJob stepWaitForHaltJob = jobService.CreateJob("StepWaitJob");
                IBuilderExecutionControl exeControlWait = jobService.GetBuilder<IBuilderExecutionControl>(stepWaitForHaltJob.Main);
                exeControlWait.Wait(halttimeout * 3, true);
                _control.ExecuteJobNoData(stepWaitForHaltJob, thread);
              }
          }
          catch (Exception ex)
          {
            _log.Error(ex);
            _log.DebugFormat("RequestBreak ={0} on thread = '{1}' FAILED", strStepType, thread.Name);
            // On failure the step break is released here and again in finally. _ReleaseStep acts
            // only while the break is reported active, so the second call releases only if the
            // first did not.
            try
            {
              _ReleaseStep(strStepType, thread);
            }
            catch (Exception)
            {
              _log.ErrorFormat("An exception encountered in Step");
            }
            throw;
          }
          finally
          {
            try
            {
              _ReleaseStep(strStepType, thread);
            }
            catch (Exception)
            {
              _log.ErrorFormat("An exception encountered in Step");
            }
          }
        }
      }
      catch
      {
        _log.DebugFormat("RequestBreak ={0} on thread = '{1}' FAILED", strStepType, thread.Name);
        throw;
      }
    }

    /// <summary>
    /// Releases the step break, together with the break named TempGoTilBreak when that one is
    /// active, in a single job. Both activity checks happen while the job is being built, before it
    /// runs. If the step break is not active, nothing is done, even when TempGoTilBreak is active.
    /// </summary>
    private void _ReleaseStep(string strStepType, LNodeThread thread)
    {
      IJobService jobService = _serviceBroker.GetService<IJobService>();
      IServiceBreakManager breakMgr = thread.GetService<IServiceBreakManager>();
      if (breakMgr.IsBreakActive(strStepType))
      {
        IJob releaseStepJob = jobService.CreateJob("StepReleaseJob");
        IBuilderBreakManager breakBuilder = jobService.GetBuilder<IBuilderBreakManager>(releaseStepJob.Main);

        _log.DebugFormat("ReleaseBreak ={0} on thread = '{1}' JOB Completed successfully", strStepType, thread.Name);
        breakBuilder.ReleaseBreak(strStepType);
        string tempBreak = "TempGoTilBreak";
        if (breakMgr.IsBreakActive(tempBreak))
        {
          breakBuilder.ReleaseBreak(tempBreak);
        }

        _control.ExecuteJobNoData(releaseStepJob, thread);
      }
    }

    #endregion

    #region /****** EXECUTION CONTROL COMMANDS - BREAKPOINTS ******/

    /// <summary>
    /// Merges a partial breakpoint into the existing break with the same ID: each field that is
    /// non-null in the argument replaces the current value, and null keeps it. For example,
    /// changing only Enabled to false keeps the old name, address, type and register. The merged
    /// result is validated with an ID required, then swapped in by remove-and-recreate on the first
    /// enabled thread where the break was found.
    /// </summary>
    public void Brchange(Breakpoint breakpoint)
    {
      if (!breakpoint.BreakID.HasValue)
      {
        throw new BreakpointIdIsInvalidException();
      }

      uint breakID = breakpoint.BreakID.Value;

      BreakpointInfo oldBreakInfo = _FindBreakByID(null, breakID);
      if (!oldBreakInfo.IsValid())
      {
        throw new BreakpointIdIsInvalidException(breakID);
      }

      Breakpoint oldBreakpoint = oldBreakInfo.ToBreakpoint();
      if (breakpoint.Name != null)
      {
        oldBreakpoint.Name = breakpoint.Name;
      }
      if (breakpoint.BreakAddress != null)
      {
        oldBreakpoint.BreakAddress = breakpoint.BreakAddress;
      }
      if (breakpoint.BreakType.HasValue)
      {
        oldBreakpoint.BreakType = breakpoint.BreakType;
      }
      if (breakpoint.Dbreg.HasValue)
      {
        oldBreakpoint.Dbreg = breakpoint.Dbreg;
      }
      if (breakpoint.Enabled.HasValue)
      {
        oldBreakpoint.Enabled = breakpoint.Enabled;
      }

      BreakpointSupport.ValidateBreakpointStruct(ref oldBreakpoint, breakIdRequired: true);
      _ChangeBreakpoint(ref oldBreakInfo, ref oldBreakpoint);
    }

    /// <summary>
    /// Validates the description, then creates either a software break, with Dbreg cleared in the
    /// result, or a hardware break whose type and scope are derived from BreakType. Returns the
    /// breakpoint carrying the ID assigned by the thread's break manager.
    /// </summary>
    public virtual Breakpoint Brnew(LNodeThread thread, Breakpoint breakpoint)
    {
      if (thread == null)
      {
        throw new ArgumentNullException("thread", THREAD_NULL_ERROR);
      }

      BreakpointSupport.ValidateBreakpointStruct(ref breakpoint);

      if (breakpoint.IsSwBreak)
      {
        // Software breakpoint
        breakpoint = _CreateSWBreakpoint(thread, breakpoint);
        breakpoint.Dbreg = null;
      }
      else
      {
        // Hardware breakpoint
        EHwBreakType hwBreakType = EHwBreakType.Execute;
        EHwBreakScope hwBreakScope = EHwBreakScope.Thread;

        BreakpointSupport.GetBreakTypeAndScope(breakpoint.BreakType.Value, ref hwBreakType, ref hwBreakScope);
        breakpoint = _CreateHWBreakpoint(thread, breakpoint, hwBreakType, hwBreakScope);
      }

      return breakpoint;
    }

    /// <summary>
    /// Returns ToBreakpoint() of the first match on enabled threads; an unknown name throws instead
    /// of returning a default value.
    /// </summary>
    public Breakpoint GetBreakpoint(string breakpointName)
    {
      if (breakpointName == null)
      {
        throw new ArgumentNullException("breakpointName", "The breakpoint name passed in is null.");
      }

      BreakpointInfo breakpoint = _FindBreakByName(null, breakpointName);
      if (!breakpoint.IsValid())
      {
        throw new BreakpointNameIsInvalidException(breakpointName);
      }
      return breakpoint.ToBreakpoint();
    }

    /// <summary>
    /// ID version of the lookup, with the same first-match and throwing behaviour.
    /// </summary>
    public Breakpoint GetBreakpoint(uint breakpointID)
    {
      BreakpointInfo breakpoint = _FindBreakByID(null, breakpointID);
      if (!breakpoint.IsValid())
      {
        throw new BreakpointIdIsInvalidException(breakpointID);
      }

      return breakpoint.ToBreakpoint();
    }

    /// <summary>
    /// Counts distinct break IDs over the enabled threads, so a break with ID 3 present on four
    /// threads counts once.
    /// </summary>
    public uint GetBreakpointCount()
    {
      LNodeThread[] threads = _control.GetGlobalContextEnabledThreads();
      List<uint> breakpointIds = new List<uint>(30);  // Default break capacity of 30.
      uint nBreakpoints = 0;

      foreach (var thread in threads)
      {
        var breaks = thread.GetService<IServiceBreakManager>().CurrentBreakList;
        foreach (var breakpoint in breaks)
        {
          // IsValidBreakpoint is evaluated first, so a null entry never reaches the BreakID
          // access.
          if (BreakpointSupport.IsValidBreakpoint(breakpoint) && !breakpointIds.Contains(breakpoint.BreakID))
          {
            ++nBreakpoints;
            breakpointIds.Add( breakpoint.BreakID );
          }
        }
      }

      return nBreakpoints;
    }

    /// <summary>
    /// Per-thread count without de-duplication; every valid entry counts.
    /// </summary>
    public uint GetBreakpointCount(LNodeThread thread)
    {
      if (thread == null)
      {
        throw new ArgumentNullException("thread", THREAD_NULL_ERROR);
      }

      var breaks = thread.GetService<IServiceBreakManager>().CurrentBreakList;
      uint nBreakpoints = 0;

      foreach( var breakpoint in breaks )
      {
        if( BreakpointSupport.IsValidBreakpoint(breakpoint) )
        {
          ++nBreakpoints;
        }
      }

      return nBreakpoints;
    }

    /// <summary>
    /// Uses the same de-duplication by ID as GetBreakpointCount() and keeps the conversion of the
    /// first occurrence in thread order.
    /// </summary>
    public Breakpoint[] GetBreakpoints()
    {
      LNodeThread[] threads = _control.GetGlobalContextEnabledThreads();
      List<Breakpoint> breakpoints = new List<Breakpoint>(10);
      List<uint> breakpointIds = new List<uint>(30);        // Arbitrary number

      foreach (var thread in threads)
      {
        var breaks = thread.GetService<IServiceBreakManager>().CurrentBreakList;
        foreach (var breakpoint in breaks)
        {
          if (BreakpointSupport.IsValidBreakpoint(breakpoint) && !breakpointIds.Contains(breakpoint.BreakID))
          {
            breakpoints.Add(BreakpointSupport.BreakToBreakpointStruct(breakpoint));
            breakpointIds.Add( breakpoint.BreakID );
          }
        }
      }

      return breakpoints.ToArray();
    }

    /// <summary>
    /// Per-thread list without de-duplication.
    /// </summary>
    public Breakpoint[] GetBreakpoints(LNodeThread thread)
    {
      if (thread == null)
      {
        throw new ArgumentNullException("thread", THREAD_NULL_ERROR);
      }

      var breaks = thread.GetService<IServiceBreakManager>().CurrentBreakList;

      List<Breakpoint> breakpoints = new List<Breakpoint>(breaks.Count);
      foreach (var breakpoint in breaks)
      {
        if (BreakpointSupport.IsValidBreakpoint(breakpoint))
        {
          breakpoints.Add(BreakpointSupport.BreakToBreakpointStruct(breakpoint));
        }
      }
      return breakpoints.ToArray();
    }

    #endregion

    #region /****** EXECUTION CONTROL COMMANDS (excluding breakpoints) ******/

    /// <summary>
    /// Resumes every thread of a core group with one Go job through ExecuteJobNoDataMultiPod,
    /// without the sync-trigger phases or per-pod thread filtering used by GoAll(). Nothing happens
    /// beyond logging when the service broker is null.
    /// </summary>
    public void GoAll(GNodeCoreGroup coreGroup)
    {
      if (coreGroup == null)
      {
        throw new ArgumentNullException("coreGroup", COREGROUP_NULL_ERROR);
      }

      _log.DebugFormat("GoAll(coreGroup = '{0}') in", coreGroup.Name);
      if (_serviceBroker != null)
      {
        IJobService jobService = _serviceBroker.GetService<IJobService>();
        IJob goAllJob = jobService.CreateJob("GoAllJob");
        IBuilderExecutionControl execCtrl = jobService.GetBuilder<IBuilderExecutionControl>(goAllJob.Main);
        execCtrl.Go();
        var lNodeThreads = new List<Node>(coreGroup.GetAllThreads().ToArray());
        _control.ExecuteJobNoDataMultiPod(goAllJob, lNodeThreads);
      }
      _log.DebugFormat("GoAll(coreGroup = '{0}') out", coreGroup.Name);
    }

    /// <summary>
    /// Runs a Halt job with a full halttimeout wait over all threads of the core group, with no
    /// retries and no tap reset.
    /// </summary>
    public void HaltAll(GNodeCoreGroup coreGroup)
    {
      if (coreGroup == null)
      {
        throw new ArgumentNullException("coreGroup", COREGROUP_NULL_ERROR);
      }

      _log.DebugFormat("HaltAll(coreGroup = '{0}') in", coreGroup.Name);
      if (_serviceBroker != null)
      {
        uint haltTimeout = uint.Parse(_control.GetControlVariable("halttimeout"));

        IJobService jobService = _serviceBroker.GetService<IJobService>();

        IJob haltJob = jobService.CreateJob("HaltAllJob");
        IBuilderExecutionControl execCtrl = jobService.GetBuilder<IBuilderExecutionControl>(haltJob.Main);
        execCtrl.Halt();
        execCtrl.Wait(haltTimeout, true);
        var lNodeThreads = new List<Node>(coreGroup.GetAllThreads().ToArray());
        _control.ExecuteJobNoDataMultiPod(haltJob, lNodeThreads);
      }
      _log.DebugFormat("HaltAll(coreGroup = '{0}') out", coreGroup.Name);
    }

    #endregion

    #region /****** EXECUTION CONTROL COMMANDS - BREAKPOINTS ******/

    /// <summary>
    /// Lists the breaks of every thread the core group returns, in the same "[thread] info" format
    /// as Brget(). A null core group raises a NullReferenceException.
    /// </summary>
    public string BrGetAll(GNodeCoreGroup coreGroup)
    {
      var threads = coreGroup.GetAllThreads().ToArray();
      return _FormatBreakpoints( threads );
    }

    /// <summary>
    /// Creates the break on each thread of the core group through Brnew(thread, Breakpoint), with
    /// one job and one assigned ID per thread. An exception on one thread stops the loop, and the
    /// breaks already created on earlier threads remain.
    /// </summary>
    public void BrNewAll(GNodeCoreGroup coreGroup, Address address, string breakType)
    {
      if (coreGroup == null)
      {
        throw new ArgumentNullException("coreGroup", COREGROUP_NULL_ERROR);
      }

      if (address == null)
      {
        throw new ArgumentNullException("address", ADDRESS_NULL_ERROR);
      }

      if (string.IsNullOrEmpty(breakType))
      {
        throw new ArgumentNullException("breakType", BREAKTYPE_NULL_OR_EMPTY_ERROR);
      }

      EBreakpointType eBreakType = BreakpointSupport.StringToBreakpointType(breakType);

      Breakpoint breakpoint = new Breakpoint(address, null, eBreakType);
      // Set breakpoint on all threads of all cores
      foreach (var thread in coreGroup.GetAllThreads())
      {
        Brnew(thread, breakpoint);
      }
    }

    /// <summary>
    /// Collects the names of breaks that Breakpoint.Equals reports as equal to a stub built from
    /// the address and type, over every thread of the group. A name found on several threads
    /// appears once per thread, and callers decide whether to de-duplicate.
    /// </summary>
    private List<string> _FindBreakNamesThatMatch( GNodeCoreGroup coreGroup, Address address, EBreakpointType eBreakType )
    {
      if (coreGroup == null)
      {
        throw new ArgumentNullException("coreGroup", COREGROUP_NULL_ERROR);
      }

      if (address == null)
      {
        throw new ArgumentNullException("address", ADDRESS_NULL_ERROR);
      }

      List<string> results = new List<string>();
      List<LNodeThread> threads = coreGroup.GetAllThreads();
      Breakpoint breakpointStub = new Breakpoint(address, null, eBreakType);

      // Collect matching breakpoints on all threads of all cores
      foreach (var thread in threads)
      {
        var breaks = thread.GetService<IServiceBreakManager>().CurrentBreakList;

        foreach (var breakPoint in breaks)
        {
          // Equals is called on the stub with each list entry, null entries included; which fields
          // are compared is decided by Breakpoint.Equals.
          if (breakpointStub.Equals(breakPoint))
          {
            results.Add( breakPoint.Name );
          }
        }
      }

      return results;
    }

    /// <summary>
    /// Removes all software and hardware breaks thread by thread through Brremove(thread).
    /// </summary>
    public void BrRemoveAll(GNodeCoreGroup coreGroup)
    {
      if (coreGroup == null)
      {
        throw new ArgumentNullException("coreGroup", COREGROUP_NULL_ERROR);
      }

      foreach (var thread in coreGroup.GetAllThreads())
      {
        Brremove(thread);
      }
    }

    public void BrRemoveAll(GNodeCoreGroup coreGroup, Address address, string breakType)
    {
      if (coreGroup == null)
      {
        throw new ArgumentNullException("coreGroup", COREGROUP_NULL_ERROR);
      }

      if (address == null)
      {
        throw new ArgumentNullException("address", ADDRESS_NULL_ERROR);
      }

      if (string.IsNullOrEmpty(breakType))
      {
        throw new ArgumentNullException("breakType", BREAKTYPE_NULL_OR_EMPTY_ERROR);
      }

      EBreakpointType eBreakType = BreakpointSupport.StringToBreakpointType(breakType);

      // Names are collected before any removal, so the removals do not change the lists being
      // searched. A name seen by several threads is removed once, from all of them.
      List<string> breaksToRemove = _FindBreakNamesThatMatch( coreGroup, address, eBreakType );

      // Remove breaks on all threads of all cores
      foreach( var breakName in breaksToRemove.Distinct() )
      {
        _RemoveBreakByName( coreGroup, breakName );
      }
    }

    public void BrEnableAll(GNodeCoreGroup coreGroup)
    {
      if (coreGroup == null)
      {
        throw new ArgumentNullException("coreGroup", COREGROUP_NULL_ERROR);
      }

      foreach (var thread in coreGroup.GetAllThreads())
      {
        Brenable(thread);
      }
    }

    /// <summary>
    /// Each collected name is enabled through the global-context search, which already reaches
    /// every thread holding that name, including threads outside this group. The list is not
    /// de-duplicated here as it is in BrRemoveAll, so a name found on three threads is processed
    /// three times.
    /// </summary>
    public void BrEnableAll(GNodeCoreGroup coreGroup, Address address, string breakType )
    {
      if (coreGroup == null)
      {
        throw new ArgumentNullException("coreGroup", COREGROUP_NULL_ERROR);
      }

      if (address == null)
      {
        throw new ArgumentNullException("address", ADDRESS_NULL_ERROR);
      }

      if (string.IsNullOrEmpty(breakType))
      {
        throw new ArgumentNullException("breakType", BREAKTYPE_NULL_OR_EMPTY_ERROR);
      }

      EBreakpointType eBreakType = BreakpointSupport.StringToBreakpointType( breakType );
      List<string> breaksToManipulate = _FindBreakNamesThatMatch( coreGroup, address, eBreakType );

      // Set breakpoint on all threads of all cores
      foreach (var breakName in breaksToManipulate)
      {
        _EnableDisableBreakpoint( breakName, true );
      }
    }

    public void BrDisableAll(GNodeCoreGroup coreGroup)
    {
      if (coreGroup == null)
      {
        throw new ArgumentNullException("coreGroup", COREGROUP_NULL_ERROR);
      }

      foreach (var thread in coreGroup.GetAllThreads())
      {
        Brdisable(thread);
      }
    }

    /// <summary>
    /// Disable counterpart of BrEnableAll, with the same name-based reach and the same lack of
    /// de-duplication.
    /// </summary>
    public void BrDisableAll(GNodeCoreGroup coreGroup, Address address, string breakType)
    {
      if (coreGroup == null)
      {
        throw new ArgumentNullException("coreGroup", COREGROUP_NULL_ERROR);
      }

      if (address == null)
      {
        throw new ArgumentNullException("address", ADDRESS_NULL_ERROR);
      }

      if (string.IsNullOrEmpty(breakType))
      {
        throw new ArgumentNullException("breakType", BREAKTYPE_NULL_OR_EMPTY_ERROR);
      }

      EBreakpointType eBreakType = BreakpointSupport.StringToBreakpointType( breakType );
      List<string> breaksToManipulate = _FindBreakNamesThatMatch( coreGroup, address, eBreakType );

      // Set breakpoint on all threads of all cores
      foreach (var breakName in breaksToManipulate)
      {
        _EnableDisableBreakpoint( breakName, false );
      }
    }

    #endregion

    /// <summary>
    /// One run-until target: an address and the go-til type that _GetHwBreakType turns into the
    /// hardware break type used for it.
    /// </summary>
    internal class AddressGoTilPair
    {
      public Address address;
      public GoTilType goTilType;

      public AddressGoTilPair(Address addr, GoTilType goTil)
      {
        address = addr;
        goTilType = goTil;
      }
    }
  }
}
