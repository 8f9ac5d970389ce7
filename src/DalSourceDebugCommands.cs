using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.TargetTopology;
using System.Text;
using Intel.DAL.Services.SoftwareDebug;

[assembly: SuppressMessage("Microsoft.Maintainability", "CA1508:AvoidDeadConditionalCode", Scope = "member", Target = "Intel.DAL.Services.CommandsLibrary.Private.DalCommands.DalSourceDebugCommands.#_GetCallStack(Intel.DAL.Services.TargetTopology.LNodeThread,System.Boolean,System.Nullable`1<System.UInt32>)", Justification = "[CALRINO Approved Exception]")]

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    /// <summary>
    /// Provides commands related to the debug information (source level debugging)
    /// </summary>
    public class DalSourceDebugCommands : MarshalByRefObject, ISourceDebugCommands
    {
        #region private members

        // Command library control interface member.
        private ICmdLibControl _control;

        #endregion
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="control">An ICmdLibControl specifying the command library control interface</param>
        public DalSourceDebugCommands(ICmdLibControl control)
        {
            // Stored for address evaluation in the Load overloads and for the thread list used by
            // the LoadAll and UnloadsymbolsAll commands.
            this._control = control;
        }

        /// <summary>
        /// Build a string with debugging load options.
        /// </summary>
        /// <param name="loadOperations">Load options specified by the user.</param>
        /// <returns>An array containing load options.</returns>
        private string[] _GetLoadOptions(LoadOperations? loadOperations)
        {
            // Only the Overwrite and Append flags are turned into option strings; LoadMemory and
            // LoadSymbolics pick the loader call instead and never appear here.
            List<string> loadOptions = new List<string>();
            // A null request yields an empty array rather than null, so the loader always receives
            // an options array.
            if (loadOperations.HasValue)
            {
                // Each flag is tested on its own, so Overwrite | Append gives both strings,
                // Overwrite first.
                if ((loadOperations.Value & LoadOperations.Overwrite) == LoadOperations.Overwrite)
                {
                    loadOptions.Add(LoadOperations.Overwrite.ToString());
                }
                if ((loadOperations.Value & LoadOperations.Append) == LoadOperations.Append)
                {
                    loadOptions.Add(LoadOperations.Append.ToString());
                }
            }
            return loadOptions.ToArray();
        }
        

        /// <summary>
        /// Provide a string to the user with the calling stack (frames).
        /// </summary>
        /// <param name="thread">LnodeThread requested.</param>
        /// <param name="noParams">No parameter display for the functions, if true.</param>
        /// <param name="frameCount">Maximum number of frames to display.</param>
        /// <returns>String message with the call stack infromation.</returns>
        private string _GetCallStack(LNodeThread thread, bool noParams, uint? frameCount)
        {
            StringBuilder builder = new StringBuilder();

            // The call stack service is taken from the thread each time, so the settings below
            // apply to that thread's service.
            ICallStack callStack = thread.GetService<ICallStack>();
            // Keeps unwinding past frames that have no symbols, so such frames are listed with the
            // warning text instead of ending the stack.
            callStack.ContinueCallStackBuildingWithoutSymbolics = true;

            if (frameCount.HasValue)
            {
                // A frameCount above int.MaxValue wraps to a negative value in this cast.
                callStack.NumberOfStackFramesWithoutSymbols = (int)frameCount.Value;
            }

            // The queue is drained below, so the returned frames are consumed by this call.
            Queue<IStackFrame> frames = callStack.GetCallStack();

            while (frames.Count > 0 && frameCount != 0)
            {
                IStackFrame frame = frames.Dequeue();
                // With noParams the short function name is printed, otherwise the canonical name,
                // which carries the parameters.
                builder.AppendFormat("{0} -", noParams ? frame.FunctionName : frame.FunctionCanonicalName);

                // Frames without a function symbol get a hint to load symbols in place of a source
                // file and line.
                if (frame.FunctionSymbol != null)
                {
                    builder.AppendFormat(" in {0} at Line: {1}{2}",
                                         frame.SourceFilePath, frame.LineNumberInCallingSourceFile, Environment.NewLine);
                }
                else
                {
                    builder.AppendFormat(" Cannot find symbolics for this address. Symbols may not be loaded.{0}",
                                         Environment.NewLine);
                }

                // The limit is applied a second time while printing, so at most frameCount frames
                // reach the output even if the service returns more.
                if (frameCount.HasValue)
                {
                    // A frameCount of zero never enters the loop, so no frame is printed for it.
                    if ((--frameCount) == 0)
                    {
                        break;
                    }
                }
            }

            return builder.ToString();
        }
        
        /// <summary>
        /// Gets call stack related information
        /// </summary>
        /// <param name="thread">LnodeThread requested</param>
        /// <returns>Depending on the verbosity level the string will contain an extended list of information</returns>
        public virtual string Calls(LNodeThread thread)
        {
            // Defaults to no parameters and no frame limit.
            return Calls(thread, true, null);
        }

        /// <summary>
        /// Gets call stack related information, including function parameters
        /// and values of the parameters.
        /// </summary>
        /// <param name="thread">LnodeThread requested</param>
        /// <param name="noParams">True: No parameter display for the functions;
        /// False: Display function parameters</param>
        /// <param name="frameCount">Maximum number of frames</param>
        /// <returns>Depending on the verbosity level the string will contain an 
        /// extended list of information</returns> 
        public virtual string Calls(LNodeThread thread, bool noParams, uint? frameCount)
        {
            // Checked before the service lookup so a missing thread surfaces as
            // ArgumentNullException rather than a failure inside the service call.
            if (thread == null)
            {
                throw new System.ArgumentNullException("thread");
            }

            return _GetCallStack(thread, noParams, frameCount);
        }

        /// <summary>
        /// Load the symbolic file associated with the image but does not load any bytes onto the system.
        /// </summary>
        /// <param name="thread">LnodeThread requested</param>
        /// <param name="filename">Path to the symbolic file</param>
        [SignalsEvent("ConfigChange")]
        public virtual void Load(LNodeThread thread, string filename)
        {
            if (thread == null)
            {
                throw new System.ArgumentNullException("thread");
            }
            try
            {
                // An empty module name is passed on every load that takes no loadKey.
                string moduleName = "";
                // Despite the summary, this loads the image to the target as well as its symbols,
                // with no address and no extra options.
                thread.GetService<ILoader>().LoadImageToTargetAndForSymbolics(moduleName, filename, null, _GetLoadOptions(null));
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Load a file into memory and extracts the symbolics
        /// </summary>
        /// <param name="thread">LnodeThread requested</param>
        /// <param name="filename">Path to the symbolic file</param>
        /// <param name="address">Address to load</param>
        [SignalsEvent("ConfigChange")]
        public virtual void Load(LNodeThread thread, string filename, Address address)
        {
            if (thread == null)
            {
                throw new System.ArgumentNullException("thread");
            }
            try
            {
                string moduleName = "";
                // Stays null when no address is given, and the loader receives the null.
                Intel.DAL.Builders.TargAddr targAddress = null;

                ILoader loader = thread.GetService<ILoader>();

                if(null != address)
                    targAddress = AddressConverter.EvaluateToAddress(thread, address.ToString(), null, null, _control);

                loader.LoadImageToTargetAndForSymbolics(moduleName, filename, targAddress, _GetLoadOptions(null));
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Load a file into memory and extracts the symbolics
        /// </summary>
        /// <param name="thread">LnodeThread requested</param>
        /// <param name="filename">Path to the symbolic file</param>
        /// <param name="offset">Offset to load</param>
        [SignalsEvent("ConfigChange")]
        public virtual void Load(LNodeThread thread, string filename, string offset)
        {
            if (thread == null)
            {
                throw new System.ArgumentNullException("thread");
            }
            try
            {
                string moduleName = "";
                Intel.DAL.Builders.TargAddr targAddress = null;

                ILoader loader = thread.GetService<ILoader>();

                if (null != offset)
                    targAddress = AddressConverter.EvaluateToAddress(thread, offset + "P", null, null, _control);

                loader.LoadImageToTargetAndForSymbolics(moduleName, filename, targAddress, _GetLoadOptions(null));
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Load a file into memory and extracts the symbolics
        /// </summary>
        /// <param name="thread">LnodeThread requested</param>
        /// <param name="filename">Path to the symbolic file</param>
        /// <param name="address">Address to load</param>
        /// <param name="raw">True: Excludes symbolics; False: Includes symbolics</param>
        /// <param name="loadOperations">Function type to load: LoadSymbolics / LoadMemory / LoadMemory | LoadSymbolics</param>
        [SignalsEvent("ConfigChange")]
        public virtual void Load(LNodeThread thread, string filename, Address address,
            bool raw, LoadOperations? loadOperations)
        {
            if (thread == null)
            {
                throw new System.ArgumentNullException("thread");
            }
            try
            {
                string moduleName = "";
                Intel.DAL.Builders.TargAddr targAddress = null;

                ILoader loader = thread.GetService<ILoader>();

                // The address is evaluated even when raw is set, although the raw path hands the
                // original Address to Memload.
                if (null != address)
                    targAddress = AddressConverter.EvaluateToAddress(thread, address.ToString(), null, null, _control);

                // Raw mode skips the loader and goes through the general Memload command, so
                // loadOperations is ignored.
                if (raw)
                {
                    ((IServiceCommandsLibrary)_control).CommandSets.GetGeneralCommands().Memload(thread, filename, address);
                }
                else
                {
                    // No operation given means load both the image and its symbols, with no
                    // Overwrite or Append options.
                    if (loadOperations == null)
                    {
                        loader.LoadImageToTargetAndForSymbolics(moduleName, filename, targAddress, _GetLoadOptions(loadOperations));
                    }
                    else
                    {
                        if (loadOperations.HasValue)
                        {
                            // Only the exact value LoadSymbolics loads symbols alone; combined
                            // with Overwrite or Append it falls through to the checks below.
                            if (loadOperations.Value == LoadOperations.LoadSymbolics)
                            {
                                loader.LoadImageForSymbolics(moduleName, filename, targAddress, _GetLoadOptions(loadOperations));
                            }
                            else
                            {
                                // Any value that includes LoadMemory loads the image, and its
                                // symbols too when LoadSymbolics is set.
                                if ((loadOperations.Value & LoadOperations.LoadMemory) == LoadOperations.LoadMemory || raw)
                                {
                                    loader.LoadImageToTarget(moduleName, filename, targAddress, _GetLoadOptions(loadOperations));
                                    if ((loadOperations.Value & LoadOperations.LoadSymbolics) == LoadOperations.LoadSymbolics)
                                        loader.LoadImageForSymbolics(moduleName, filename, targAddress, _GetLoadOptions(loadOperations));
                                }
                                else
                                {
                                    // LoadSymbolics mixed with other flags but without LoadMemory
                                    // is rejected.
                                    if ((loadOperations.Value & LoadOperations.LoadSymbolics) == LoadOperations.LoadSymbolics)
                                    {
                                        throw new System.Exception("Invalid combination of load options specified");
                                    }
                                    else
                                    {
                                        // Values with neither LoadMemory nor LoadSymbolics, such
                                        // as Overwrite alone, load both the image and its symbols.
                                        loader.LoadImageToTargetAndForSymbolics(moduleName, filename, targAddress, _GetLoadOptions(loadOperations));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Load a file into memory and extracts the symbolics
        /// </summary>
        /// <param name="thread">LnodeThread requested</param>
        /// <param name="filename">Path to the symbolic file</param>
        /// <param name="offset">Offset to load</param>
        /// <param name="raw">True: Excludes symbolics; False: Includes symbolics</param>
        /// <param name="loadOperations">Function type to load: LoadSymbolics / LoadMemory / LoadMemory | LoadSymbolics</param>
        [SignalsEvent("ConfigChange")]
        public virtual void Load(LNodeThread thread, string filename, string offset,
            bool raw, LoadOperations? loadOperations)
        {
            if (thread == null)
            {
                throw new System.ArgumentNullException("thread");
            }
            try
            {
                string moduleName = "";
                Intel.DAL.Builders.TargAddr targAddress = null;

                ILoader loader = thread.GetService<ILoader>();

                if (null != offset)
                    targAddress = AddressConverter.EvaluateToAddress(thread, offset + "P", null, null, _control);

                if (raw)
                {
                    // In raw mode with a null offset there is no address, and Memload refuses it as
                    // the Address overload's raw path does.
                    Address address = (null == targAddress) ? null : new Address(targAddress.ToString());

                    ((IServiceCommandsLibrary)_control).CommandSets.GetGeneralCommands().Memload(thread, filename, address);
                }
                else
                {
                    if (loadOperations == null)
                    {
                        loader.LoadImageToTargetAndForSymbolics(moduleName, filename, targAddress, _GetLoadOptions(loadOperations));
                    }
                    else
                    {
                        if (loadOperations.HasValue)
                        {
                            if (loadOperations.Value == LoadOperations.LoadSymbolics)
                            {
                                loader.LoadImageForSymbolics(moduleName, filename, targAddress, _GetLoadOptions(loadOperations));
                            }
                            else
                            {
                                if ((loadOperations.Value & LoadOperations.LoadMemory) == LoadOperations.LoadMemory || raw)
                                {
                                    loader.LoadImageToTarget(moduleName, filename, targAddress, _GetLoadOptions(loadOperations));
                                    if ((loadOperations.Value & LoadOperations.LoadSymbolics) == LoadOperations.LoadSymbolics)
                                        loader.LoadImageForSymbolics(moduleName, filename, targAddress, _GetLoadOptions(loadOperations));
                                }
                                else
                                {
                                    if ((loadOperations.Value & LoadOperations.LoadSymbolics) == LoadOperations.LoadSymbolics)
                                    {
                                        throw new System.Exception("Invalid combination of load options specified");
                                    }
                                    else
                                    {
                                        loader.LoadImageToTargetAndForSymbolics(moduleName, filename, targAddress, _GetLoadOptions(loadOperations));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Load a file into memory and extracts the symbolics
        /// </summary>
        /// <param name="thread">LnodeThread requested</param>
        /// <param name="filename">Path to the symbolic file</param>
        /// <param name="address">Address to load</param>
        /// <param name="loadKey">Key of the loaded module</param>
        /// <param name="loadOperations">Function type to load: LoadSymbolics / LoadMemory / LoadMemory | LoadSymbolics</param>
        [SignalsEvent("ConfigChange")]
        public virtual void Load(LNodeThread thread, string filename, Address address,
            string loadKey, LoadOperations? loadOperations)
        {
            if (thread == null)
            {
                throw new System.ArgumentNullException("thread");
            }
            try
            {
                Intel.DAL.Builders.TargAddr targAddress = null;

                // A null key is replaced by the empty string, the same module name the overloads
                // without a key use.
                if (loadKey == null)
                {
                    loadKey = "";
                }

                ILoader loader = thread.GetService<ILoader>();
                
                if (null != address)
                    targAddress = AddressConverter.EvaluateToAddress(thread, address.ToString(), null, null, _control);

                if (loadOperations == null)
                {
                    loader.LoadImageToTargetAndForSymbolics(loadKey, filename, targAddress, _GetLoadOptions(loadOperations));
                }
                else
                {
                    if (loadOperations.HasValue)
                    {
                        if (loadOperations.Value == LoadOperations.LoadSymbolics)
                        {
                            loader.LoadImageForSymbolics(loadKey, filename, targAddress, _GetLoadOptions(loadOperations));
                        }
                        else
                        {
                            // Unlike the raw overloads, only the LoadMemory flag selects the
                            // image load here.
                            if ((loadOperations.Value & LoadOperations.LoadMemory) == LoadOperations.LoadMemory)
                            {
                                loader.LoadImageToTarget(loadKey, filename, targAddress, _GetLoadOptions(loadOperations));
                                if ((loadOperations.Value & LoadOperations.LoadSymbolics) == LoadOperations.LoadSymbolics)
                                    loader.LoadImageForSymbolics(loadKey, filename, targAddress, _GetLoadOptions(loadOperations));
                            }
                            else
                            {
                                if ((loadOperations.Value & LoadOperations.LoadSymbolics) == LoadOperations.LoadSymbolics)
                                {
                                    throw new System.Exception("Invalid combination of load options specified");
                                }
                                else
                                {
                                    loader.LoadImageToTargetAndForSymbolics(loadKey, filename, targAddress, _GetLoadOptions(loadOperations));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Load a file into memory and extracts the symbolics
        /// </summary>
        /// <param name="thread">LnodeThread requested</param>
        /// <param name="filename">Path to the symbolic file</param>
        /// <param name="offset">Offset to load</param>
        /// <param name="loadKey">Key of the loaded module</param>
        /// <param name="loadOperations">Function type to load: LoadSymbolics / LoadMemory / LoadMemory | LoadSymbolics</param>
        [SignalsEvent("ConfigChange")]
        public virtual void Load(LNodeThread thread, string filename, string offset,
            string loadKey, LoadOperations? loadOperations)
        {
            if (thread == null)
            {
                throw new System.ArgumentNullException("thread");
            }
            try
            {
                Intel.DAL.Builders.TargAddr targAddress = null;

                if (loadKey == null)
                {
                    loadKey = "";
                }

                ILoader loader = thread.GetService<ILoader>();

                if (null != offset)
                    targAddress = AddressConverter.EvaluateToAddress(thread, offset + "P", null, null, _control);

                if (loadOperations == null)
                {
                    loader.LoadImageToTargetAndForSymbolics(loadKey, filename, targAddress, _GetLoadOptions(loadOperations));
                }
                else
                {
                    if (loadOperations.HasValue)
                    {
                        if (loadOperations.Value == LoadOperations.LoadSymbolics)
                        {
                            loader.LoadImageForSymbolics(loadKey, filename, targAddress, _GetLoadOptions(loadOperations));
                        }
                        else
                        {
                            if ((loadOperations.Value & LoadOperations.LoadMemory) == LoadOperations.LoadMemory)
                            {
                                loader.LoadImageToTarget(loadKey, filename, targAddress, _GetLoadOptions(loadOperations));
                                if ((loadOperations.Value & LoadOperations.LoadSymbolics) == LoadOperations.LoadSymbolics)
                                    loader.LoadImageForSymbolics(loadKey, filename, targAddress, _GetLoadOptions(loadOperations));
                            }
                            else
                            {
                                if ((loadOperations.Value & LoadOperations.LoadSymbolics) == LoadOperations.LoadSymbolics)
                                {
                                    throw new System.Exception("Invalid combination of load options specified");
                                }
                                else
                                {
                                    loader.LoadImageToTargetAndForSymbolics(loadKey, filename, targAddress, _GetLoadOptions(loadOperations));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Load a file into memory and extracts the symbolics
        /// </summary>
        /// <param name="filename">Path to the symbolic file file</param>
        [SignalsEvent("ConfigChange")]
        public virtual void LoadAll(string filename)
        {
            // Threads are loaded one by one; an exception on one thread stops the loop, so the
            // threads already done keep the load.
            LNodeThread[] threads = _control.GetGlobalContextEnabledThreads();
            try
            {
                foreach(LNodeThread thread in threads)
                {
                    Load(thread, filename);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Load a file into memory and extracts the symbolics
        /// </summary>
        /// <param name="filename">Path to the symbolic file file</param>
        /// <param name="address">Address to load</param>
        [SignalsEvent("ConfigChange")]
        public virtual void LoadAll(string filename, Address address)
        {
            LNodeThread[] threads = _control.GetGlobalContextEnabledThreads();
            try
            {
                foreach (LNodeThread thread in threads)
                {
                    Load(thread, filename, address);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Load a file into memory and extracts the symbolics
        /// </summary>
        /// <param name="filename">Path to the symbolic file file</param>
        /// <param name="offset">Offset to load</param>
        [SignalsEvent("ConfigChange")]
        public virtual void LoadAll(string filename, string offset)
        {
            LNodeThread[] threads = _control.GetGlobalContextEnabledThreads();
            try
            {
                foreach (LNodeThread thread in threads)
                {
                    Load(thread, filename, offset);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Load a file into memory and extracts the symbolics
        /// </summary>
        /// <param name="filename">Path to the symbolic file file</param>
        /// <param name="address">Address to load</param>
        /// <param name="raw">True: Excludes symbolics; False: Includes symbolics</param>
        /// <param name="loadOperations">Function type to load: LoadSymbolics / LoadMemory / LoadMemory | LoadSymbolics</param>
        [SignalsEvent("ConfigChange")]
        public virtual void LoadAll(string filename, Address address,
            bool raw, LoadOperations? loadOperations)
        {
            LNodeThread[] threads = _control.GetGlobalContextEnabledThreads();
            try
            {
                foreach (LNodeThread thread in threads)
                {
                    Load(thread, filename, address, raw, loadOperations);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Load a file into memory and extracts the symbolics
        /// </summary>
        /// <param name="filename">Path to the symbolic file file</param>
        /// <param name="offset">Offset to load</param>
        /// <param name="raw">True: Excludes symbolics; False: Includes symbolics</param>
        /// <param name="loadOperations">Function type to load: LoadSymbolics / LoadMemory / LoadMemory | LoadSymbolics</param>
        [SignalsEvent("ConfigChange")]
        public virtual void LoadAll(string filename, string offset,
            bool raw, LoadOperations? loadOperations)
        {
            LNodeThread[] threads = _control.GetGlobalContextEnabledThreads();
            try
            {
                foreach (LNodeThread thread in threads)
                {
                    Load(thread, filename, offset, raw, loadOperations);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Load a file into memory and extracts the symbolics
        /// </summary>
        /// <param name="filename">Path to the symbolic file file</param>
        /// <param name="address">Address to load</param>
        /// <param name="loadKey">Key of the loaded module</param>
        /// <param name="loadOperations">Function type to load: LoadSymbolics / LoadMemory / LoadMemory | LoadSymbolics</param>
        [SignalsEvent("ConfigChange")]
        public virtual void LoadAll(string filename, Address address, string loadKey, LoadOperations? loadOperations)
        {
            LNodeThread[] threads = _control.GetGlobalContextEnabledThreads();
            try
            {
                foreach (LNodeThread thread in threads)
                {
                    Load(thread, filename, address, loadKey, loadOperations);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Load a file into memory and extracts the symbolics
        /// </summary>
        /// <param name="filename">Path to the symbolic file file</param>
        /// <param name="offset">Offset to load</param>
        /// <param name="loadKey">Key of the loaded module</param>
        /// <param name="loadOperations">Function type to load: LoadSymbolics / LoadMemory / LoadMemory | LoadSymbolics</param>
        [SignalsEvent("ConfigChange")]
        public virtual void LoadAll(string filename, string offset, string loadKey, LoadOperations? loadOperations)
        {
            LNodeThread[] threads = _control.GetGlobalContextEnabledThreads();
            try
            {
                foreach (LNodeThread thread in threads)
                {
                    Load(thread, filename, offset, loadKey, loadOperations);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Load the symbolic file associated with the image but does not load any bytes onto the system.
        /// </summary>
        /// <param name="thread">LnodeThread requested</param>
        [SignalsEvent("ConfigChange")]
        public virtual void Loadthis(LNodeThread thread)
        {
            if (thread == null)
            {
                throw new System.ArgumentNullException("thread");
            }
            try
            {
                // Loads symbols for the thread's current image; no file name or address is
                // involved.
                thread.GetService<ILoader>().LoadThisForSymbolics();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Unload symbols for current image file for all contexts
        /// </summary>
        [SignalsEvent("ConfigChange")]
        public virtual void UnloadsymbolsAll()
        {
            // Stops at the first thread that throws, leaving symbols unloaded on the earlier
            // threads only.
            LNodeThread[] threads = _control.GetGlobalContextEnabledThreads();
            foreach (LNodeThread thread in threads)
            {
                Unloadsymbols(thread);
            }
            return;
        }

        /// <summary>
        /// Unload symbols for current image file,
        /// a file that is dynamically loadable or an nlm
        /// </summary>
        [SignalsEvent("ConfigChange")]
        public virtual void Unloadsymbols(LNodeThread thread)
        {
            if (thread == null)
            {
                throw new System.ArgumentNullException("thread");
            }

            thread.GetService<ILoader>().UnloadSymbols();
        }
    }
}
