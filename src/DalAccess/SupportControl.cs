using System;
using System.Collections.Generic;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.CommandsLibrary.Private.DalCommands;
using Intel.DAL.Services.TargetTopology;
using log4net;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalAccess
{
    /// <summary>
    /// The commands library service as the DAL access layer holds it.
    /// </summary>
    public interface IServiceCommandsLibrary : CommandsLibrary.IServiceCommandsLibrary
    {
    }

    /// <summary>
    /// A device of the legacy device list, with its name and IDCODE.
    /// </summary>
    public class DalDevice : Device
    {
        /// <summary>The device name.</summary>
        public string name;

        /// <summary>The IDCODE of the device's TAP; null when it has none.</summary>
        public uint? idcode;
    }

    /// <summary>
    /// Links a DalControl to the host: the device trees come from the host's target topology, the
    /// legacy device list from the logical tree, and the host's notifications go to the control.
    /// </summary>
    public class SupportControl : ISupportControl
    {
        /// <summary>
        /// The procid of a device that is not a thread.
        /// </summary>
        private const uint NO_PROCESSOR = uint.MaxValue;

        private static readonly ILog _log = LogManager.GetLogger(typeof(SupportControl));
        private readonly DalControl _control;

        /// <summary>
        /// Creates the link for a control.
        /// </summary>
        public SupportControl(DalControl control)
        {
            if (control == null)
            {
                throw new ArgumentNullException("control");
            }
            _control = control;
        }

        private IServiceTargetTopology _Topology()
        {
            return _control.ServiceBroker.GetService<IServiceTargetTopology>();
        }

        /// <inheritdoc/>
        public LNodeRoot GetLogicalDeviceTree()
        {
            return (LNodeRoot)_Topology().LogicalRoot;
        }

        /// <inheritdoc/>
        public PNodeRoot GetPhysicalDeviceTree()
        {
            return _Topology().PhysicalRoot;
        }

        /// <inheritdoc/>
        public GNodeRoot GetGroupDeviceTree()
        {
            return _Topology().GroupRoot;
        }

        /// <summary>
        /// Adds a DalDevice for every node of the domain that has a legacy device ID, in tree
        /// order, so threads get procid 0, 1, ... in the order of the control's thread list. A
        /// null domain adds nothing.
        /// </summary>
        public void GetDevices(LNodeDomain domain, List<Device> devices)
        {
            _log.Debug("GetDevices() in");
            if (devices == null)
            {
                throw new ArgumentNullException("devices");
            }
            if (domain == null)
            {
                return;
            }

            uint threadNumber = 0;
            foreach (LNode node in domain.FindDescendants<LNode>(EEnabledType.False))
            {
                if (!node.LegacyDID.HasValue)
                {
                    continue;
                }
                DalDevice device = new DalDevice();
                device.did = node.LegacyDID.Value;
                device.procid = (node is LNodeThread) ? threadNumber++ : NO_PROCESSOR;
                device.alias = node.Name;
                device.name = node.Name;
                // The bus is the first interface set, in the order the control looks for a
                // device's debug port.
                device.bustype = (node.Jtag != null) ? "JTAG" : (node.I2c != null) ? "I2C" : (node.Obs != null) ? "OBS" : String.Empty;
                PNodeTap tap = node.Jtag as PNodeTap;
                device.idcode = (tap != null) ? tap.IdCode : null;
                devices.Add(device);
            }
            _log.DebugFormat("GetDevices() out: {0} devices", devices.Count);
        }

        /// <inheritdoc/>
        public void EnableAsyncRCEvents()
        {
            // wired to the host's notifications in the start
        }

        /// <inheritdoc/>
        public void Terminate()
        {
            // wired to the host's notifications in the start
        }
    }
}
