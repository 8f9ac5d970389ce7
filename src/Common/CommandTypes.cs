using System;

namespace Intel.DAL.Services.CommandsLibrary.Common
{
    /// <summary>
    /// The key under which the module registers the DAL control with the host.
    /// </summary>
    public sealed class DalDiscriminator
    {
    }

    /// <summary>
    /// Marks a command after which the host raises the named event (for example "ConfigChange").
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class SignalsEventAttribute : Attribute
    {
        /// <summary>Marks a command with the event it signals.</summary>
        public SignalsEventAttribute(string eventName)
        {
            EventName = eventName;
        }

        /// <summary>The event the host raises after the command.</summary>
        public string EventName { get; private set; }
    }

    /// <summary>
    /// The handle of a scan message, as the scan commands hand it out.
    /// </summary>
    [Serializable]
    public abstract class MsgHandle
    {
        /// <summary>The number of the message.</summary>
        public abstract int Handle { get; }

        /// <summary>Whether the handle still refers to a message.</summary>
        public abstract bool IsValid { get; }

        /// <summary>The number of the message.</summary>
        public static explicit operator int(MsgHandle msgHandle)
        {
            return msgHandle.Handle;
        }
    }
}
