using System;
using System.Collections.Generic;
using Intel.Composite.Interface;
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
        /// <summary>The device name (its TAP's name for a device reached by JTAG).</summary>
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
                // The bus is the first interface set, in the order the control looks for a
                // device's debug port.
                device.bustype = (node.Jtag != null) ? "JTAG" : (node.I2c != null) ? "I2C" : (node.Obs != null) ? "OBS" : String.Empty;
                PNodeTap tap = node.Jtag as PNodeTap;
                // A device reached by JTAG has the name of its TAP (as the chain defines it).
                device.name = (tap != null) ? tap.Name : node.Name;
                device.idcode = (tap != null) ? tap.IdCode : null;
                devices.Add(device);
            }
            _log.DebugFormat("GetDevices() out: {0} devices", devices.Count);
        }

        /// <summary>
        /// Hands the host's run-control, break, reconfiguration and hardware notifications to the
        /// control's event handlers, with the control's own debug port numbers.
        /// </summary>
        public void EnableAsyncRCEvents()
        {
            _log.Debug("EnableAsyncRCEvents() in");
            IEventBroker broker = _control.ServiceBroker.GetService<IEventBroker>();
            broker.GetEvent<TargetRunControlNotification>().Subscribe(_OnRunControl);
            broker.GetEvent<TargetBreakNotification>().Subscribe(_control.BreakEventOccurred);
            broker.GetEvent<TargetReconfigNotification>().Subscribe(_OnReconfig);
            broker.GetEvent<TargetHardwareNotification>().Subscribe(_OnHardware);
        }

        /// <summary>
        /// Stops handing the host's notifications to the control.
        /// </summary>
        public void Terminate()
        {
            _log.Debug("Terminate() in");
            IEventBroker broker = _control.ServiceBroker.GetService<IEventBroker>();
            broker.GetEvent<TargetRunControlNotification>().Unsubscribe(_OnRunControl);
            broker.GetEvent<TargetBreakNotification>().Unsubscribe(_control.BreakEventOccurred);
            broker.GetEvent<TargetReconfigNotification>().Unsubscribe(_OnReconfig);
            broker.GetEvent<TargetHardwareNotification>().Unsubscribe(_OnHardware);
        }

        private void _OnRunControl(TargetRunControlNotification.Args args)
        {
            LNodeThread thread = args.Thread;
            _control.RunControlEventOccurred(args.Event, _control.GetIDForDebugPort(args.DebugPort), 0,
                (thread != null && thread.LegacyDID.HasValue) ? (int)thread.LegacyDID.Value : -1);
        }

        private void _OnReconfig(TargetReconfigNotification.Args args)
        {
            _control.ReconfigEventOccurred(args.Event, args.Domain, args.TreesChanged);
        }

        private void _OnHardware(TargetHardwareNotification.Args args)
        {
            _control.HardwareEventOccurred(args.Event, _control.GetIDForDebugPort(args.DebugPort), args.PModeValue);
        }
    }
}
