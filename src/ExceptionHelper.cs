using System;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    /// <summary>
    /// Turns message text into a CmdLib exception.
    /// </summary>
    public static class ExceptionHelper
    {
        /// <summary>
        /// Return a CmdLib exception, corresponding to the passed string.
        /// It serves to encapsulate error management in CmdLib Commands.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static Exception CreateException(string message)
        {
            // Returns null for empty text or text with neither marker; "WARNING" is checked first,
            // and both checks are case-sensitive.
            Exception ex = null;

            if (!string.IsNullOrEmpty(message)) {
                if (message.IndexOf("WARNING") != -1) ex = new Common.CommandsWarningException(message);
                else if (message.IndexOf("ERROR") != -1) ex = new Common.CommandsErrorException(message);
            }

            return ex;
        }
    }
}
