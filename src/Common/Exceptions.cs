using System;

namespace Intel.DAL.Services.CommandsLibrary.Common
{
    /// <summary>
    /// A command failed; the message says why.
    /// </summary>
    public class CommandsErrorException : Exception
    {
        /// <summary>Creates the exception with its message.</summary>
        public CommandsErrorException(string message)
            : base(message)
        {
        }

        /// <summary>Creates the exception with its message and the exception that caused it.</summary>
        public CommandsErrorException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A command did its work, but with a warning the user must see.
    /// </summary>
    public class CommandsWarningException : Exception
    {
        /// <summary>Creates the exception with its message.</summary>
        public CommandsWarningException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The running command was canceled.
    /// </summary>
    public class CommandsOperationCanceledException : Exception
    {
        /// <summary>Creates the exception.</summary>
        public CommandsOperationCanceledException()
            : base("The operation was canceled.")
        {
        }
    }

    /// <summary>
    /// No breakpoint has the given ID, or an ID was needed and none was given.
    /// </summary>
    public class BreakpointIdIsInvalidException : CommandsErrorException
    {
        /// <summary>Creates the exception for a missing ID.</summary>
        public BreakpointIdIsInvalidException()
            : base("A breakpoint ID is required.")
        {
        }

        /// <summary>Creates the exception for an unknown ID.</summary>
        public BreakpointIdIsInvalidException(uint breakpointID)
            : base(String.Format("There is no breakpoint with ID {0}.", breakpointID))
        {
        }
    }

    /// <summary>
    /// No breakpoint has the given name.
    /// </summary>
    public class BreakpointNameIsInvalidException : CommandsErrorException
    {
        /// <summary>Creates the exception for an unknown name.</summary>
        public BreakpointNameIsInvalidException(string breakpointName)
            : base(String.Format("There is no breakpoint named '{0}'.", breakpointName))
        {
        }
    }

    /// <summary>
    /// The breakpoint type text is none of the known ones ("exe", "acc local", "sw", ...).
    /// </summary>
    public class BreakpointTypeIsInvalidException : CommandsErrorException
    {
        /// <summary>Creates the exception for an unknown type text.</summary>
        public BreakpointTypeIsInvalidException(string strBreakType)
            : base(String.Format("'{0}' is not a breakpoint type.", strBreakType))
        {
        }
    }
}
