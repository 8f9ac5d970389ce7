/*
 * Checks the configure and perfdiag commands by setting a value through one scope and reading it
 * back through another. A thread alias (T0), a debug port name (DebugPort1) and an uncore name
 * (UC0) all reach the same debug port's settings. Errors come back as text starting with "error:"
 * instead of throwing.
 */
using System;
using System.Linq;

using Xunit;

namespace Tests
{
    /// <summary>
    /// Configure commands and the performance report (J7.1 - J7.6).
    /// </summary>
    public class ConfigureTests
    {
        [Fact]
        public void AutoconfigPolicyIsSetPerPortAndUnknownOptionsAreRejected()
        {
            using (Library library = new Library())
            {
                // Options are separated by "|", and the read-back puts spaces around it. The raw
                // form, 0x00000006, is the mask of the two options.
                Assert.Equal("ok", library.Run("configure Autoconfig DebugPort1 power|resettarget"));
                Assert.Equal("power | resettarget", library.Run("configure Autoconfig DebugPort1"));
                Assert.Equal("0x00000006", library.Run("configure AutoconfigRaw DebugPort1"));
                // A list with an unknown option is refused whole, and the earlier setting is left
                // as it was.
                Assert.Equal("error: Unrecognized autoconfig option(s): bogus", library.Run("configure Autoconfig DebugPort1 power,bogus"));
                Assert.Equal("power | resettarget", library.Run("configure Autoconfig DebugPort1"));
            }
        }

        [Fact]
        public void AutoconfigWithoutPortSetsTheDefaults()
        {
            using (Library library = new Library())
            {
                // null in place of a port sets the default policy instead of one port's.
                Assert.Equal("ok", library.Run("configure Autoconfig null resettarget"));
                Assert.Equal("resettarget", library.Run("configure Autoconfig null"));
            }
        }

        [Fact]
        public void ForcereconfigRebuildsTheDevicesAndDefinedChainNamesThem()
        {
            using (Library library = new Library())
            {
                Assert.Equal("ok", library.Run("configure Forcereconfig"));
                // Forcereconfig prints a reconfig event with TreesChanged=True before the chain is
                // defined.
                Assert.Contains("reconfig event: iEvent=1, iDebugPort=0, TreesChanged=True", library.Printed);
                // Each entry is name:IR length:idcode, and the last argument, 1000, is a timeout.
                Assert.Equal("True", library.Run("configure DefineJtagChainContents JtagChain0 CoreA:8:0x0a0b0013,CoreB:8:0x0a0b1013,Uncore:8:0x0c0d0013 1000"));
                // The idcode is printed in decimal: 0x0a0b1013 is 168497171. CoreB is given alias
                // T2.
                Assert.Contains("name=CoreB, idcode=168497171, did=3, procid=2, alias=T2", library.Run("configure Devicelist"));
                // No step of the reconfig may have timed out.
                Assert.DoesNotContain(library.Printed, p => p.Contains("Timed out"));
            }
        }

        [Fact]
        public void PinsNotWiredAndJtagOnlyModeReadBack()
        {
            using (Library library = new Library())
            {
                // Set through thread T0 and read through DebugPort1, so both reach the same port.
                Assert.Equal("ok", library.Run("configure JtagOnlyMode T0 true"));
                Assert.Equal("True", library.Run("configure JtagOnlyMode DebugPort1"));
                Assert.Equal("ok", library.Run("configure PinsNotWired DebugPort1 PRDY|DBR"));
                // Pins are read back through UC0, in sorted order and comma-separated, whatever
                // order they were set in.
                Assert.Equal("DBR, PRDY", library.Run("configure PinsNotWired UC0"));
                string status = library.Run("configure JtagOnlyModeStatus DebugPort1");
                Assert.Contains("[JTAG Mode  ] Partially Modified", status);
                Assert.Contains("[Pin PRDY   ] Run control polling of TAPs every 100 milliseconds", status);
            }
        }

        [Fact]
        public void BreakDetectionPollingAndMemoryScanDelayReadBack()
        {
            using (Library library = new Library())
            {
                // Each setting is made on one scope and read on another (T1 against DebugPort1,
                // DebugPort1 against T3), so all of them belong to the port.
                library.Run("configure BreakDetectionMethod T1 tap");
                library.Run("configure PollingInterval DebugPort1 50");
                library.Run("configure MemoryScanDelay DebugPort1 7");
                library.Run("configure ForceMemoryScanDelay DebugPort1 true");
                Assert.Equal("Tap", library.Run("configure BreakDetectionMethod DebugPort1"));
                Assert.Equal("50", library.Run("configure PollingInterval T3"));
                Assert.Equal("7", library.Run("configure MemoryScanDelay T3"));
                Assert.Equal("True", library.Run("configure ForceMemoryScanDelay T3"));
            }
        }

        [Fact]
        public void InterestingDevicesAreKept()
        {
            using (Library library = new Library())
            {
                library.Run("configure InterestingDevices T0,T2");
                // Devices are set as a comma list and read back one per line.
                Assert.Equal("T0\nT2", library.RunLines("configure InterestingDevices"));
            }
        }

        [Fact]
        public void PerfReportGivesProcessAndHostFigures()
        {
            using (Library library = new Library())
            {
                // Report 0 gives the process bitness as pointer size times 8, and report 1 gives
                // the host's processor count.
                Assert.Contains("DAL Process Bitsize: " + (IntPtr.Size * 8), library.Run("perfdiag PerfReport 0"));
                Assert.Contains("Host Thread Count: " + Environment.ProcessorCount, library.Run("perfdiag PerfReport 1"));
                Assert.Equal("ok", library.Run("perfdiag PerfReport 4"));
            }
        }

        [Fact]
        public void PerfReportTimesMinscansOnTheSimulatedClock()
        {
            using (Library library = new Library())
            {
                // A 20 kHz TCK: a minscan of the 8-bit IR (2 TAPs in BYPASS) takes 29 clocks, 1.45 ms.
                library.Target.DebugPort.TclkRate = 20000;
                // This hardware ID, together with the low TCK rate, sets off the "(warning)" marks
                // checked below.
                library.Target.DebugPort.HardwareID = 0xDEADBEEF;
                string[] report = library.RunLines("perfdiag PerfReport 3").Split('\n');
                Assert.Equal("Target Connection: Stub (warning)", report[0]);
                Assert.Equal("JTAG TCLK Rate: 20kHz (warning)", report[2]);
                // Latency depends on the clock, so only its form and the warning are matched.
                Assert.Matches(@"^Minscan Write Latency: [0-9.]+ms \(warning\)$", report[3]);
            }
        }
    }
}
