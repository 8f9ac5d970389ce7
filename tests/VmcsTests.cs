/*
 * Checks the VMX information, VMCS pointer and VMCS field commands and debug-port calibration
 * against the simulated target. Tests change target state directly through library.Target, such as
 * VMX mode, halted flags or pins, and then run commands. Results come back as fixed-width hex, and
 * VMCS reads and writes report an error code that is zero on success. Calibration runs on its own
 * task so that a hang shows up as a timeout.
 */
using System;
using System.Threading.Tasks;

using Simulation;
using Xunit;

namespace Tests
{
    /// <summary>
    /// VMX information, VMCS pointers and fields, debug-port calibration (J6.7, J6.8, J6.9, J6.10).
    /// </summary>
    public class VmcsTests
    {
        [Fact]
        public void VmxInfoGivesTheModeAndDecodesVmxBasic()
        {
            using (Library library = new Library())
            {
                // T0 starts with vmxmode 0 and T3 with 1. After entering non-root mode with a VMCS
                // at 0x5000, T0 reports 3.
                Assert.Equal("0x00000000", library.Run("vmcs Vmcsinfo T0 vmxmode"));
                Assert.Equal("0x00000001", library.Run("vmcs Vmcsinfo T3 vmxmode"));
                library.Target.Cores[0].Threads[0].EnterVmx(SimVmxMode.NonRoot, 0x5000);
                Assert.Equal("0x00000003", library.Run("vmcs Vmcsinfo T0 vmxmode"));
                Assert.Equal("0x00000004", library.Run("vmcs Vmcsinfo T0 vmcsrevision"));
                Assert.Equal("0x0400", library.Run("vmcs Vmcsinfo T0 vmcssize"));
                // VmcsinfoAll puts the thread name in brackets before each thread's value.
                Assert.Contains("[T3] 0x00000004", library.Run("vmcs VmcsinfoAll vmcsrevision"));
                // An unknown parameter name is refused and named in the error.
                Assert.Equal("error: Unsupported parameter in vmcsinfo: size", library.Run("vmcs Vmcsinfo T0 size"));
            }
        }

        [Fact]
        public void VmcsPointersAreReadAndUpdated()
        {
            using (Library library = new Library())
            {
                // T3's working pointer starts at 0x5000 and its current pointer has all bits set.
                // Passing a value writes the pointer, and the next read returns it.
                Assert.Equal("0x0000000000005000", library.Run("vmcs Vmcsptr T3 wptr"));
                Assert.Equal("0xffffffffffffffff", library.Run("vmcs Vmcsptr T3 cptr"));
                Assert.Equal("ok", library.Run("vmcs Vmcsptr T3 wptr 0x6000"));
                Assert.Equal("0x0000000000006000", library.Run("vmcs Vmcsptr T3 wptr"));
            }
        }

        [Fact]
        public void VmcsFieldWrittenReadsBackAtItsWidth()
        {
            using (Library library = new Library())
            {
                // 0x123456789 is wider than field 0x4002: the read gives 0x23456789, its low 32
                // bits.
                Assert.Equal("error = 0x00000000", library.Run("vmcs Vmcswrite T3 0x4002 0x123456789"));
                // A comma list writes several fields and gives one error line per field.
                Assert.Equal("error = 0x00000000\n0x00000000", library.RunLines("vmcs Vmcswrite T3 0x6820,0x0800 0x2,0x10"));
                Assert.Equal("data = 0x23456789\nerror = 0x00000000", library.RunLines("vmcs Vmcsread T3 0x4002"));
                // Each field reads at its own width: 0x6820 as 16 hex digits and 0x0800 as 4.
                Assert.StartsWith("data = 0x0000000000000002\n0x0010", library.RunLines("vmcs Vmcsread T3 0x6820,0x0800"));
            }
        }

        [Fact]
        public void VmcsErrorsComeBackAsCodes()
        {
            using (Library library = new Library())
            {
                // T0 is not in VMX mode, so the read gives zero data and error 0x1fe3. The write
                // to 0x8002 gives 0x1fe1. Once core 1's thread 1 is no longer halted, a valid
                // write to T3 gives 0x1fe2.
                Assert.Equal("data = 0x0000000000000000\nerror = 0x00001fe3", library.RunLines("vmcs Vmcsread T0 0x4002"));
                Assert.Equal("error = 0x00001fe1", library.Run("vmcs Vmcswrite T3 0x8002 0x1"));
                library.Target.Cores[1].Threads[1].Halted = false;
                Assert.Equal("error = 0x00001fe2", library.Run("vmcs Vmcswrite T3 0x4002 0x1"));
            }
        }

        [Fact]
        public void CalibrationReportsItsStatus()
        {
            using (Library library = new Library())
            {
                // The port type is matched regardless of case. With PwrGood low, calibration
                // returns False and prints the reason.
                Assert.Equal("True", library.Run("trace Calibrate T0 jtag"));
                library.Target.DebugPort.Pins["PwrGood"] = false;
                Assert.Equal("False", library.Run("trace Calibrate T0 JTAG"));
                Assert.Contains(library.Printed, p => p.Contains("Calibration Error: Target power is off."));
                // An unknown port type is refused, and the error lists the accepted ones.
                Assert.Equal("error: Unknown port type passed: usb expected: obs, jtag, i2c", library.Run("trace Calibrate T0 usb"));
            }
        }

        [Fact]
        public void CalibrationMakingNoProgressIsStopped()
        {
            using (Library library = new Library())
            {
                // The device hangs at 0%: after 30 polls of 1 s without progress the run is stopped.
                library.Target.DebugPort.Calibration("eDebugPortInterfaceJtagTck", true).Hangs = true;
                // Run on a task so that a hang fails the test after 40 s instead of blocking it.
                // That leaves room above the 30 polls of 1 s.
                Task<string> calibrate = Task.Run(() => library.Run("trace Calibrate T0 jtag"));
                Assert.True(calibrate.Wait(TimeSpan.FromSeconds(40)), "Calibrate did not return");
                Assert.Equal("False", calibrate.Result);
                // A stopped run returns False and prints that it was stopped.
                Assert.Contains(library.Printed, p => p.Contains("Calibration has been stopped"));
            }
        }
    }
}
