/*
 * Checks breakpoint commands end to end: each test runs "execution" commands through Library.Run
 * and reads the results back as text, through the typed Breakpoint API or through the simulated
 * thread's registers. Brnew takes thread, name, address, type, debug register and enabled flag,
 * where null means the default or all threads. Ids are handed out in creation order, and unnamed
 * breakpoints get "#" plus a three-digit id. A software breakpoint appears on every thread but
 * counts once.
 */
using System;
using System.Linq;

using Intel.DAL.Builders;
using Intel.DAL.Services.CommandsLibrary.Common;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Breakpoints: set, list, query, change, enable, disable, remove, per thread, core group or
    /// all (J4.5).
    /// </summary>
    public class BreakpointTests
    {
        // At 0xF000:0x100 (linear 0xF0100): nop; nop; nop; jmp $
        private static Library _Start()
        {
            // Gives a target halted at the start of this code, so Go runs over breakpoints at
            // linear 0xF0101 and 0xF0102 and then spins on jmp $.
            return Library.WithCode(0x90, 0x90, 0x90, 0xEB, 0xFE);
        }

        [Fact]
        public void BreakpointsSetAreListedWithTheirAddressesAndTypes()
        {
            using (Library library = new Library())
            {
                // null enabled keeps a new breakpoint enabled, while false on the second one
                // disables it. The software breakpoint named sw1000 set on T0 is listed on all
                // four threads.
                Assert.Equal("ok", library.Run("execution Brnew T0 null 0x1000L exe null null"));
                Assert.Equal("ok", library.Run("execution Brnew T1 null 0x1010L \"wr local\" 2 false"));
                Assert.Equal("ok", library.Run("execution Brnew T0 sw1000 0x2000L sw null null"));
                // Lines are ordered by thread, and within a thread the quoted names are padded to
                // the longest name, which is why "#001" gets spaces after it.
                Assert.Equal("[T0] br[\"#001\"  ] = 0x1000L exe global dbreg = 0, enabled = True\n"
                    + "[T0] br[\"sw1000\"] = 0x2000L sw enabled = True\n"
                    + "[T1] br[\"#002\"  ] = 0x1010L wr local dbreg = 2, enabled = False\n"
                    + "[T1] br[\"sw1000\"] = 0x2000L sw enabled = True\n"
                    + "[T2] br[\"sw1000\"] = 0x2000L sw enabled = True\n"
                    + "[T3] br[\"sw1000\"] = 0x2000L sw enabled = True\n", library.Run("execution BrGetAll CG0"));
                // Brget takes either the numeric id or the name and prints without the thread
                // prefix.
                Assert.Equal("br[\"#002\"] = 0x1010L wr local dbreg = 2, enabled = False", library.Run("execution Brget 2"));
                Assert.Equal("br[\"sw1000\"] = 0x2000L sw enabled = True", library.Run("execution Brget sw1000"));
            }
        }

        [Fact]
        public void BreakpointsAreCountedAndHandedOutOncePerId()
        {
            using (Library library = new Library())
            {
                library.Run("execution Brnew 0x1000L exe null null");
                library.Run("execution Brnew T0 null 0x2000L sw null null");
                // Brnew without a thread makes one exe breakpoint on each of the four threads (ids
                // 1 to 4), and the software one is id 5. The total is 4 + 1 = 5, and T3 sees its
                // own exe breakpoint plus the software one, so 2.
                Assert.Equal("5", library.Run("execution GetBreakpointCount"));
                Assert.Equal("2", library.Run("execution GetBreakpointCount T3"));
                Breakpoint software = library.Control.CommandSets.GetExecutionCommands().GetBreakpoint(5);
                Assert.Equal(EBreakpointType.Software, software.BreakType);
                Assert.Equal("0x2000L", software.BreakAddress.ToString());
                // GetBreakpoints returns the software breakpoint once, not once per thread, so its
                // length equals the count.
                Assert.Equal(5, library.Control.CommandSets.GetExecutionCommands().GetBreakpoints().Length);
            }
        }

        [Fact]
        public void ChangeMovesOrDisablesABreakpointAndKeepsItsId()
        {
            using (Library library = new Library())
            {
                library.Run("execution Brnew T1 null 0x1000L exe 3 null");
                // Brchange accepts the id or the name. Null fields keep their old value, so dbreg
                // 3 survives the first change and the address and type survive the second.
                Assert.Equal("ok", library.Run("execution Brchange 1 0x1004L rd null null"));
                Assert.Equal("ok", library.Run("execution Brchange #001 null null null false"));
                Assert.Equal("br[\"#001\"] = 0x1004L rd global dbreg = 3, enabled = False\n", library.Run("execution Brget T1"));
            }
        }

        [Fact]
        public void DisabledBreakpointsDoNotStopTheThreadEnabledOnesDo()
        {
            using (Library library = _Start())
            {
                library.Run("execution Brnew T0 null 0xF0101L exe null false");
                library.Run("execution Brnew T0 null 0xF0102L sw null null");
                library.Run("execution Go T0");
                // Go runs past the disabled exe breakpoint at 0xF0101 and halts at the software
                // one. eip points at the breakpoint address, 0x102.
                Assert.Equal("True", library.Run("general Wait T0 5"));
                Assert.Equal("0x00000102", library.Run("control GetRegister T0 eip"));
                // The break notification is published on a worker thread, so the test polls
                // Printed until it appears.
                Assert.True(Library.Until(() => library.Printed.ToArray().Contains("break event: Message=[T0] Software break at 0xF000:0000000000000102")));
                // Brdisable T0 disables all of T0's breakpoints. BrEnableAll then turns on only
                // the one matching address and type, so the second run stops at 0x101.
                library.Run("execution Brdisable T0");
                library.Run("execution BrEnableAll CG0 0xF0101L exe");
                library.Run("control SetRegister T0 eip 0x100");
                library.Run("execution Go T0");
                Assert.Equal("True", library.Run("general Wait T0 5"));
                Assert.Equal("0x00000101", library.Run("control GetRegister T0 eip"));
            }
        }

        [Fact]
        public void RemovedBreakpointsAreGone()
        {
            using (Library library = new Library())
            {
                library.Run("execution Brnew 0x1000L exe null null");
                library.Run("execution Brnew T0 keep 0x2000L sw null null");
                library.Run("execution Brremove 1");
                library.Run("execution Brremove keep");
                library.Run("execution Brremove T1");
                // Removing id 1 drops T0's exe breakpoint, removing by name drops the software
                // one, and removing by thread drops T1's. That leaves T2's and T3's: 2.
                Assert.Equal("2", library.Run("execution GetBreakpointCount"));
                library.Run("execution BrRemoveAll CG0 0x1000L exe");
                Assert.Equal("0", library.Run("execution GetBreakpointCount"));
                library.Run("execution BrNewAll CG0 0x3000L exe");
                Assert.Equal("4", library.Run("execution GetBreakpointCount"));
                // Brremove with no argument removes every breakpoint.
                library.Run("execution Brremove");
                Assert.Equal("0", library.Run("execution GetBreakpointCount"));
            }
        }

        [Fact]
        public void SoftwareBreakpointSeenByEveryThreadIsRemovedByAddress()
        {
            using (Library library = new Library())
            {
                library.Run("execution Brnew T0 null 0x2000L sw null null");
                // BrRemoveAll matches by address and type, so the software breakpoint set on T0 is
                // found through the core group too.
                Assert.Equal("ok", library.Run("execution BrRemoveAll CG0 0x2000L sw"));
                Assert.Equal("0", library.Run("execution GetBreakpointCount"));
            }
        }

        [Fact]
        public void BadBreakpointTypeAndUnknownNameAreRefused()
        {
            using (Library library = new Library())
            {
                // The type must be one word: exe-global is refused instead of being read as exe
                // plus scope.
                Assert.Equal("error: 'exe-global' is not a breakpoint type.", library.Run("execution Brnew T0 null 0x1000L exe-global null null"));
                Assert.Equal("error: There is no breakpoint named 'nosuch'.", library.Run("execution GetBreakpoint nosuch"));
            }
        }

        [Fact]
        public void NamedBreakpointOfALaterThreadIsFound()
        {
            using (Library library = new Library())
            {
                library.Run("execution Brnew T2 late 0x1000L exe null null");
                // Lookup by name searches every thread, not just T0.
                Assert.Equal("br[\"late\"] = 0x1000L exe global dbreg = 0, enabled = True", library.Run("execution Brget late"));
            }
        }

        [Fact]
        public void BreakpointsAreListedWhileARunUntilABranchIsPending()
        {
            using (Library library = _Start())
            {
                // Go with an address and BRANCH adds a local exe breakpoint at the target address
                // while the thread runs. The spin loop never reaches 0xF0200, so it is still
                // listed.
                library.Run("execution Go T0 0xF0200L BRANCH");
                Assert.Equal("[T0] br[\"#001\"] = 0xF0200L exe local dbreg = 0, enabled = True\n", library.Run("execution Brget"));
                Assert.Single(library.Control.CommandSets.GetExecutionCommands().GetBreakpoints(library.Control.GetThread("T0")));
                // The thread is halted before the Library is disposed.
                library.Run("execution Halt T0");
            }
        }

        [Fact]
        public void DebugRegisterNamedOtherThanDrIsRefused()
        {
            using (Library library = new Library())
            {
                // The breakpoint is put straight into the simulated thread, skipping Brnew's
                // checks, so that listing it meets a register name not of the form DRn.
                library.Target.Threads.First().Breaks.Put(new HardwareBreak(TargAddr.FromString("0x1000L")) { BreakID = 9, Name = "#009", BreakType = EHwBreakType.ExecuteTriggerOnly, DebugRegister = "XY3" });
                Assert.Equal("error: Invalid debug Register name: XY3", library.Run("execution GetBreakpoints T0"));
            }
        }
    }
}
