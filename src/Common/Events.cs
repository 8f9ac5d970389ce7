using System;
using Intel.Composite.Interface;
using Intel.DAL.Common.BinaryUtilities;

namespace Intel.DAL.Services.CommandsLibrary.Common
{
    /// <summary>
    /// A thread was halted, resumed or stopped. The topic is kept per control instance.
    /// </summary>
    public class RunControlEventTopic : CompositeEvent<RunControlEventArgs>
    {
    }

    /// <summary>
    /// A run-control event: 0 halt, 1 go, 2 stop.
    /// </summary>
    public class RunControlEventArgs : EventArgs
    {
        /// <summary>Creates the event data.</summary>
        public RunControlEventArgs(int iEvent, int iDebugPort, int iScanChain, int iDeviceID)
        {
            this.iEvent = iEvent;
            this.iDebugPort = iDebugPort;
            this.iScanChain = iScanChain;
            this.iDeviceID = iDeviceID;
        }

        /// <summary>The event: 0 halt, 1 go, 2 stop.</summary>
        public int iEvent { get; private set; }

        /// <summary>The debug port number, as the control numbers its ports.</summary>
        public int iDebugPort { get; private set; }

        /// <summary>The scan chain.</summary>
        public int iScanChain { get; private set; }

        /// <summary>The device ID.</summary>
        public int iDeviceID { get; private set; }
    }

    /// <summary>
    /// A hardware event on a debug port (clock, power, reset). The topic is kept per control
    /// instance.
    /// </summary>
    public class HardwareEventTopic : CompositeEvent<HardwareEventArgs>
    {
    }

    /// <summary>
    /// A hardware event: 0 BCLK lost, 1 BCLK restored, 2 power lost, 3 power restored, 4 target
    /// reset, 5 TAP.7 device reset, 6 TAP.7 device offline.
    /// </summary>
    public class HardwareEventArgs : EventArgs
    {
        /// <summary>Creates the event data.</summary>
        public HardwareEventArgs(int iEvent, int iDebugPort, BitData pModeValue)
        {
            this.iEvent = iEvent;
            this.iDebugPort = iDebugPort;
            PModeValue = pModeValue;
        }

        /// <summary>The event, 0 to 6.</summary>
        public int iEvent { get; private set; }

        /// <summary>The debug port number, as the control numbers its ports.</summary>
        public int iDebugPort { get; private set; }

        /// <summary>The PMode pin value seen with the event.</summary>
        public BitData PModeValue { get; private set; }
    }

    /// <summary>
    /// A thread hit a break. The topic is kept per control instance.
    /// </summary>
    public class BreakEventTopic : CompositeEvent<BreakEventArgs>
    {
    }

    /// <summary>
    /// A break message, "[thread] ...".
    /// </summary>
    public class BreakEventArgs : EventArgs
    {
        /// <summary>Creates the event data.</summary>
        public BreakEventArgs(string msg)
        {
            Message = msg;
        }

        /// <summary>The break message.</summary>
        public string Message { get; private set; }
    }

    /// <summary>
    /// The host reported an error. The topic is kept per control instance.
    /// </summary>
    public class ErrorEventTopic : CompositeEvent<Private.DalCommands.ErrorEventArgs>
    {
    }

    /// <summary>
    /// The host sent a message for the user. The topic is kept per control instance.
    /// </summary>
    public class MessageEventTopic : CompositeEvent<MessageEventArgs>
    {
    }

    /// <summary>
    /// A message for the user.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        /// <summary>Creates the event data.</summary>
        public MessageEventArgs(string val)
        {
            Message = val;
        }

        /// <summary>The message.</summary>
        public string Message { get; private set; }
    }

    /// <summary>
    /// Warnings and notes for the user, on the host's global topic.
    /// </summary>
    public class MessageEvent : CompositeEvent<string>
    {
    }

    /// <summary>
    /// A reconfiguration started or is done. The topic is kept per control instance.
    /// </summary>
    public class ReconfigEventTopic : CompositeEvent<ReconfigEventArgs>
    {
    }

    /// <summary>
    /// A reconfiguration event: 0 started, 1 done.
    /// </summary>
    public class ReconfigEventArgs : EventArgs
    {
        /// <summary>Creates the event data.</summary>
        public ReconfigEventArgs(int iEvent, int debugPort, bool treesChanged)
        {
            this.iEvent = iEvent;
            iDebugPort = debugPort;
            TreesChanged = treesChanged;
        }

        /// <summary>The event: 0 started, 1 done.</summary>
        public int iEvent { get; private set; }

        /// <summary>The debug port number when one port is concerned, else -1.</summary>
        public int iDebugPort { get; private set; }

        /// <summary>Whether the device trees changed.</summary>
        public bool TreesChanged { get; private set; }
    }
}

namespace Intel.DAL.Services.CommandsLibrary.Common.Event
{
    // Imported by DalControl.8.cs; the event types live in ...Common, which every user of them
    // imports.
}

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    /// <summary>
    /// An error message from the host. It sits in this namespace because DalControl.10.cs, which
    /// also imports System.IO, must not see two ErrorEventArgs.
    /// </summary>
    public class ErrorEventArgs : EventArgs
    {
        /// <summary>Creates the event data.</summary>
        public ErrorEventArgs(string msg)
        {
            Message = msg;
        }

        /// <summary>The error message.</summary>
        public string Message { get; private set; }
    }
}
