/*
 * Drives run control over a small real-mode program that Library.WithCode places at 0xF000:0x100:
 * go, halt, run-until, steps, breakpoints, events and waits. The program calls a two-instruction
 * routine at 0x109 and then loops on "jmp $", so a running thread stays inside it and reaches
 * 0x109 once. Results that follow events on the host's worker thread, such as removed breakpoints
 * or printed events, are polled with Library.Until rather than read at once.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Xunit;

namespace Tests
{
    /// <summary>
    /// Halt, go, go-til, step, target events and waits (J4.1-J4.4, J2.7, J3.19).
    /// </summary>
    public class RunControlTests
    {
        // At 0xF000:0x100 (linear 0xF0100): nop; xor ax,ax; call 0x109; jmp $; nop; 0x109: inc ax; ret
        private static readonly byte[] _program = { 0x90, 0x31, 0xC0, 0xE8, 0x03, 0x00, 0xEB, 0xFE, 0x90, 0x40, 0xC3 };

        /// <summary>
        /// Each test gets a new library with the program written and T0's eip set to 0x100.
        /// </summary>
        private static Library _Start()
        {
            return Library.WithCode(_program);
        }

        [Fact]
        public void HaltAllStopsTheThreadsGoAllStarted()
        {
            using (Library library = _Start())
            {
                // T0 is already running when GoAll is issued, and GoAll still answers "ok". After
                // HaltAll every thread of the target is halted.
                library.Run("execution Go T0");
                Assert.Equal("ok", library.Run("execution GoAll"));
                Assert.Contains("Processor      : Running", library.Run("general Status T3"));
                Assert.Equal("ok", library.Run("execution HaltAll"));
                Assert.Contains("Processor      : Halted", library.Run("general Status T3"));
                Assert.All(library.Target.Threads, t => Assert.True(t.Halted));
            }
        }

        [Fact]
        public void GoRunsTheThreadToABreakpoint()
        {
            using (Library library = _Start())
            {
                // The breakpoint sits on linear 0xF0109, the routine the call reaches, so the
                // thread stops with eip 0x109.
                library.Run("execution Brnew T0 null 0xF0109L exe null null");
                Assert.Equal("ok", library.Run("execution Go T0"));
                Assert.Equal("True", library.Run("general Wait T0 5"));
                Assert.Equal("0x00000109", library.Run("control GetRegister T0 eip"));
            }
        }

        [Fact]
        public void GoTilStopsAtTheCallAskedAndDropsItsBreak()
        {
            using (Library library = _Start())
            {
                // The call is the instruction at 0x103, after the nop at 0x100 and the two-byte
                // xor at 0x101, so the run stops there. The temporary breakpoint is removed later,
                // so its count is polled.
                Assert.Equal("ok", library.Run("execution Go T0 0xF0103L CALL"));
                Assert.Equal("True", library.Run("general Wait T0 5"));
                Assert.Equal("0x00000103", library.Run("control GetRegister T0 eip"));
                Assert.True(Library.Until(() => library.Run("execution GetBreakpointCount T0") == "0"));
            }
        }

        [Fact]
        public void GoTilWithAnyTypeStopsAtTheAddressAndGivesTheUserBreakpointsBack()
        {
            using (Library library = _Start())
            {
                // The user breakpoint at 0xF0200 is never reached. Of the run-until addresses only
                // 0xF0109 is, because after the call returns the program loops at 0x106. The user
                // breakpoint must show again once the run-until has cleaned up.
                library.Run("execution Brnew T0 null 0xF0200L exe null null");
                // the list form: a type of null is ANY, and the thread stops at the first address it reaches
                Assert.Equal("ok", library.Run("execution Go T0 0xF0400L null 0xF0300L,0xF0109L"));
                Assert.Equal("True", library.Run("general Wait T0 5"));
                Assert.Equal("0x00000109", library.Run("control GetRegister T0 eip"));
                Assert.True(Library.Until(() => library.Run("execution Brget").Contains("0xF0200L exe global")));
            }
        }

        [Fact]
        public void GoTilThatCannotSetItsBreakpointsTakesThemOffAndGivesTheUserBreakpointsBack()
        {
            // DR0..DR2 of every thread and DR3 of T2 hold disabled breakpoints, and T0's own one
            // (hidden while the run-until sets its own) holds T0's DR3: T0's second address or
            // T2's first finds no free debug register.
            foreach (string goTil in new[] { "Go T0 0xF0300L null 0xF0400L", "GoAll 0xF0300L BRANCH", "GoAll 0xF0300L null 0xF0400L" })
            {
                // Three Brnew calls without a thread put a disabled breakpoint in every thread, T2
                // gets one more, and T0's user breakpoint takes its DR3. Each run-until command
                // must then fail with the no-free-register message.
                using (Library library = _Start())
                {
                    for (int i = 0; i < 3; i++)
                    {
                        library.Run("execution Brnew 0x1000L exe null false");
                    }
                    library.Run("execution Brnew T2 null 0x1000L exe null false");
                    library.Run("execution Brnew T0 user 0xF0200L exe null null");
                    Assert.EndsWith("has no free debug register.", library.Run("execution " + goTil));
                    // The user breakpoint is back on DR3 and enabled, and no "local" breakpoint
                    // from the failed run-until remains.
                    string breakpoints = library.Run("execution Brget");
                    Assert.Contains("[T0] br[\"user\"] = 0xF0200L exe global dbreg = 3, enabled = True", breakpoints);
                    Assert.DoesNotContain("local", breakpoints);
                }
            }
        }

        [Fact]
        public void StepsMoveTheInstructionPointerByTheInstructionsInMemory()
        {
            using (Library library = _Start())
            {
                // Two instructions, the one-byte nop and the two-byte xor, bring eip to 0x103. The
                // 0x106 expected after Bstep is where the routine's ret returns, just past the
                // three-byte call.
                library.Run("execution Istep T0 2");
                Assert.Equal("0x00000103", library.Run("control GetRegister T0 eip"));
                library.Run("execution Bstep T0");
                Assert.Equal("0x00000106", library.Run("control GetRegister T0 eip"));
            }
        }

        [Fact]
        public void RunControlAndBreakEventsReachTheSubscribers()
        {
            using (Library library = _Start())
            {
                // Go and Halt each raise events. ToArray takes a copy of Printed because the
                // events are added to it from another thread.
                library.Run("execution Go T0");
                library.Run("execution Halt T0");
                Assert.True(Library.Until(() => library.Printed.ToArray().Contains("run control event: iEvent=1, iDebugPort=0, iScanChain=0, iDeviceID=1")));
                Assert.True(Library.Until(() => library.Printed.ToArray().Any(p => p.StartsWith("break event: Message=[T0] Halt Command break at 0xF000:"))));
            }
        }

        [Fact]
        public async Task WaitForAThreadOutlastsOneSecond()
        {
            using (Library library = _Start())
            {
                // The halt comes 1.5 s later from another task, so "Wait T0 5" returns True only
                // if it waits past one second.
                library.Run("execution Go T0");
                Task halt = Task.Run(() =>
                {
                    Thread.Sleep(1500);
                    library.Control.CommandSets.GetExecutionCommands().Halt(library.Control.GetThread("T0"));
                });
                Assert.Equal("True", library.Run("general Wait T0 5"));
                await halt;
            }
        }

        [Fact]
        public void WaitForTheTargetIsTrueAfterAHalt()
        {
            using (Library library = _Start())
            {
                // With T0 running, a 1-second target wait returns False. After the halt, the wait
                // on TARGET returns True.
                library.Run("execution Go T0");
                Assert.Equal("False", library.Run("general Wait 1"));
                library.Run("execution Halt T0");
                Assert.Equal("True", library.Run("general Wait TARGET"));
            }
        }

        [Fact]
        public void WaitForEventRejectsAnUnknownEvent()
        {
            using (Library library = new Library())
            {
                // 256 is not a valid event type, and the refusal names the events parameter.
                Assert.Equal("error: EventType is not valid (Parameter 'events')", library.Run("general WaitForEvent 256"));
            }
        }
    }
}
