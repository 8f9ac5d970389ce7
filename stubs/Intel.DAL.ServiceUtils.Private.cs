// Stand-in for the host framework's private service utilities. It is not the real host.
using System;

namespace Intel.DAL.ServiceUtils.Private
{
    /// <summary>
    /// Where the host was started from.
    /// </summary>
    public static class LaunchFolder
    {
        /// <summary>
        /// The application's base directory.
        /// </summary>
        public static string Path
        {
            get { return AppContext.BaseDirectory; }
        }
    }
}
