/*
 * Drives the asmdasm commands through Library.Run on a fresh Library in each test, and checks the
 * results against raw reads and writes of the simulated target's memory. Each assertion ties a
 * command's text to the bytes it writes or the listing it prints. Addresses ending in L are
 * linear, and seg:off addresses go through the thread's segment.
 */
using System;
using System.Threading.Tasks;

using Xunit;

namespace Tests
{
    /// <summary>
    /// Assemble into memory and disassemble memory (J6.1, J6.2).
    /// </summary>
    public class AsmDasmTests
    {
        [Fact]
        public void InstructionsAreAssembledIntoMemory()
        {
            using (Library library = new Library())
            {
                library.Run("control SetControlVariable asmmode use32 T0");
                Assert.Equal("ok", library.Run("asmdasm Asm T0 0x1000L \"mov eax, 1;ret\""));
                Assert.Equal("ok", library.Run("asmdasm Asmto T0 0x1006L 2 \"push eax\""));
                Assert.Equal("ok", library.Run("asmdasm Asmto T0 0x1008L 0x100DL \"push 1\""));
                // Each command starts where the last one ended. The first text fills 0x1000 to
                // 0x1005, and Asmto with a count of 2 writes push eax twice. Asmto up to 0x100D
                // repeats push 1 only while a whole copy fits, so the byte at 0x100C stays zero in
                // this 13-byte read.
                Assert.Equal("B8-01-00-00-00-C3-50-50-6A-01-6A-01-00", BitConverter.ToString(library.Target.Memory.Read(0x1000, 13)));
            }
        }

        [Fact]
        public void MemoryIsDisassembledInTheThreadsMode()
        {
            using (Library library = new Library())
            {
                library.Target.Memory.Write(0x1000, new byte[] { 0x55, 0x89, 0xE5, 0xC3 });
                library.Run("control SetRegister T0 cr0 0x60000011");
                // The listing stops before the end address, so the instruction at 0x1003 is not
                // printed.
                Assert.Equal("0x8:0x1000  55                                push ebp\n0x8:0x1001  89e5                              mov ebp, esp\n",
                    library.Run("asmdasm Dasm T0 0x8:0x1000 0x8:0x1003"));
                library.Run("control SetControlVariable asmmode use64 T0");
                // With asmmode set to use64 on T0, the same bytes are listed as 64-bit code,
                // whatever mode the thread's registers give.
                Assert.EndsWith("  push rbp\n", library.Run("asmdasm Dasm T0 0x1000L"));
            }
        }

        [Fact]
        public void RealModeCodeIsDisassembledAs16BitCode()
        {
            using (Library library = new Library())
            {
                library.Target.Memory.Write(0x1000, new byte[] { 0xB8, 0x01, 0x00, 0xC3 });
                // With no register set, the thread is in real mode, where 0x100:0x0 is linear
                // 0x1000 (segment times 16). The count of 1 lists one instruction.
                Assert.Equal("0x100:0x0  b80100                            mov ax, 1\n", library.Run("asmdasm Dasm T0 0x100:0x0 1"));
            }
        }

        [Fact]
        public async Task TextThatCannotBeAssembledWritesNothing()
        {
            using (Library library = new Library())
            {
                Assert.Equal("error: Cannot assemble 'bogus eax'", library.Run("asmdasm Asm T0 0x1000L \"bogus eax\""));
                Task<string> asmto = Task.Run(() => library.Run("asmdasm Asmto T0 0x1000L 0x1010L \" \""));
                // Blank text must not make Asmto loop over the range forever; the 5-second race
                // fails the test if it hangs.
                Assert.Same(asmto, await Task.WhenAny(asmto, Task.Delay(5000)));
                Assert.Equal(new byte[16], library.Target.Memory.Read(0x1000, 16));
            }
        }
    }
}
