using System.Collections.Generic;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    /// <summary>
    /// The command set for target configuration and run-control tuning. A user holds only this
    /// interface (the DAL implementation is DalConfigureCommands), so it lists every public command of
    /// that class.
    /// </summary>
    public interface IConfigureCommands
    {
        /// <summary>The devices of the current domain.</summary>
        Device[] Devicelist { get; }

        /// <summary>Returns the auto-reconfiguration options of a debug port as a bit mask.</summary>
        BitData AutoconfigRaw(PNodeDebugPort debugPort);

        /// <summary>Gets or sets the auto-reconfiguration options of a debug port (by name list or bit mask).</summary>
        string Autoconfig(PNodeDebugPort debugPort);

        /// <summary>Gets or sets the auto-reconfiguration options of a debug port (by name list or bit mask).</summary>
        void Autoconfig(PNodeDebugPort debugPort, string configType);

        /// <summary>Gets or sets the auto-reconfiguration options of a debug port (by name list or bit mask).</summary>
        void Autoconfig(PNodeDebugPort debugPort, uint configType);

        /// <summary>Gets or sets the auto-reconfiguration options of a debug port (by name list or bit mask).</summary>
        void Autoconfig(PNodeDebugPort debugPort, BitData configType);

        /// <summary>Reconfigures the target (by scanning, or from a device file) and waits for it to finish.</summary>
        void Forcereconfig();

        /// <summary>Reconfigures the target (by scanning, or from a device file) and waits for it to finish.</summary>
        void Forcereconfig(string filename);

        /// <summary>Defines the TAPs of a JTAG chain by hand; false when the reconfiguration did not finish in time.</summary>
        bool DefineJtagChainContents(PNodeJtag pnodeJtag, List<ManualTap> tapList, int timeout);

        /// <summary>Tells whether a node runs in JTAG-only mode, as text.</summary>
        string JtagOnlyModeStatus(Node node);

        /// <summary>Gets or sets JTAG-only mode (no run-control pins) for a node.</summary>
        bool JtagOnlyMode(Node node);

        /// <summary>Gets or sets JTAG-only mode (no run-control pins) for a node.</summary>
        void JtagOnlyMode(Node node, bool enabled);

        /// <summary>Gets or sets how breaks are detected for a node.</summary>
        string BreakDetectionMethod(Node node);

        /// <summary>Gets or sets how breaks are detected for a node.</summary>
        void BreakDetectionMethod(Node node, string value);

        /// <summary>Gets or sets the devices the run-control manager watches.</summary>
        List<string> InterestingDevices();

        /// <summary>Gets or sets the devices the run-control manager watches.</summary>
        void InterestingDevices(List<string> devices);

        /// <summary>Gets or sets the JTAG polling interval of a node.</summary>
        uint PollingInterval(Node node);

        /// <summary>Gets or sets the JTAG polling interval of a node.</summary>
        void PollingInterval(Node node, uint delay);

        /// <summary>Gets or sets the JTAG memory scan delay of a node.</summary>
        uint MemoryScanDelay(Node node);

        /// <summary>Gets or sets the JTAG memory scan delay of a node.</summary>
        void MemoryScanDelay(Node node, uint delay);

        /// <summary>Gets or sets whether the memory scan delay is forced for a node.</summary>
        bool ForceMemoryScanDelay(Node node);

        /// <summary>Gets or sets whether the memory scan delay is forced for a node.</summary>
        void ForceMemoryScanDelay(Node node, bool forcedSetting);

        /// <summary>Gets or sets which run-control pins are not wired for a node.</summary>
        string PinsNotWired(Node node);

        /// <summary>Gets or sets which run-control pins are not wired for a node.</summary>
        void PinsNotWired(Node node, string pinsnotwired);
    }
}
