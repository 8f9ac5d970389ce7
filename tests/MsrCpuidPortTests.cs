/*
 * Checks CPUID, I/O ports and MSRs through the general commands. CPUID answers come from a
 * per-thread table that a test can extend with SetCpuid. I/O ports are shared between T0 and T1
 * and accessed at byte, word and dword width. MSRs are kept per thread, and Msrall writes or lists
 * them across threads.
 */
using System;
using System.Linq;

using Simulation;
using Xunit;

namespace Tests
{
    /// <summary>
    /// CPUID, I/O ports and MSRs (J3.3, J3.4, J3.11).
    /// </summary>
    public class MsrCpuidPortTests
    {
        [Fact]
        public void CpuidRunsInProbeModeAndReturnsTheThreadsTableForTheLeafAsked()
        {
            using (Library library = new Library())
            {
                SimThread t2 = library.Target.Threads.ElementAt(2);
                // Leaf 0xB subleaf 1 gets eax..edx = 0x11..0x44, which ecx and edx then return.
                // With a null subleaf the same leaf gives 0x00000001, not the 0x11 added for
                // subleaf 1.
                t2.SetCpuid(0xB, 1, 0x11, 0x22, 0x33, 0x44);
                Assert.Equal("0x000906ea", library.Run("general Cpuid_eax T2"));
                Assert.Equal("0x02040800", library.Run("general Cpuid_ebx T2"));
                Assert.Equal("0x00000033", library.Run("general Cpuid_ecx T2 0xB 1"));
                Assert.Equal("0x00000044", library.Run("general Cpuid_edx T2 0xB 1"));
                Assert.Equal("0x00000001", library.Run("general Cpuid_eax T2 0xB null"));
            }
        }

        [Fact]
        public void PortWritesReadBackAtEachWidth()
        {
            using (Library library = new Library())
            {
                // The dword written from T0 reads back on T1. The word at 0xcfa replaces bytes 2
                // and 3 (0xabcd1234), and the byte at 0xcf8 replaces byte 0 (0x1256 as a word).
                // Reading 0xcfa alone gives 0xcd.
                Assert.Equal("ok", library.Run("general Dport T0 0xcf8 0x80001234"));
                Assert.Equal("0x80001234", library.Run("general Dport T1 0xcf8"));
                Assert.Equal("ok", library.Run("general Wport T0 0xcfa 0xabcd"));
                Assert.Equal("0xabcd1234", library.Run("general Dport T0 0xcf8"));
                Assert.Equal("ok", library.Run("general Port T0 0xcf8 0x56"));
                Assert.Equal("0x1256", library.Run("general Wport T0 0xcf8"));
                Assert.Equal("0xcd", library.Run("general Port T0 0xcfa"));
            }
        }

        [Fact]
        public void PortBeyondTheSpaceIsRejectedWithItsMessage()
        {
            using (Library library = new Library())
            {
                // A word access at 0xffff would run past the last port of the 16-bit port space,
                // so it is refused.
                Assert.StartsWith("error: port number for access width", library.Run("general Wport T0 0xffff"));
            }
        }

        [Fact]
        public void MsrWrittenOnOneThreadReadsBackThereAndMsrallListsEveryThread()
        {
            using (Library library = new Library())
            {
                // T1's write leaves T0's MSR 0x174 at zero. Msrs pairs addresses and values by
                // position and returns values in the order the addresses are asked.
                Assert.Equal("ok", library.Run("general Msr T1 0x174 0x1234"));
                Assert.Equal("0x0000000000001234", library.Run("general Msr T1 0x174"));
                Assert.Equal("0x0000000000000000", library.Run("general Msr T0 0x174"));
                Assert.Equal("ok", library.Run("general Msrs T2 0x175,0x176 0x11,0x22"));
                Assert.Equal("0x0000000000000022\n0x0000000000000011",
                             library.RunLines("general Msrs T2 0x176,0x175"));
                Assert.Equal("ok", library.Run("general Msrall 0x175 0x99"));
                // T0's value of MSR 0x1b differs from the other threads' in bit 8 (0x900 against
                // 0x800). The 0x99 written by Msrall reaches T3.
                Assert.Equal("[T0] 0x00000000fee00900\n[T1] 0x00000000fee00800\n[T2] 0x00000000fee00800\n[T3] 0x00000000fee00800\n",
                             library.RunLines("general Msrall 0x1b"));
                Assert.Equal("0x0000000000000099", library.Run("general Msr T3 0x175"));
            }
        }
    }
}
