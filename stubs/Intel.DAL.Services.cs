// Stand-in for the host framework's service utilities. It is not the real host.
using System;

using Intel.DAL.ServiceUtils.Private;

namespace Intel.DAL.Services
{
    /// <summary>
    /// Utilities of the host's services.
    /// </summary>
    public static class ServiceUtils
    {
        /// <summary>
        /// The folder the host was started from (where its assemblies are).
        /// </summary>
        public static string GetLaunchFolder()
        {
            return LaunchFolder.Path;
        }
    }
}
