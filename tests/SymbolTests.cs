/*
 * Loads the ELF image through sourcedebug commands and checks the simulated memory and the symbol
 * lookups made through session Eval. The load arguments after the thread and file are an address,
 * a flag and load options such as LoadMemory and LoadSymbolics, which can be joined with |.
 * Unloading per thread and for all threads is covered too. The call stack, expression and
 * address-lookup tests share _InLeaf, which loads the image for T0 and builds a stopped state from
 * registers and a stack frame written into simulated memory.
 */
using System;
using System.IO;

using Xunit;

namespace Tests
{
    /// <summary>
    /// Symbols: load, unload, call stack, lookups, address to symbol (J6.3, J6.4, J6.5, J6.6, J7.8).
    /// The image Data/sym.elf is built from Data/sym.s (its header shows the C it stands for).
    /// </summary>
    public class SymbolTests
    {
        /// <summary>
        /// Resolved next to the test assembly, so the path does not depend on the working
        /// directory.
        /// </summary>
        private static readonly string _image = Path.Combine(AppContext.BaseDirectory, "Data", "sym.elf");

        [Fact]
        public void ImagesLoadIntoMemoryAndTheirSymbols()
        {
            using (Library library = new Library())
            {
                // LoadMemory alone at 0x4000 writes the code bytes but no symbols, so Eval of main
                // fails. Once eip is set inside that range, Loadthis gives T1 symbols, and main is
                // 0x4012, 0x12 past the load address.
                Assert.Equal("ok", library.Run("sourcedebug LoadAll " + _image + " 0x4000 false LoadMemory"));
                Assert.Equal(new byte[] { 0x55, 0x89, 0xE5 }, library.Target.Memory.Read(0x4000, 3));
                Assert.Equal("error: Symbols Not Loaded", library.Run("session Eval T1 main"));
                library.Run("control SetRegister T1 eip 0x4012");
                Assert.Equal("ok", library.Run("sourcedebug Loadthis T1"));
                Assert.Equal("0x4012L", library.Run("session Eval T1 main"));
                // LoadSymbolics alone at 0x2000 relocates main to 0x2012 and leaves memory at
                // 0x2000 zero.
                Assert.Equal("ok", library.Run("sourcedebug Load T2 " + _image + " 0x2000 \"\" LoadSymbolics"));
                Assert.Equal("0x2012L", library.Run("session Eval T2 main"));
                Assert.Equal(new byte[3], library.Target.Memory.Read(0x2000, 3));
                // With no address or options, Load writes memory and symbols at 0x1000, so main is
                // 0x1012.
                Assert.Equal("ok", library.Run("sourcedebug Load T3 " + _image));
                Assert.Equal(0x55, library.Target.Memory.Read(0x1000, 1)[0]);
                Assert.Equal("0x1012L", library.Run("session Eval T3 main"));
            }
        }

        [Fact]
        public void MemoryAndSymbolicsTogetherLoadBoth()
        {
            using (Library library = new Library())
            {
                Assert.Equal("ok", library.Run("sourcedebug Load T0 " + _image + " 0x2000 false LoadMemory|LoadSymbolics"));
                Assert.Equal(0x55, library.Target.Memory.Read(0x2000, 1)[0]);
                Assert.Equal("0x2012L", library.Run("session Eval T0 main"));
            }
        }

        [Fact]
        public void AFileThatDoesNotExistIsNotLoaded()
        {
            using (Library library = new Library())
            {
                // A missing file reports the file error and leaves no symbols loaded.
                Assert.StartsWith("error: Could not find file", library.Run("sourcedebug Load T0 " + _image + ".none"));
                Assert.Equal("error: Symbols Not Loaded", library.Run("session Eval T0 main"));
            }
        }

        [Fact]
        public void ARawLoadWithoutAnOffsetAsksForTheAddressAsWithAnAddress()
        {
            using (Library library = new Library())
            {
                // This form needs an address: null is refused as a null argument. At 0x3000 the
                // file's bytes are copied as they are, so the first byte is 0x7f, the first byte
                // of an ELF header.
                Assert.Equal("error: Value cannot be null. (Parameter 'address')", library.Run("sourcedebug Load T0 " + _image + " null true null"));
                Assert.Equal("ok", library.Run("sourcedebug Load T0 " + _image + " 0x3000 true null"));
                Assert.Equal(0x7f, library.Target.Memory.Read(0x3000, 1)[0]);
            }
        }

        [Fact]
        public void UnloadedSymbolsAreNotLookedUp()
        {
            using (Library library = new Library())
            {
                // LoadAll with no address gives every thread symbols. Unloadsymbols T0 removes
                // only T0's, so T1 still finds main until UnloadsymbolsAll.
                library.Run("sourcedebug LoadAll " + _image);
                Assert.Equal("ok", library.Run("sourcedebug Unloadsymbols T0"));
                Assert.Equal("error: Symbols Not Loaded", library.Run("session Eval T0 main"));
                Assert.Equal("0x1012L", library.Run("session Eval T1 main"));
                Assert.Equal("ok", library.Run("sourcedebug UnloadsymbolsAll"));
                Assert.Equal("error:  Symbol Table not Loaded", library.Run("session Eval T1 0x1012 procedure"));
            }
        }

        [Fact]
        public void CallsListsTheFramesLaidOutInMemory()
        {
            using (Library library = _InLeaf())
            {
                Assert.Equal("leaf - in sym.c at Line: 8\nmain - in sym.c at Line: 12\n", library.RunLines("sourcedebug Calls T0"));
            }
        }

        [Fact]
        public void ExpressionsReadVariablesLinesFormalsAndLocals()
        {
            using (Library library = _InLeaf())
            {
                Assert.Equal("0x29", library.Run("session Eval T0 counter"));
                Assert.Equal("0x8:0x1015", library.Run("session Eval T0 #12"));
                // 0x53 is 83, the formal a (41, at ebp+8) plus the local b (42, at ebp-4).
                Assert.Equal("0x53", library.Run("session Eval T0 a+b"));
            }
        }

        [Fact]
        public void AStructPointingToItsOwnTypeIsRead()
        {
            using (Library library = _InLeaf())
            {
                Assert.Equal("0x8:0x1025", library.Run("session Eval T0 head"));
                Assert.Equal("0x7", library.Run("session Eval T0 head.value"));
            }
        }

        [Fact]
        public void APointerToAStructWithAnArrayAndBaseTypesOfOtherSizesAreRead()
        {
            using (Library library = _InLeaf())
            {
                Assert.Equal("0x8:0x1031", library.Run("session Eval T0 recp"));
                // 0x3FC00000 is the raw bit pattern of a 4-byte IEEE 754 float, 1.5. 0xFFFE is the
                // 2-byte value -2 in two's complement.
                Assert.Equal("0x3FC00000", library.Run("session Eval T0 ratio"));
                Assert.Equal("0xFFFE", library.Run("session Eval T0 delta"));
            }
        }

        [Fact]
        public void AddressesNameTheirSymbolProcedureAndLine()
        {
            using (Library library = _InLeaf())
            {
                Assert.Equal("sym.main (Function)", library.Run("session Eval T0 0x1016 symbol"));
                Assert.Equal("sym.main", library.Run("session Eval T0 0x1016 procedure"));
                Assert.Equal("sym.c#12", library.Run("session Eval T0 0x1016 line"));
            }
        }

        // The image loaded for T0 in flat protected mode, stopped in leaf(41) at line 8 with b = 42,
        // called from main's line 12: leaf's frame at 0x7000 holds main's ebp and the return address.
        private static Library _InLeaf()
        {
            Library library = new Library();
            library.Run("sourcedebug Load T0 " + _image);
            // cr0 0x11 sets PE, so cs 0x8 is used as a protected-mode selector. eip 0x100d lies
            // inside leaf, and esp 0x6ffc sits 4 below ebp 0x7000.
            foreach (string register in new[] { "cr0 0x11", "cs 0x8", "eip 0x100d", "ebp 0x7000", "esp 0x6ffc" })
            {
                library.Run("control SetRegister T0 " + register);
            }
            // Little-endian dwords from 0x6ffc: 42 (b at ebp-4), 0x7010 (main's ebp saved at
            // 0x7000), 0x1020 (return address into main), 41 (argument a at ebp+8).
            library.Target.Memory.Write(0x6ffc, new byte[] { 42, 0, 0, 0, 0x10, 0x70, 0, 0, 0x20, 0x10, 0, 0, 41, 0, 0, 0 });
            // Returned undisposed: the caller owns it and disposes it with using.
            return library;
        }
    }
}
