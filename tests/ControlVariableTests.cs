/*
 * Checks control variables read and written through "control GetControlVariable",
 * "SetControlVariable" and "GetControlVariableFormatted" on a fresh Library. A variable set
 * without a thread applies to all four threads, and with a thread only to that one. Reading a
 * per-thread variable without a thread lists every thread as "[Tn] value" lines, while target-wide
 * variables give one value. The raw and formatted forms are compared to tie names such as use64 to
 * their stored numbers. Bad input and writes to read-only variables come back as "error:" text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Intel.DAL.Services.CommandsLibrary.Common;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Control variables got, set and formatted through the start (J1.1 to J1.21).
    /// </summary>
    public class ControlVariableTests
    {
        [Fact]
        public void DefinitionsAreSortedOncePerNameAndScope()
        {
            using (Library library = new Library())
            {
                ControlVariableDefinition[] definitions = library.Control.ControlVariableDefinitions;
                // There are 67 definitions, already in the order of their default comparer, and no
                // two share both name and scope.
                Assert.Equal(67, definitions.Length);
                Assert.Equal(definitions.OrderBy(d => d, Comparer<ControlVariableDefinition>.Default), definitions);
                Assert.Equal(67, definitions.Select(d => d.Name + "/" + d.Scope).Distinct().Count());
            }
        }

        [Fact]
        public void AsmModeIsKeptPerThread()
        {
            using (Library library = new Library())
            {
                // use32 is stored as 1 for every thread, and the later value 2 for T1 alone reads
                // back formatted as use64.
                library.Run("control SetControlVariable asmmode use32");
                library.Run("control SetControlVariable asmmode 2 T1");
                Assert.Equal("[T0] 1\n[T1] 2\n[T2] 1\n[T3] 1\n", library.RunLines("control GetControlVariable asmmode"));
                Assert.Equal("use64", library.Run("control GetControlVariableFormatted asmmode T1"));
            }
        }

        [Fact]
        public void EventBreakIsRequestedOnOneThread()
        {
            using (Library library = new Library())
            {
                // Setting debugprotect on T2 leaves the other threads at 0, and the value off
                // later clears it again.
                library.Run("control SetControlVariable debugprotect 1 T2");
                Assert.Equal("[T0] 0\n[T1] 0\n[T2] 1\n[T3] 0\n", library.RunLines("control GetControlVariable debugprotect"));
                Assert.Equal("True", library.Run("control GetControlVariableFormatted debugprotect T2"));
                library.Run("control SetControlVariable debugprotect off");
                Assert.Equal("0", library.Run("control GetControlVariable debugprotect T2"));
            }
        }

        [Fact]
        public void VmExitBreakKeepsItsMask()
        {
            using (Library library = new Library())
            {
                // The names given with "|" combine into mask 0x3, which is read back as a 64-bit
                // hex value per thread and formatted with " | ".
                library.Run("control SetControlVariable vmexitbreak softint|extint");
                Assert.Equal("softint | extint", library.Run("control GetControlVariableFormatted vmexitbreak T0"));
                Assert.StartsWith("[T0] 0x0000000000000003\n", library.RunLines("control GetControlVariable vmexitbreak"));
            }
        }

        [Fact]
        public void ResetInitAndInternalResetBreaksReadBackTheirAction()
        {
            using (Library library = new Library())
            {
                // The target-wide break is stored as 1 and restart on T2 as 2. Each line carries
                // the hardware ID, and the formatted initbreak keeps a trailing space.
                library.Run("control SetControlVariable resetbreak break");
                library.Run("control SetControlVariable resetbreak restart T2");
                library.Run("control SetControlVariable initbreak restart T2");
                library.Run("control SetControlVariable internalresetbreak break T1");
                Assert.Equal("[T0] 1 (hardware ID: 0x00000001)\n[T1] 1 (hardware ID: 0x00000001)\n[T2] 2 (hardware ID: 0x00000001)\n[T3] 1 (hardware ID: 0x00000001)\n",
                    library.RunLines("control GetControlVariable resetbreak"));
                Assert.Equal("[T2] restart ", library.Run("control GetControlVariableFormatted initbreak T2"));
                Assert.Equal("1", library.Run("control GetControlVariable internalresetbreak T1"));
            }
        }

        [Fact]
        public void BreakAllIsOffUntilSetGlobal()
        {
            using (Library library = new Library())
            {
                // breakall reads None until it is set to global, which stores 1.
                Assert.Equal("None", library.Run("control GetControlVariableFormatted breakall T0"));
                library.Run("control SetControlVariable breakall global");
                Assert.Equal("1", library.Run("control GetControlVariable breakall"));
                Assert.Equal("Global", library.Run("control GetControlVariableFormatted breakall T3"));
            }
        }

        [Fact]
        public void BreakManagerFlagsTakeOneValueOrOnePerThread()
        {
            using (Library library = new Library())
            {
                // One quoted value can give each thread its own line. Both 1 and on read as True,
                // and each per-thread line keeps a trailing space.
                library.Run(@"control SetControlVariable keepprobemoderedirectionset ""[T0] 1\n[T1] 0\n[T2] on\n[T3] off""");
                library.Run("control SetControlVariable stepintoexception true T1");
                Assert.Equal("[T0] True \n[T1] False \n[T2] True \n[T3] False \n", library.RunLines("control GetControlVariable keepprobemoderedirectionset"));
                // stepintoexception was set only on T1, so T0 stays False.
                Assert.Equal("True", library.Run("control GetControlVariable stepintoexception T1"));
                Assert.Equal("False", library.Run("control GetControlVariable stepintoexception T0"));
            }
        }

        [Fact]
        public void BreakStatusAndCauseTellTheLastHalt()
        {
            using (Library library = new Library())
            {
                library.Run("execution Go T0");
                library.Run("execution Halt T0");
                // After the Halt command, brkstatus is 10 (0x000a, Halt Command), and cause tells
                // the break with its address.
                Assert.Equal("10", library.Run("control GetControlVariable brkstatus T0"));
                Assert.StartsWith("Halt Command break at 0xF000:", library.Run("control GetControlVariable cause T0"));
                Assert.StartsWith("[T0] (0x000a) Halt Command", library.RunLines("control GetControlVariableFormatted brkstatus"));
            }
        }

        [Fact]
        public void RunStateComesFromTheThread()
        {
            using (Library library = new Library())
            {
                // A new target is halted, on one thread and on the whole core group alike.
                Assert.Equal("1", library.Run("control GetControlVariable ishalted T0"));
                Assert.Equal("1", library.Run("control GetControlVariable ishalted CG0"));
                library.Run("execution Go T1");
                Assert.Equal("1", library.Run("control GetControlVariable isrunning T1"));
                // Without a thread, ishalted is 0 once any thread, here T1, is running.
                Assert.Equal("0", library.Run("control GetControlVariable ishalted"));
                Assert.Equal("[T0] False\n[T1] True\n[T2] False\n[T3] False\n", library.RunLines("control GetControlVariableFormatted isrunning CG0"));
                Assert.Equal("1", library.Run("control GetControlVariable isenabled T1"));
            }
        }

        [Fact]
        public void PoweredOffThreadsAreNotStopped()
        {
            using (Library library = new Library())
            {
                library.Target.DebugPort.PowerOff();
                // With power off, no thread counts as stopped, and power reads False target-wide
                // and per group.
                Assert.Equal("0", library.Run("control GetControlVariable isstopped"));
                Assert.Equal("False", library.Run("control GetControlVariable targpower"));
                Assert.Equal("False", library.Run("control GetControlVariable targpower CG0"));
            }
        }

        [Fact]
        public void CipIsSetAndRead()
        {
            using (Library library = new Library())
            {
                // A new thread is at the reset address 0xF000:0xFFF0. A linear address set as cip
                // reads back with segment 0.
                Assert.Equal("0xF000:0xFFF0", library.Run("control GetControlVariable cip"));
                library.Run("control SetControlVariable cip 0x1000L T1");
                Assert.Equal("0x0:0x1000", library.Run("control GetControlVariable cip T1"));
            }
        }

        [Fact]
        public void MinStateLevelsAreKeptPerThread()
        {
            using (Library library = new Library())
            {
                library.Run("control SetControlVariable minstatelevelcurrent min T1");
                library.Run("control SetControlVariable minstatelevel max");
                library.Run("control SetControlVariable savestateondemand true");
                // T1 keeps the Level0 it was given, while T0 reads Level2. minstatelevel itself
                // reads back as the word max.
                Assert.Equal("[T1] Level0\n", library.RunLines("control GetControlVariable minstatelevelcurrent T1"));
                Assert.Equal("[T0] Level2\n", library.RunLines("control GetControlVariable minstatelevelcurrent T0"));
                Assert.Equal("[T2] max\n", library.RunLines("control GetControlVariable minstatelevel T2"));
                Assert.Equal("[T3] True\n", library.RunLines("control GetControlVariable savestateondemand T3"));
                // The minstates list gives each level with its number and the state it saves.
                Assert.Contains("Level1, 1, MSR", library.Run("control GetControlVariable minstates T0"));
            }
        }

        [Fact]
        public void ExecutionControlModesAreKept()
        {
            using (Library library = new Library())
            {
                library.Run("control SetControlVariable enterpmmethod core");
                library.Run("control SetControlVariable keepturbodisandfreezeiafrequserdefined true");
                Assert.Equal("core", library.Run("control GetControlVariableFormatted enterpmmethod T2"));
                Assert.Equal("True", library.Run("control GetControlVariable keepturbodisandfreezeiafrequserdefined"));
                // usemode is read only, and a new thread formats as use16.
                Assert.Equal("use16", library.Run("control GetControlVariableFormatted usemode T0"));
            }
        }

        [Fact]
        public void EtraceIsSetOnHaltedThreads()
        {
            using (Library library = new Library())
            {
                // btm+bts reads back as 33 on T0. The later lbr on T1 changes only that thread and
                // answers ok because the threads are halted.
                library.Run("control SetControlVariable etrace btm+bts");
                Assert.Equal("ok", library.Run("control SetControlVariable etrace lbr T1"));
                Assert.Equal("lbr", library.Run("control GetControlVariableFormatted etrace T1"));
                Assert.Equal("33", library.Run("control GetControlVariable etrace T0"));
            }
        }

        [Fact]
        public void GlobalPathIsSharedAndSourcePathIsPerThread()
        {
            using (Library library = new Library())
            {
                library.Run("control SetControlVariable globalpath /src/a;/src/b");
                library.Run("control SetControlVariable spath /src/c T1");
                Assert.Equal("/src/a;/src/b", library.Run("control GetControlVariable globalpath T3"));
                Assert.Equal("/src/c", library.Run("control GetControlVariable spath T1"));
                // spath is kept per thread, so reading it without a thread is an error, while
                // globalpath reads the same on any thread.
                Assert.Equal("error: The control variable spath operates on a thread", library.Run("control GetControlVariable spath"));
            }
        }

        [Fact]
        public void TopologyTunablesAreKept()
        {
            using (Library library = new Library())
            {
                // Tunables set without a thread read the same through T0 or target-wide.
                library.Run("control SetControlVariable halttimeout 1234");
                library.Run("control SetControlVariable resettaponhaltfailure on");
                Assert.Equal("1234", library.Run("control GetControlVariable halttimeout T0"));
                Assert.Equal("True", library.Run("control GetControlVariableFormatted resettaponhaltfailure"));
            }
        }

        [Fact]
        public void ReconfigSettingsAndStatus()
        {
            using (Library library = new Library())
            {
                library.Run("control SetControlVariable forcereconfigtimeout 5");
                Assert.Equal("5", library.Run("control GetControlVariable forcereconfigtimeout"));
                // After Forcereconfig, devicetreeindicator is 1 and no reconfig is in progress.
                // Waiting for the reconfig and for eReconfigDone both succeed.
                library.Run("configure Forcereconfig");
                Assert.Equal("1", library.Run("control GetControlVariable devicetreeindicator"));
                Assert.Equal("False", library.Run("control GetControlVariable reconfiginprogress"));
                Assert.Equal("True", library.Run("control WaitForReconfigToComplete 1000"));
                Assert.Equal("True", library.Run("general Wait eReconfigDone 1"));
            }
        }

        [Fact]
        public void ScanChainModesAreKept()
        {
            using (Library library = new Library())
            {
                library.Run("control SetControlVariable manualscans true");
                library.Run("control SetControlVariable shiftverify 1");
                Assert.Equal("True", library.Run("control GetControlVariable manualscans"));
                Assert.Equal("True", library.Run("control GetControlVariable shiftverify"));
                // These scan settings reach the simulated target too, which then defers its idle
                // state transitions.
                Assert.True(library.Target.DeferIdleStateTransitions);
            }
        }

        [Fact]
        public void InventoryIsCounted()
        {
            using (Library library = new Library())
            {
                // Disabling one of the four threads lowers the active count to 3, while the
                // processor count stays 4.
                library.Target.Cores[1].Threads[1].Enabled = false;
                Assert.Equal("4", library.Run("control GetControlVariable num_processors"));
                Assert.Equal("3", library.Run("control GetControlVariable num_activeprocessors"));
                // Five JTAG devices and no I2C devices make num_devices 5. Writing it is refused
                // because it is read-only.
                Assert.Equal("5", library.Run("control GetControlVariable num_jtag_devices"));
                Assert.Equal("0", library.Run("control GetControlVariable num_i2c_devices"));
                Assert.Equal("5", library.Run("control GetControlVariable num_devices"));
                Assert.Equal("error: The control variable 'num_devices' is read-only.", library.Run("control SetControlVariable num_devices 1"));
                Assert.Equal("True", library.Run("control GetControlVariable targpower"));
            }
        }

        [Fact]
        public void VersionIsTheLibrarysFileVersion()
        {
            using (Library library = new Library())
            {
                string version = library.Run("control GetControlVariable version");
                // The formatted version is the raw version prefixed with "DAL Version ".
                Assert.Equal("DAL Version " + version, library.Run("control GetControlVariableFormatted version"));
                Assert.True(UInt64.Parse(library.Run("control GetControlVariable itpversion")) > 0);
            }
        }

        [Fact]
        public void CoreGroupIsChosenByName()
        {
            using (Library library = new Library())
            {
                // The group reads "default" until one is chosen. The lowercase name cg0 is
                // accepted and reads back as CG0, active as well.
                Assert.Equal("default", library.Run("control GetControlVariable coregroups"));
                library.Run("control SetControlVariable coregroups cg0");
                Assert.Equal("CG0", library.Run("control GetControlVariable coregroups"));
                Assert.Equal("CG0", library.Run("control GetControlVariable coregroupsactive"));
                // An unknown group name is refused with the library's message.
                Assert.Equal("error: 'XX' is not a valid core group name", library.Run("control SetControlVariable coregroups XX"));
            }
        }

        [Fact]
        public void FastMemoryReadsAreEnabled()
        {
            using (Library library = new Library())
            {
                // Set target-wide, the flag reads True with or without a thread.
                library.Run("control SetControlVariable fastmemoryreadenable true");
                Assert.Equal("True", library.Run("control GetControlVariable fastmemoryreadenable"));
                Assert.Equal("True", library.Run("control GetControlVariable fastmemoryreadenable T0"));
            }
        }

        [Fact]
        public void BadValuesGetTheLibrarysError()
        {
            using (Library library = new Library())
            {
                // Bad option text names the variable, and this holds with or without a thread. A
                // read-only variable refuses any write.
                Assert.Equal("error: 'bogus' is not a valid option for resetbreak.", library.Run("control SetControlVariable resetbreak bogus"));
                Assert.Equal("error: 'bogus' is not a valid option for initbreak.", library.Run("control SetControlVariable initbreak bogus T0"));
                Assert.Equal("error: The control variable 'brkstatus' is read-only.", library.Run("control SetControlVariable brkstatus 1"));
            }
        }
    }
}
