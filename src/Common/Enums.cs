using System;

namespace Intel.DAL.Services.CommandsLibrary.Common
{
    /// <summary>
    /// The kind of control behind the commands library.
    /// </summary>
    public enum ControlType
    {
        /// <summary>The DAL control, driving the target through the probe.</summary>
        DalControl,
        /// <summary>A software-debug control.</summary>
        SoftwareDebug,
    }

    /// <summary>
    /// What a run-until stops at, at or after its address.
    /// </summary>
    public enum GoTilType
    {
        /// <summary>Executing the address.</summary>
        ANY,
        /// <summary>A branch.</summary>
        BRANCH,
        /// <summary>A call.</summary>
        CALL,
        /// <summary>A return.</summary>
        RET,
        /// <summary>An interrupt return.</summary>
        IRET,
    }

    /// <summary>
    /// The kinds of step.
    /// </summary>
    public enum StepType
    {
        /// <summary>One instruction.</summary>
        ISTEP,
        /// <summary>Up to the next branch.</summary>
        BSTEP,
        /// <summary>Out of the current procedure.</summary>
        STEPOUT,
        /// <summary>Over a call.</summary>
        STEPOVER,
    }

    /// <summary>
    /// Execution trace features (the etrace control variable); the values are the bits users type.
    /// </summary>
    [Flags]
    public enum TraceType
    {
        /// <summary>No trace.</summary>
        Off = 0,
        /// <summary>Branch trace messages.</summary>
        EnableBTM = 1,
        /// <summary>Last branch records.</summary>
        EnableLBR = 2,
        /// <summary>Last exception records.</summary>
        EnableLER = 4,
        /// <summary>Branch target buffer.</summary>
        EnableBTB = 8,
        /// <summary>RCT trace.</summary>
        EnableRCT = 16,
        /// <summary>Branch trace store.</summary>
        EnableBTS = 32,
    }

    /// <summary>
    /// Events a wait can wait for; a wait may ask for several.
    /// </summary>
    [Flags]
    public enum EventType
    {
        /// <summary>The target threads halt.</summary>
        TARGET = 1,
        /// <summary>A halt seen through the TAPs (waited for like TARGET).</summary>
        TAP = 2,
        /// <summary>Target power is lost.</summary>
        ePowerLoss = 4,
        /// <summary>Target power is restored.</summary>
        ePowerRestore = 8,
        /// <summary>The base clock is lost.</summary>
        eBCLKLoss = 16,
        /// <summary>The base clock is restored.</summary>
        eBCLKRestore = 32,
        /// <summary>A reconfiguration starts.</summary>
        eReconfigStart = 64,
        /// <summary>A reconfiguration is done.</summary>
        eReconfigDone = 128,
    }

    /// <summary>
    /// The OBS pins of a debug port: for each group A to D, two function pins and four data pins.
    /// </summary>
    [Flags]
    public enum OBSPins
    {
        /// <summary>No pin.</summary>
        None = 0,
        /// <summary>Function pin 0 of group A.</summary>
        ObsFNA0 = 1 << 0,
        /// <summary>Function pin 1 of group A.</summary>
        ObsFNA1 = 1 << 1,
        /// <summary>Data pin 0 of group A.</summary>
        ObsDataA0 = 1 << 2,
        /// <summary>Data pin 1 of group A.</summary>
        ObsDataA1 = 1 << 3,
        /// <summary>Data pin 2 of group A.</summary>
        ObsDataA2 = 1 << 4,
        /// <summary>Data pin 3 of group A.</summary>
        ObsDataA3 = 1 << 5,
        /// <summary>Function pin 0 of group B.</summary>
        ObsFNB0 = 1 << 6,
        /// <summary>Function pin 1 of group B.</summary>
        ObsFNB1 = 1 << 7,
        /// <summary>Data pin 0 of group B.</summary>
        ObsDataB0 = 1 << 8,
        /// <summary>Data pin 1 of group B.</summary>
        ObsDataB1 = 1 << 9,
        /// <summary>Data pin 2 of group B.</summary>
        ObsDataB2 = 1 << 10,
        /// <summary>Data pin 3 of group B.</summary>
        ObsDataB3 = 1 << 11,
        /// <summary>Function pin 0 of group C.</summary>
        ObsFNC0 = 1 << 12,
        /// <summary>Function pin 1 of group C.</summary>
        ObsFNC1 = 1 << 13,
        /// <summary>Data pin 0 of group C.</summary>
        ObsDataC0 = 1 << 14,
        /// <summary>Data pin 1 of group C.</summary>
        ObsDataC1 = 1 << 15,
        /// <summary>Data pin 2 of group C.</summary>
        ObsDataC2 = 1 << 16,
        /// <summary>Data pin 3 of group C.</summary>
        ObsDataC3 = 1 << 17,
        /// <summary>Function pin 0 of group D.</summary>
        ObsFND0 = 1 << 18,
        /// <summary>Function pin 1 of group D.</summary>
        ObsFND1 = 1 << 19,
        /// <summary>Data pin 0 of group D.</summary>
        ObsDataD0 = 1 << 20,
        /// <summary>Data pin 1 of group D.</summary>
        ObsDataD1 = 1 << 21,
        /// <summary>Data pin 2 of group D.</summary>
        ObsDataD2 = 1 << 22,
        /// <summary>Data pin 3 of group D.</summary>
        ObsDataD3 = 1 << 23,
    }

    /// <summary>
    /// How to drive a pin.
    /// </summary>
    public enum PinOperation
    {
        /// <summary>Drive it high.</summary>
        DriveHigh,
        /// <summary>Drive it low.</summary>
        DriveLow,
        /// <summary>Release it (high impedance).</summary>
        DriveHighZ,
    }
}
