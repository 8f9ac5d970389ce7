/*
 * Checks the debug-port side of the simulated target through typed commands: I2C scans, the
 * device-to-port mapping, OBS pin drive, transport enable and disconnect, PMode, CRB register-bus
 * reads and writes, and enclave debug access. Each test starts a fresh Library, so no state
 * carries from one test to the next. Most steps compare the command's returned string exactly,
 * including the "error: " prefix of refused commands. The enclave tests first build page tables
 * and structures in simulated memory, because the se commands answer from what lies there.
 */
using System;
using System.Linq;

using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.Job;
using Simulation;
using Xunit;

namespace Tests
{
    /// <summary>
    /// I2C, debug ports, OBS pins, transport, PMode, register buses and enclave debug (J5.5, J5.9-J5.16).
    /// </summary>
    public class DebugPortTests
    {
        [Fact]
        public void I2cWriteIsReadBackFromThePointer()
        {
            using (Library library = new Library())
            {
                // The first scan asks for zero bits back, so it returns "(null)". The second, sent
                // with 0x10 and 16 bits, gets 0xaabb, the upper bytes of the first scan's data.
                Assert.Equal("(null)", library.Run("scan I2Cscan 0 0x50 0xaabb10 0 False"));
                Assert.Equal("0xaabb", library.Run("scan I2Cscan 0 0x50 0x10 16 False"));
            }
        }

        [Fact]
        public void DebugPortOfADeviceIsItsIndex()
        {
            using (Library library = new Library())
            {
                // T2 sits on debug port 0.
                Assert.Equal("0", library.Run("debugport Debugport T2"));
            }
        }

        [Fact]
        public void ObsPinsAreDrivenAndAnEmptyPinSetIsRefused()
        {
            using (Library library = new Library())
            {
                // ObsFNA0 and ObsDataD3 are set together by the '|' list, then only ObsFNA0 is
                // pulled low. So the two pins read 0 and 1, and a pin that was never driven has no
                // hook output at all.
                Assert.Equal("ok", library.Run("debugport Drive_obs DriveHigh DebugPort1 ObsFNA0|ObsDataD3"));
                Assert.Equal("ok", library.Run("debugport Drive_obs DriveLow DebugPort1 ObsFNA0"));
                Assert.Equal(0u, library.Target.DebugPort.HookOutput("ObsFNA0").ToUInt32());
                Assert.Equal(1u, library.Target.DebugPort.HookOutput("ObsDataD3").ToUInt32());
                Assert.Null(library.Target.DebugPort.HookOutput("ObsFNA1"));
                // "None" names no known pin, so the command returns an error instead of "ok".
                Assert.Equal("error: No recognized pins found in 'None'", library.Run("debugport Drive_obs DriveHigh DebugPort1 None"));
            }
        }

        [Fact]
        public void TransportRefusesScansUntilEnabled()
        {
            using (Library library = new Library())
            {
                // While the transport is disabled, the I2C scan fails with the port's error, and
                // after enable the same 8-bit read returns 0x00. Disconnect is checked through a
                // CRB read, whose message only has to contain "disconnected".
                library.Run("debugport TransportDisable DebugPort1");
                Assert.Equal("error: The transport of debug port 1 is disabled", library.Run("scan I2Cscan 0 0x50 0x00 8 False"));
                library.Run("debugport TransportEnable DebugPort1");
                Assert.Equal("0x00", library.Run("scan I2Cscan 0 0x50 0x00 8 False"));
                library.Run("debugport TransportDisconnect DebugPort1");
                Assert.Contains("disconnected", library.Run("crb ReadRegBus UC0 crb portid,offset 1,2"));
            }
        }

        [Fact]
        public void PModeIsThePowerStateOfTheLastChange()
        {
            using (Library library = new Library())
            {
                // Before any power change the value is 0x00, and after PowerOff on the target's
                // debug port it reads 0x05.
                Assert.Equal("0x00", library.Run("debugport GetLastPModeValue DebugPort1"));
                library.Target.DebugPort.PowerOff();
                Assert.Equal("0x05", library.Run("debugport GetLastPModeValue DebugPort1"));
            }
        }

        [Fact]
        public void CrbWriteIsReadBackAndAnUnknownBusIsRefused()
        {
            using (Library library = new Library())
            {
                // The read adds a bar field of 0 to the same port 0x4 and offset 0x10 and still
                // gets the written 0x1234. C0 at the same address reads zero, so each device keeps
                // its own bus contents. C1 refuses the sideband function.
                Assert.Equal("ok", library.Run("crb WriteRegBus C1 crb portid,offset 0x4,0x10 0x1234"));
                Assert.Equal("0x0000000000001234", library.Run("crb ReadRegBus C1 crb portid,offset,bar 0x4,0x10,0"));
                Assert.Equal("0x0000000000000000", library.Run("crb ReadRegBus C0 crb portid,offset 0x4,0x10"));
                Assert.Equal("error: The device 'C1' does not support this command.", library.Run("crb ReadRegBus C1 sideband portid 1"));
            }
        }

        [Fact]
        public void EnclaveDebugWriteAtALinearAddressIsReadBackFromItsPage()
        {
            using (Library library = new Library())
            {
                // The page walk for linear 0x70001000 starts at the directory at cr3 0x3000.
                // Directory index 0x70001000 >> 22 = 0x1C0, at 0x3000 + 0x700 = 0x3700, holds
                // 0x4001, a present table at 0x4000. Table index (0x70001000 >> 12) & 0x3FF = 1,
                // at 0x4004, holds 0x12001, a present page at 0x12000. So linear 0x70001008 lands
                // at physical 0x12008, inside the enclave page set by SetEnclaveDebug.
                library.Target.SetEnclaveDebug(0x12000);
                SimThread thread = library.Target.Threads.First();
                library.Target.Memory.Write(0x3000 + (0x70001000 >> 22) * 4, BitConverter.GetBytes(0x4001));
                library.Target.Memory.Write(0x4000 + ((0x70001000 >> 12) & 0x3FF) * 4, BitConverter.GetBytes(0x12001));
                thread.Registers["cr3"] = new BitData(32, 0x3000);
                // cr0 0x80000011 sets PG and PE, which turns paging on so the walk above is used.
                thread.Registers["cr0"] = new BitData(32, 0x80000011);
                Assert.Equal("ok", library.Run("se edbgwrite T0 0x70001008 0x1122334455667788"));
                Assert.Equal("0x1122334455667788", library.Run("se edbgread T0 0x70001008L"));
                // The value read back through physical 0x12008 shows the write went through the
                // translation; BitConverter reads it little-endian.
                Assert.Equal(0x1122334455667788ul, BitConverter.ToUInt64(library.Target.Memory.Read(0x12008, 8), 0));
            }
        }

        [Fact]
        public void EnclaveStructuresAreDecodedFromMemory()
        {
            using (Library library = new Library())
            {
                // The address is 0x14000 - 184 + 136 = 0x13FD0. The 8-byte value stored there is
                // the one get_SSA of the frame at 0x13000 is expected to report as RIP.
                library.Target.Memory.Write(0x14000 - 184 + 17 * 8, BitConverter.GetBytes(0x70001234ul));
                Assert.Contains("SIZE = 0x0000000000003000", library.Run("se get_SECS T0 0x12000P"));
                Assert.Contains("PT = 0x02", library.Run("se get_EPCM T0 0x12000P"));
                Assert.Contains("OSSA = 0x0000000000002000", library.Run("se get_TCS T0 0x11000P"));
                Assert.Contains("RIP = 0x0000000070001234", library.Run("se get_SSA T0 0x13000P"));
                // The get_EPCM command leaves behind a job whose name is built from the structure,
                // the address and the thread.
                JobService jobs = (JobService)library.Control.ServiceBroker.GetService<IJobService>();
                Assert.Contains("GetEPCM0x12000PJob_T0", jobs.JobNames);
            }
        }

        [Fact]
        public void DebugOptinOpensTheEnclaveToDebugReads()
        {
            using (Library library = new Library())
            {
                // Edbgread on the enclave at 0x12000 is refused until set_debugoptin marks it;
                // after that the same read returns zeros.
                Assert.Equal("error: The enclave of 0x12000 is not a debug enclave", library.Run("se edbgread T0 0x12000P"));
                Assert.Equal("ok", library.Run("se set_debugoptin T0 0x12000P"));
                Assert.Equal("0x0000000000000000", library.Run("se edbgread T0 0x12000P"));
            }
        }
    }
}
