/*
 * Covers registers, state paths and jobs through the control and general commands, and through
 * library.Control directly where no typed form exists. Register writes are checked to stay on
 * their thread, to be found by name in any case or by an archreg path, and to be formatted at the
 * register's width. Bits works on register fields as well as on plain values. The job test builds
 * jobs with IJobService builders, runs one on two threads and cancels another while it waits.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Intel.DAL.Builders;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.TargetTopology;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Registers, bit fields, state queries and jobs (J2.4, J2.5, J2.6, J2.8, J3.1, J3.2, J3.5, J3.6).
    /// </summary>
    public class RegisterTests
    {
        [Fact]
        public void RegistersWrittenOnOneThreadReadBackThereOnly()
        {
            using (Library library = new Library())
            {
                // T1's eax stays zero after T0's write. The execution address shows the reset
                // CS:IP 0xF000:0xFFF0.
                Assert.Equal("ok", library.Run("control SetRegister T0 eax 0x11223344"));
                Assert.Equal("0x11223344", library.Run("control GetRegister T0 eax"));
                Assert.Equal("0x00000000", library.Run("control GetRegister T1 eax"));
                Assert.Equal("0xF000:0xFFF0", library.Run("control GetExecutionAddress T0"));
            }
        }

        [Fact]
        public void UnknownRegisterIsRejected()
        {
            using (Library library = new Library())
            {
                Assert.Equal("error: Register 'nosuch' does not exist.", library.Run("general Bits T0 nosuch 0 1"));
            }
        }

        [Fact]
        public void RegistersAreFoundInAnyCaseAndWrittenByPath()
        {
            using (Library library = new Library())
            {
                // Bits on "EAX" writes the low 8 bits, and the archreg.ebx path reaches ebx. Both
                // read back at 32-bit width.
                library.Run("general Bits T0 EAX 0 8 0x77");
                library.Run("control SetRegister T0 archreg.ebx 0x1234");
                Assert.Equal("0x00000077", library.Run("control GetRegister T0 eax"));
                Assert.Equal("0x00001234", library.Run("control GetRegister T0 ebx"));
            }
        }

        [Fact]
        public void StateIsWrittenReadAndFormattedByQuery()
        {
            using (Library library = new Library())
            {
                // The set uses a path that names the thread and the get uses one relative to it;
                // both reach the same ebx.
                Assert.Equal("ok", library.Run("control SetStateValue T1 T1.archreg.ebx 0x5a"));
                Assert.Equal("0x0000005a", library.Run("control GetStateValue T1 archreg.ebx"));
                // GetFormattedStateWithValues takes the state GetStateForQuery returned, which cannot be typed.
                Assert.Contains("zf", library.Control.GetFormattedStateWithValues(library.Control.GetStateForQuery(library.Control.GetThread("T1"), "archreg.eflags")));
            }
        }

        [Fact]
        public void JobRunsOnNodesAndTheRunningOneIsCanceled()
        {
            using (Library library = new Library())
            {
                // T1's eax gets 0x2 so the two threads hold different values. The job reads eax on
                // both threads, and its result has one eax node per thread.
                library.Run("control SetRegister T1 eax 0x2");
                IJobService jobs = library.Control.ServiceBroker.GetService<IJobService>();
                IJob read = jobs.CreateJob("ReadBoth");
                jobs.GetBuilder<IBuilderArchReg>(read.Main).Read("eax");
                List<Node> threads = new List<Node> { library.Control.GetThread("T0"), library.Control.GetThread("T1") };
                Assert.Equal(2, library.Control.ExecuteJob(read, threads).GetNextGenNodes("eax").Count);

                // Go followed by Wait(60000) keeps the job busy, which gives CancelOperation
                // something to cancel.
                IJob wait = jobs.CreateJob("GoAndWait");
                jobs.GetBuilder<IBuilderExecutionControl>(wait.Main).Go();
                jobs.GetBuilder<IBuilderExecutionControl>(wait.Main).Wait(60000);
                Task running = Task.Run(() => library.Control.ExecuteJobNoData(wait, threads[0]));
                // The cancel is sent again and again until the task ends, so the test does not
                // depend on when the job has started.
                while (!running.IsCompleted)
                {
                    library.Control.CancelOperation();
                }
                // The task fails with an AggregateException whose inner exception is the cancel.
                Assert.IsType<CommandsOperationCanceledException>(running.Exception.InnerException);
            }
        }

        [Fact]
        public void RegisterBusFunctionsOfADeviceAreListed()
        {
            using (Library library = new Library())
            {
                // The two register-bus functions are listed with their access, in this order.
                Assert.Equal("Name=crb, Access=ReadWrite\nName=fuse, Access=ReadOnly", library.RunLines("control GetFunctionDefinitions T0"));
            }
        }

        [Fact]
        public void BitsReadsAndWritesARegisterField()
        {
            using (Library library = new Library())
            {
                // Bits 12 and 13 of eflags take 3, which adds 0x3000 to the reset value and gives
                // 0x00003002.
                Assert.Equal("ok", library.Run("general Bits T0 eflags 12 2 3"));
                Assert.Equal("0x3", library.Run("general Bits T0 eflags 12 2"));
                Assert.Equal("0x00003002", library.Run("control GetRegister T0 eflags"));
            }
        }

        [Fact]
        public void BitFieldsOfValuesAreReadAndReplaced()
        {
            using (Library library = new Library())
            {
                // Bits 4 to 7 of 0xA5 are 0xA. Replacing them with 0xC gives 0xC5, printed at
                // 64-bit width.
                Assert.Equal("0xa", library.Run("general Bits 0xA5 4 4"));
                Assert.Equal("0x00000000000000c5", library.Run("general Bits 0xA5 4 4 0xC"));
            }
        }

        [Fact]
        public void DisplayShowsARegisterWithItsFieldsOrAStateNode()
        {
            using (Library library = new Library())
            {
                library.Run("control SetRegister T0 cs 0x10");
                // csas is shown with its cs field below it. A device's Pins state node can be
                // displayed the same way.
                Assert.Equal("csas = 0x0010\ncsas.cs = 0x0010\n", library.RunLines("general Display T0 csas"));
                Assert.Contains("PwrGood = 0x1", library.Run("general Display UC0 Pins"));
            }
        }

        [Fact]
        public void RegsAndXmregsShowTheValuesSet()
        {
            using (Library library = new Library())
            {
                // Regs shows eax as the low half of rax, and eflags 0x3041 lists cf (bit 0), zf
                // (bit 6) and iopl 3 (bits 12 and 13). Xmregs shows all 64 bits of rax, next to
                // the reset rip 0xfff0 and cs f000.
                library.Run("control SetRegister T0 rax 0xaabbccdd00000001");
                library.Run("control SetRegister T0 eflags 0x3041");
                string regs = library.Run("general Regs T0");
                string xmregs = library.Run("general Xmregs T0");
                Assert.Contains("eax=00000001    ebx=00000000", regs);
                Assert.Contains("eflags: cf zf\niopl=3\n", regs);
                Assert.Contains("rip=000000000000fff0    rax=aabbccdd00000001", xmregs);
                Assert.Contains(" cs=f000     ss=0000", xmregs);
            }
        }
    }
}
