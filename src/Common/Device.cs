namespace Intel.DAL.Services.CommandsLibrary.Common
{
    /// <summary>
    /// A device of the legacy device list: a thread, core or uncore of the current domain.
    /// </summary>
    public class Device
    {
        /// <summary>The legacy device ID.</summary>
        public uint did;

        /// <summary>The thread number for a thread (its place in the domain's thread list).</summary>
        public uint procid;

        /// <summary>The name a user gives for the device (matched ignoring case).</summary>
        public string alias;

        /// <summary>The bus the device is reached through: "JTAG", "I2C" or "OBS".</summary>
        public string bustype;
    }
}
