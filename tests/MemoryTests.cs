/*
 * Exercises memory access and address handling through the general, se and session commands. It
 * covers sized reads and writes, block reads by count or by end address, dumps, save, load and
 * upload through files, the memory ceiling, address translation and expression evaluation. Values
 * are stored little-endian, and multi-unit reads print the highest address first, so the expected
 * strings read as the bytes reversed. Tests that need a returned object rather than text call the
 * general command set directly through library.Control.
 */
using System;
using System.IO;

using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.TargetTopology;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Memory and addresses: read, write, dump, files, ceiling, translate, evaluate (J3.7, J3.8,
    /// J3.9, J3.10, J5.17, J7.7).
    /// </summary>
    public class MemoryTests
    {
        [Fact]
        public void BytesAndWordsWrittenReadBack()
        {
            using (Library library = new Library())
            {
                // After the three writes, 0x1000 holds 78 56 34 12, 0x1004 holds ef be and 0x1006
                // holds 41 42. Reading 2 bytes at 0x1002 gives 0x1234, and four 2-byte units from
                // 0x1000 print as 0x4241beef12345678.
                Assert.Equal("ok", library.Run("general Mem T0 0x1000L 4 0x12345678"));
                Assert.Equal("ok", library.Run("general Mem T0 0x1004P 2 0xbeef"));
                Assert.Equal("ok", library.Run("general Memblock T0 0x1006L 2 1 0x41,0x42"));
                Assert.Equal("0x1234", library.Run("general Mem T0 0x1002L 2"));
                Assert.Equal("0x4241beef12345678", library.Run("general Memblock T0 0x1000L 2 4"));
                // Given an end address instead of a count, 0x1004 to 0x1007 inclusive covers two
                // 2-byte units.
                Assert.Equal("0x4241beef", library.Run("general Memblock T0 0x1004L 0x1007L 2"));
            }
        }

        [Fact]
        public void DataSizeThreeIsRefused()
        {
            using (Library library = new Library())
            {
                // A data size of 3 is refused, and the message includes the size.
                Assert.Contains("Invalid data Size: 3", library.Run("general Mem T0 0x1000L 3"));
            }
        }

        [Fact]
        public void BlockReadOfMoreThanOneChunkOfWordsIsWhole()
        {
            using (Library library = new Library())
            {
                LNodeThread thread = library.Control.GetThreads()[0];
                // 0x100001 units of 2 bytes come back as one value of 0x100001 * 16 bits, so no
                // unit past 0x100000 is lost.
                Assert.Equal(0x100001 * 16, library.Control.CommandSets.GetGeneralCommands().Memblock(thread, new Address("0x1000L"), 0x100001, 2).BitSize);
            }
        }

        [Fact]
        public void BlockWriteOfAWiderValueWritesOnlyItsUnits()
        {
            using (Library library = new Library())
            {
                // Only one 4-byte unit is asked for, so only the low four bytes of the 64-bit
                // value are written and 0x3004 stays zero.
                library.Run("general Memblock T0 0x3000L 1 4 ffffffffffffffff");
                Assert.Equal("0xffffffff", library.Run("general Mem T0 0x3000L 4"));
                Assert.Equal("0x00000000", library.Run("general Mem T0 0x3004L 4"));
            }
        }

        [Fact]
        public void MemoryIsDumpedFromTheSameAddressEachTime()
        {
            using (Library library = new Library())
            {
                library.Run("general Mem T0 0x1000L 4 0x34333231");
                LNodeThread thread = library.Control.GetThreads()[0];
                Address address = new Address(0x1000, Address.AddressType.Linear);
                // The 0x14 bytes dump as one full 16-byte line, whose text column shows 31 32 33
                // 34 as "1234" and dots for the rest. A second line at 0x1010 holds the last four
                // bytes.
                string dump = library.Control.CommandSets.GetGeneralCommands().Memdump(thread, address, 0x14, 1);
                Assert.StartsWith("0x1000L: 31 32 33 34 00", dump);
                Assert.Contains("1234............\n0x1010L: 00 00 00 00 ", dump);
                // A second dump with the same Address object must give the same text, so the call
                // does not move the address it is given.
                Assert.Equal(dump, library.Control.CommandSets.GetGeneralCommands().Memdump(thread, address, 0x14, 1));
            }
        }

        [Fact]
        public void MemorySavedToAFileLoadsBackElsewhere()
        {
            string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            try
            {
                using (Library library = new Library())
                {
                    // The save range 0x1000L to 0x1005L is inclusive, six bytes. They are loaded
                    // at 0x2000 and uploaded again, and the file holds each 2-byte unit low byte
                    // first.
                    library.Run("general Memblock T0 0x1000L 3 2 0x1122,0x3344,0x5566");
                    Assert.Equal("ok", library.Run(String.Format("general Memsave T0 {0}/saved 0x1000L 0x1005L false", directory)));
                    Assert.Equal("ok", library.Run(String.Format("general Memload T0 {0}/saved 0x2000L", directory)));
                    Assert.Equal("ok", library.Run(String.Format("general Upload T0 {0}/uploaded 0x2000L 0x2005L false", directory)));
                    Assert.Equal(new byte[] { 0x22, 0x11, 0x44, 0x33, 0x66, 0x55 }, File.ReadAllBytes(Path.Combine(directory, "uploaded")));
                }
            }
            finally
            {
                // Deleting recursively removes both files, even when an assert has failed.
                Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void MemoryCeilingIsReportedAndGuarded()
        {
            using (Library library = new Library())
            {
                // MemoryTop 0xFFFFF is reported in decimal as 1048575. A range of 0xFF000 bytes
                // from 0x1000 reaches 0x100000 and draws the top-of-memory message, while 0x10
                // bytes stays below.
                library.Target.MemoryTop = 0xFFFFF;
                Assert.Equal("ceilingOffset = 1048575", library.Run("general MemCheck T0 0x1000P 0x10"));
                Assert.Contains("top of memory", library.Run("general MemCheck T0 0x1000P 0xFF000"));
            }
        }

        [Fact]
        public void AddressIsTranslatedToPhysical()
        {
            using (Library library = new Library())
            {
                // After reset cs is 0xF000, so in real mode cs:0x10 is 0xF000 * 16 + 0x10 =
                // 0xF0010 physical.
                Assert.Equal("0xF0010P", library.Run("se GetPhysicalAdress T0 cs:0x10"));
            }
        }

        [Fact]
        public void ExpressionIsEvaluatedAndTranslated()
        {
            using (Library library = new Library())
            {
                library.Run("general Mem T0 0x1000L 4 0x20");
                // The dword at 0x1000 is 0x20, so [0x1000L]*2+8 = 0x48. The "physical" option
                // returns the address translated instead.
                Assert.Equal("0x48", library.Run("session Eval T0 [0x1000L]*2+8"));
                Assert.Equal("0xF0010P", library.Run("session Eval T0 cs:0x10 physical"));
            }
        }

        [Fact]
        public void PhysicalMemoryIsReadByTheEvaluator()
        {
            using (Library library = new Library())
            {
                library.Run("general Mem T0 0x1000P 4 0x20");
                // Square brackets also read memory when given a physical address.
                Assert.Equal("0x20", library.Run("session Eval T0 [0x1000P]"));
            }
        }
    }
}
