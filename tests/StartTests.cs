/*
 * Checks what a Library offers once started: its command sets and register definitions, the
 * device, thread and port listings from the simulated topology, device lookup by ID under
 * concurrency, the global context, domain selection, and packing values into BitData. Each test
 * builds and disposes its own Library. Listings are compared as the text Run returns, or as lines
 * joined with \n by RunLines.
 */
using System;
using System.Linq;
using System.Threading;

using Intel.DAL.Services.CommandsLibrary;
using Intel.DAL.Services.TargetTopology;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Start-up, device lists, domains and bit packing (J2.1, J2.2, J2.3, J2.9).
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void StartHandsOutCommandSetsAndStops()
        {
            using (Library library = new Library())
            {
                Assert.IsAssignableFrom<IGeneralCommands>(library.Control.CommandSets.GetGeneralCommands());
                Assert.IsAssignableFrom<IExecutionCommands>(library.Control.CommandSets.GetExecutionCommands());
                Assert.Contains("eflags", library.Control.RegisterDefinitions.Select(d => d.Name));
                // Start-up prints output that mentions coregroupsactive, and it is looked for
                // anywhere in Printed.
                Assert.Contains(library.Printed, p => p.Contains("coregroupsactive"));
            }
        }

        [Fact]
        public void DevicesThreadsAndPortsAreListedAndFound()
        {
            using (Library library = new Library())
            {
                Assert.Equal("T0\nT1\nT2\nT3", library.RunLines("control GetThreads"));
                Assert.Equal("UC0", library.Run("control GetUncores"));
                Assert.Equal("DebugPort1", library.Run("control GetDebugPortForDevice T2"));
                // ID 3 maps to T2. ID 5 maps to UC0, as the concurrent lookup test also expects.
                Assert.Equal("T2", library.Run("control GetDeviceNodeForID 3"));
                Assert.Equal("CG0", library.Run("control GetCoreGroups"));
                // The procid 4294967295 is uint.MaxValue.
                Assert.Contains("did=5, procid=4294967295, alias=UC0, bustype=JTAG", library.Run("control GetDevices"));
                // An unknown name gives a null result, printed as (null), not an error.
                Assert.Equal("(null)", library.Run("control GetThread T9"));
            }
        }

        [Fact]
        public void DeviceNodeIsFoundByIdFromTwoThreadsAtOnce()
        {
            using (Library library = new Library())
            {
                IServiceTargetTopology topology = library.Control.ServiceBroker.GetService<IServiceTargetTopology>();
                // Each reconfiguration drops the ID map, so the two lookups race to build it again.
                for (int i = 0; i < 200; i++)
                {
                    topology.Autoconfig();
                    // The two-party Barrier releases both threads together so their lookups
                    // overlap. Each result goes into its own array slot, and Join ensures the
                    // other thread has finished writing its slot before the assert.
                    Barrier start = new Barrier(2);
                    LNode[] found = new LNode[2];
                    Thread other = new Thread(() => { start.SignalAndWait(); found[1] = library.Control.GetDeviceNodeForID(5); });
                    other.Start();
                    start.SignalAndWait();
                    found[0] = library.Control.GetDeviceNodeForID(5);
                    other.Join();
                    // Both lookups must find UC0 in every one of the 200 rounds.
                    Assert.Equal("UC0 UC0", found[0] + " " + found[1]);
                }
            }
        }

        [Fact]
        public void GlobalContextHoldsTheActiveCoreGroupWithDefaultSettings()
        {
            using (Library library = new Library())
            {
                // The global context holds four threads and cores C0 and C1. Disabling thread 1 of
                // core 1 leaves 3 enabled threads.
                Assert.Equal(4, library.Control.GetGlobalContextThreads().Length);
                Assert.Equal("C0\nC1", library.RunLines("control GetGlobalContextCores"));
                library.Target.Cores[1].Threads[1].Enabled = false;
                Assert.Equal(3, library.Control.GetGlobalContextEnabledThreads().Length);
            }
        }

        [Fact]
        public void CurrentDomainIsSelectedByName()
        {
            using (Library library = new Library())
            {
                Assert.Equal("D0", library.Run("control GetCurrentDomain"));
                // Selecting D0, which is already current, returns False. An unknown domain name is
                // an error.
                Assert.Equal("False", library.Run("control SetCurrentDomain D0"));
                Assert.Equal("error: Domain 'D9' does not exist.", library.Run("control SetCurrentDomain D9"));
            }
        }

        [Fact]
        public void ValuesArePackedIntoBitDataLowElementFirst()
        {
            using (Library library = new Library())
            {
                // Elements are packed low first: 0x01 fills the low byte and 0x0203 the next two,
                // giving 0x020301.
                Assert.Equal("0x020301", library.Run("control ArrayToBitData 0x01,0x0203"));
                // A leading 32 sets the width, so 0x01 is padded with zeros to 0x00000001.
                Assert.Equal("0x00000001", library.Run("control ArrayToBitData 32 0x01"));
                // A non-numeric element is refused, and the error names its index and type.
                Assert.Equal("error: Unsupported data type at index 0: System.String", library.Run("control ArrayToBitData text"));
            }
        }
    }
}
