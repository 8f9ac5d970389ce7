using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.SoftwareDebug;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    /// <summary>
    /// The command set for images, symbols and call stacks. A user holds only this interface (the DAL
    /// implementation is DalSourceDebugCommands), so it lists every public command of that class.
    /// </summary>
    public interface ISourceDebugCommands
    {
        /// <summary>Returns the call stack of a thread (with or without parameters, up to frameCount frames).</summary>
        string Calls(LNodeThread thread);

        /// <summary>Returns the call stack of a thread (with or without parameters, up to frameCount frames).</summary>
        string Calls(LNodeThread thread, bool noParams, uint? frameCount);

        /// <summary>Loads the symbols of an image for a thread, without loading its bytes.</summary>
        [SignalsEvent("ConfigChange")]
        void Load(LNodeThread thread, string filename);

        /// <summary>Loads an image and/or its symbols for a thread, at an address or offset.</summary>
        [SignalsEvent("ConfigChange")]
        void Load(LNodeThread thread, string filename, Address address);

        /// <summary>Loads an image and/or its symbols for a thread, at an address or offset.</summary>
        [SignalsEvent("ConfigChange")]
        void Load(LNodeThread thread, string filename, string offset);

        /// <summary>Loads an image and/or its symbols for a thread, at an address or offset.</summary>
        [SignalsEvent("ConfigChange")]
        void Load(LNodeThread thread, string filename, Address address, bool raw, LoadOperations? loadOperations);

        /// <summary>Loads an image and/or its symbols for a thread, at an address or offset.</summary>
        [SignalsEvent("ConfigChange")]
        void Load(LNodeThread thread, string filename, string offset, bool raw, LoadOperations? loadOperations);

        /// <summary>Loads an image and/or its symbols for a thread, at an address or offset.</summary>
        [SignalsEvent("ConfigChange")]
        void Load(LNodeThread thread, string filename, Address address, string loadKey, LoadOperations? loadOperations);

        /// <summary>Loads an image and/or its symbols for a thread, at an address or offset.</summary>
        [SignalsEvent("ConfigChange")]
        void Load(LNodeThread thread, string filename, string offset, string loadKey, LoadOperations? loadOperations);

        /// <summary>Loads an image and/or its symbols for every enabled thread of the global context.</summary>
        [SignalsEvent("ConfigChange")]
        void LoadAll(string filename);

        /// <summary>Loads an image and/or its symbols for every enabled thread of the global context.</summary>
        [SignalsEvent("ConfigChange")]
        void LoadAll(string filename, Address address);

        /// <summary>Loads an image and/or its symbols for every enabled thread of the global context.</summary>
        [SignalsEvent("ConfigChange")]
        void LoadAll(string filename, string offset);

        /// <summary>Loads an image and/or its symbols for every enabled thread of the global context.</summary>
        [SignalsEvent("ConfigChange")]
        void LoadAll(string filename, Address address, bool raw, LoadOperations? loadOperations);

        /// <summary>Loads an image and/or its symbols for every enabled thread of the global context.</summary>
        [SignalsEvent("ConfigChange")]
        void LoadAll(string filename, string offset, bool raw, LoadOperations? loadOperations);

        /// <summary>Loads an image and/or its symbols for every enabled thread of the global context.</summary>
        [SignalsEvent("ConfigChange")]
        void LoadAll(string filename, Address address, string loadKey, LoadOperations? loadOperations);

        /// <summary>Loads an image and/or its symbols for every enabled thread of the global context.</summary>
        [SignalsEvent("ConfigChange")]
        void LoadAll(string filename, string offset, string loadKey, LoadOperations? loadOperations);

        /// <summary>Loads the symbols of the image the thread is executing.</summary>
        [SignalsEvent("ConfigChange")]
        void Loadthis(LNodeThread thread);

        /// <summary>Unloads the symbols of every thread of the global context.</summary>
        [SignalsEvent("ConfigChange")]
        void UnloadsymbolsAll();

        /// <summary>Unloads the symbols of a thread.</summary>
        [SignalsEvent("ConfigChange")]
        void Unloadsymbols(LNodeThread thread);
    }
}
