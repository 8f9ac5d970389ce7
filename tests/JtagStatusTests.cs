/*
 * Covers JTAG-level queries and controls: IDCODE scans per TAP, pin levels, forced power-good and
 * reset lines, per-port polling, target and TAP resets, power-good pulses with their hardware
 * events, thread status, hook pins and cache invalidation. Each test builds a fresh Library and
 * drives it with typed commands, comparing the returned strings. A few tests reach into
 * library.Target or library.Control to add a TAP or subscribe to events. Several tests change a
 * setting and read it back through a second command form, port-qualified or portless, to show that
 * both reach the same stored value.
 */
using System;
using System.Collections.Generic;

using Intel.DAL.Services.CommandsLibrary.Common;
using Simulation;
using Xunit;

namespace Tests
{
    /// <summary>
    /// JTAG identity, pins, polling, reset, power, status, hooks and cache (J3.12-J3.18, J4.6, J4.7).
    /// </summary>
    public class JtagStatusTests
    {
        [Fact]
        public void IdcodesAreScannedFromEachTapOfTheChain()
        {
            using (Library library = new Library())
            {
                // The added TAP at index 3 has no IDCODE, so the reset listing shows "<no idcode>"
                // for it and the count becomes 4.
                library.Target.Taps.Add(new SimTap(library.Target, 3, "TAP_X", 4, null));
                // T2 returns the IDCODE listed for device 1 and UC0 the one for device 2. Tapport
                // confirms that T2's TAP is index 1.
                Assert.Equal("0x0a0b1013", library.Run("general Idcode T2"));
                Assert.Equal("0x0c0d0013", library.Run("general Idcode UC0"));
                Assert.Equal("Device 0 = 0a0b0013\nDevice 1 = 0a0b1013\nDevice 2 = 0c0d0013\nDevice 3 = <no idcode>\n", library.Run("general Tapresetidcodes"));
                Assert.Equal("4", library.Run("general Tapresetidcodescount"));
                Assert.Equal("1", library.Run("general Tapport T2"));
            }
        }

        [Fact]
        public void PinsShowTheLevelsTheProbeReports()
        {
            using (Library library = new Library())
            {
                // Each pin name is padded to a common width, so the exact spacing is part of what
                // is checked.
                string pins = library.Run("general Pins T0");
                Assert.Contains("PwrGood = [] 0x1", pins);
                Assert.Contains("Reset   = [] 0x0", pins);
                Assert.Contains("PRDY    = [] 0x1", pins);
            }
        }

        [Fact]
        public void ForcedPowerGoodAndResetPinsReadBackAndBlockThePulse()
        {
            using (Library library = new Library())
            {
                // With reset detection ignored, the Reset pin reads 0x1. With power-good ignored,
                // Pulsepwrgood is refused with its own message.
                library.Run("general Ignoreresetdetection DebugPort1 true");
                library.Run("general Ignorepowergood DebugPort1 true");
                Assert.Equal("True", library.Run("general Ignoreresetdetection DebugPort1"));
                Assert.Contains("Reset   = [] 0x1", library.Run("general Pins T0"));
                Assert.Equal("error: Unable to perform pulsepwrgood command while ignorepowergood is set", library.Run("general Pulsepwrgood"));
                library.Run("general Ignorepowergood DebugPort1 false");
                // Clearing the setting a second time still answers "ok", and the getter form then
                // returns the stored False.
                Assert.Equal("ok", library.Run("general Ignorepowergood DebugPort1 false"));
                Assert.Equal("False", library.Run("general Ignorepowergood DebugPort1"));
            }
        }

        [Fact]
        public void PollingIsKeptPerDebugPort()
        {
            using (Library library = new Library())
            {
                // Polling starts True. The portless query follows DebugPort1, and a portless set
                // is seen again on DebugPort1.
                Assert.Equal("True", library.Run("general Polling"));
                library.Run("general Polling DebugPort1 false");
                Assert.Equal("False", library.Run("general Polling"));
                library.Run("general Polling true");
                Assert.Equal("True", library.Run("general Polling DebugPort1"));
            }
        }

        [Fact]
        public void ResetPutsThreadsAndTapsBackToTheirResetState()
        {
            using (Library library = new Library())
            {
                // The eax value written before the reset must be gone afterwards. The thread runs
                // after "Reset target", so it is halted before eax is read.
                library.Run("general Bits T0 eax 0 32 0x1234");
                Assert.Equal("ok", library.Run("general Reset target"));
                Assert.Contains("Processor      : Running", library.Run("general Status T0"));
                library.Run("execution HaltAll");
                Assert.Equal("0x00000000", library.Run("general Bits T0 eax 0 32"));
                // After Irscan loads 0x10, "Reset tap" makes a 32-bit DR scan return T0's IDCODE
                // 0x0a0b0013 again, since the JTAG test-logic reset selects the IDCODE register.
                library.Run("scan Irscan T0 0x10");
                Assert.Equal("ok", library.Run("general Reset tap"));
                Assert.Equal("0x0a0b0013", library.Run("scan Drscan T0 32"));
                // An option outside those accepted is refused, with its name in quotes.
                Assert.Equal("error: 'bogus' is not a recognized option for reset.", library.Run("general Reset bogus"));
            }
        }

        [Fact]
        public void PulsepwrgoodReturnsOncePowerIsBack()
        {
            using (Library library = new Library())
            {
                List<int> events = new List<int>();
                // Events of HardwareEventTopic for this control are collected in order of arrival,
                // so the assert expects exactly 2 then 3 from the one pulse.
                library.Control.EventBroker.GetEventByDiscriminatorInstance<HardwareEventTopic, ICmdLibControl>(library.Control).Subscribe(e => events.Add(e.iEvent));
                library.Run("general Bits T0 eax 0 32 0x1234");
                // The pulse returns only once power is back. The PwrGood pin reading 0x1 and the
                // cleared eax then confirm this.
                Assert.Equal("ok", library.Run("general Pulsepwrgood"));
                Assert.Equal(new[] { 2, 3 }, events);
                Assert.Contains("PwrGood = [] 0x1", library.Run("general Pins T0"));
                library.Run("execution HaltAll");
                Assert.Equal("0x00000000", library.Run("general Bits T0 eax 0 32"));
            }
        }

        [Fact]
        public void PulsepwrgoodGivesItsTimeoutWhenPowerStaysOn()
        {
            using (Library library = new Library())
            {
                // Power never drops during this call, so the command ends in its timeout error
                // naming hardware ID 0x00000001.
                Assert.Equal("error: ERROR! Timed out waiting for power loss (hardware ID: 0x00000001)", library.Run("general Pulsepwrgood DebugPort1 50 null null 5"));
            }
        }

        [Fact]
        public void StatusGivesEachThreadsRunStateAndMode()
        {
            using (Library library = new Library())
            {
                // Setting bit 0 of T1's cr0, the PE bit, puts T1 in protected mode, while T0 keeps
                // the reset mode Real.
                library.Run("general Bits T1 cr0 0 1 1");
                string status = library.Run("general Status");
                Assert.Contains("Status for       : T0\n  Processor      : Halted\n  Processor mode : Real\n", status);
                Assert.Contains("Status for       : T1\n  Processor      : Halted\n  Processor mode : ProtectedModeProtected", status);
                // T3 appears as well, so Status without a thread lists threads beyond the two
                // whose text is asserted.
                Assert.Contains("Status for       : T3", status);
            }
        }

        [Fact]
        public void HookSettingsReadBack()
        {
            using (Library library = new Library())
            {
                // A held hook stays held through a Pulsehook call. The portless Holdhook then
                // releases the hook that DebugPort1 reports.
                library.Run("hooks Holdhook DebugPort1 3 true");
                Assert.Equal("True", library.Run("hooks Hookstatus DebugPort1 3"));
                library.Run("hooks Pulsehook DebugPort1 3 false 10");
                Assert.Equal("True", library.Run("hooks Hookstatus DebugPort1 3"));
                library.Run("hooks Holdhook 3 false");
                Assert.Equal("False", library.Run("hooks Hookstatus DebugPort1 3"));
            }
        }

        [Fact]
        public void CacheInvalidateDropsOrWritesBackTheCoresWrites()
        {
            using (Library library = new Library())
            {
                // Wbinvd writes 0x11223344 back. T2 then sees the later 0x55667788 until Invd on
                // T0 drops it, which leaves the written-back value.
                library.Run("general Mem T0 0x1000P 4 0x11223344");
                library.Run("cache Wbinvd T0");
                library.Run("general Mem T0 0x1000P 4 0x55667788");
                Assert.Equal("0x55667788", library.Run("general Mem T2 0x1000P 4"));
                library.Run("cache Invd T0");
                Assert.Equal("0x11223344", library.Run("general Mem T2 0x1000P 4"));
            }
        }
    }
}
