/*
 * Drives the scan command set of a fresh Library through text commands such as "scan Irdrscan T0
 * 0x10 16", comparing each returned hex string or error text. Each test opens its own Library in a
 * using block, so the simulated target starts clean and is disposed afterwards. Within a test the
 * order of commands matters, because later scans read back data registers written by earlier ones.
 * The message tests carry the handle string returned by Msgopen through adding commands, closing,
 * scanning, saving, loading and deleting.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.CommandsLibrary;
using Intel.DAL.Services.CommandsLibrary.Common;
using Xunit;

namespace Tests
{
    /// <summary>
    /// JTAG scans and scan messages (J5.1-J5.4, J5.6-J5.8).
    /// </summary>
    public class ScanTests
    {
        [Fact]
        public void IdcodeScansOutAndWrittenDrReadsBack()
        {
            using (Library library = new Library())
            {
                // IR 2 is loaded alone first, so the 32-bit Drscan that follows reads the register
                // it selects and returns 0x0a0b0013.
                Assert.Equal("ok", library.Run("scan Irscan T0 2"));
                Assert.Equal("0x0a0b0013", library.Run("scan Drscan T0 32"));
                // The warning is only looked for somewhere in Printed after these scans; it is not
                // tied to one command.
                Assert.Contains(library.Printed, p => p.Contains("Manual scans mode is not enabled"));
                // IR 0x10 selects a 16-bit register that starts at zero. The later Drscan with
                // 0xbeef shifts out the old 0x0000, and the final Irdrscan returns 0xbeef, so the
                // register keeps what was shifted in.
                Assert.Equal("0x0000", library.Run("scan Irdrscan T0 0x10 16"));
                // Irscan on its own leaves IR at 0x10, so the plain Drscan after it reaches the
                // same register.
                Assert.Equal("ok", library.Run("scan Irscan T0 0x10"));
                Assert.Equal("0x0000", library.Run("scan Drscan T0 16 0xbeef"));
                Assert.Equal("0xbeef", library.Run("scan Irdrscan T0 0x10 16"));
            }
        }

        [Fact]
        public void DrVariantsMergeVerifyAndFindTheLength()
        {
            using (Library library = new Library())
            {
                // Read-modify-write with value 0xbeef and mask 0x00ff returns the old 0x0000 and
                // changes only the masked low byte, so the register then holds 0x00ef.
                Assert.Equal("0x0000", library.Run("scan Irdrscanrmw T0 0x10 0xbeef 0x00ff"));
                // Replace and then verify both see 0x00ef. The plain read after them returns
                // 0x0000.
                Assert.Equal("0x00ef", library.Run("scan Irdrscanreplace T0 0x10 16"));
                Assert.Equal("0x00ef", library.Run("scan Irdrscanverify T0 0x10 16"));
                Assert.Equal("0x0000", library.Run("scan Irdrscan T0 0x10 16"));
                // No length is given. The five zero bytes returned show that a 40-bit register was
                // found behind IR 0x11.
                Assert.Equal("0x0000000000", library.Run("scan Irdrscanauto T0 0x11"));
            }
        }

        [Fact]
        public void RawScansGoThroughTheWholeChain()
        {
            using (Library library = new Library())
            {
                // Raw scans name JtagChain0 rather than a thread, so the 24 IR bits span the whole
                // chain.
                Assert.Equal("0x010101", library.Run("scan RawIrscan JtagChain0 24 0xffffff"));
                Assert.Equal("0x08", library.Run("scan RawDrscan JtagChain0 8 0x01"));
                // The combined form takes the IR length and value, then the DR length and value,
                // and returns only the DR result, 0x08, the same as the separate raw DR scan.
                Assert.Equal("0x08", library.Run("scan RawIrDrscan JtagChain0 24 0xffffff 8 0x01"));
            }
        }

        [Fact]
        public void DrLengthAndContentsAreDiscovered()
        {
            using (Library library = new Library())
            {
                // RunLines joins output lines with \n. Autoscandr gives the 40-bit value and then
                // a continuity line.
                Assert.Equal("0x0000000000\ncontinuity = Continuous", library.RunLines("scan Autoscandr T0 0x11"));
                // T2 with argument 2 returns 0x0a0b1013, which differs from the 0x0a0b0013 that T0
                // gives through IR 2.
                Assert.Equal("0x0a0b1013", library.Run("scan AutoscandrRaw T2 2"));
            }
        }

        [Fact]
        public void MessageIsBuiltAndClosed()
        {
            using (Library library = new Library())
            {
                // The returned handle is pasted into every later message command.
                string h = library.Run("scan Msgopen T0");
                // scanTrigger 1 must not stop the IR shift (stopState is the stop state).
                library.Run("scan Msgir " + h + " 8 0x11 0 null 1 null 0");
                // The 40-bit DR is given no value, and Msgscan later returns five zero bytes for
                // it.
                library.Run("scan Msgdr " + h + " 40");
                library.Run("scan Msgtimedelay " + h + " 100");
                // After Msgclose no command can be added, but the closed message can still be
                // scanned.
                Assert.Equal("ok", library.Run("scan Msgclose " + h));
                Assert.Equal("error: Message scan is closed, no more commands can be added.", library.Run("scan Msgdr " + h + " 8"));
                Assert.Equal("0x0000000000", library.Run("scan Msgscan " + h));
                // Msgclear empties the message and allows commands again: a single 8-bit DR then
                // scans as one byte, 0x00.
                Assert.Equal("ok", library.Run("scan Msgclear " + h));
                library.Run("scan Msgdr " + h + " 8");
                Assert.Equal("0x00", library.Run("scan Msgscan " + h));
            }
        }

        [Fact]
        public void MessageRunsAndGivesItsDataAndSize()
        {
            using (Library library = new Library())
            {
                string h = library.Run("scan Msgopen T0");
                library.Run("scan Msgir " + h + " 8 2 1 null null null 0");
                library.Run("scan Msgdr " + h + " 32");
                // The size is known before any scan: 8 IR bits plus 32 DR bits make 40 bits, 5
                // bytes, matching the 0x0a0b001301 returned later.
                Assert.Equal("5", library.Run("scan Msgreturndatasize " + h));
                // Msgdata fails until the message has been scanned. Afterwards it returns the same
                // bytes Msgscan gave.
                Assert.Equal("error: Cannot retrieve data from scan: message has not been scanned in.", library.Run("scan Msgdata " + h));
                Assert.Equal("0x0a0b001301", library.Run("scan Msgscan " + h));
                Assert.Equal("0x0a0b001301", library.Run("scan Msgdata " + h));
            }
        }

        [Fact]
        public void SavedMessageLoadsRunsAndTakesMoreScans()
        {
            // The temporary file is deleted in finally, so it is removed even when an assertion
            // fails.
            string file = Path.GetTempFileName();
            try
            {
                using (Library library = new Library())
                {
                    string h = library.Run("scan Msgopen T0");
                    library.Run("scan Msgir " + h + " 0x10");
                    library.Run("scan Msgdr " + h + " 16 0xbeef");
                    library.Run("scan Msgtimedelay " + h + " 100");
                    // The first run shifts out the old 0x0000 and writes 0xbeef, and the second
                    // run returns that 0xbeef, so one message can be scanned repeatedly.
                    Assert.Equal("0x0000", library.Run("scan Msgscan " + h));
                    Assert.Equal("0xbeef", library.Run("scan Msgscan " + h));
                    Assert.Equal("ok", library.Run("scan Msgsave " + h + " " + file));
                    // Msgload takes the file and a thread and returns a new handle. The saved DR
                    // shifts out the 0xbeef already held and writes it again; the added 16-bit DR
                    // reads it back, giving 0xbeefbeef.
                    string loaded = library.Run("scan Msgload " + file + " T0");
                    library.Run("scan Msgdr " + loaded + " 16");
                    Assert.Equal("0xbeefbeef", library.Run("scan Msgscan " + loaded));
                    // A file holding what no saved message holds is refused while it is read.
                    using (Stream stream = File.Create(file))
                    {
                        // The file is overwritten with a string, a uint and a StringBuilder in
                        // that order. Msgload rejects the StringBuilder by its type name.
                        BinaryFormatter formatter = new BinaryFormatter();
                        formatter.Serialize(stream, "ScanJob");
                        formatter.Serialize(stream, 0u);
                        formatter.Serialize(stream, new StringBuilder("no procedure"));
                    }
                    Assert.Equal("error: A saved message cannot hold 'System.Text.StringBuilder'.", library.Run("scan Msgload " + file + " T0"));
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void WriteOnlyBroadcastsNeedNoDevicesAtOpen()
        {
            using (Library library = new Library())
            {
                // Msgopen without a thread. The IR and the first DR use the long argument form
                // with trailing nulls, and the thread is named only at Msgscan.
                string h = library.Run("scan Msgopen");
                Assert.Equal("ok", library.Run("scan Msgir " + h + " 8 0x10 0 null null null null"));
                Assert.Equal("ok", library.Run("scan Msgdr " + h + " 16 0 0xcafe null null null null"));
                library.Run("scan Msgdr " + h + " 16");
                // The trailing 16-bit DR reads back 0xcafe, written by the DR before it.
                Assert.Equal("0xcafe", library.Run("scan Msgscan " + h + " T0"));
                // The same sequence runs through IScanCommands directly. The DR value goes in as
                // an object[] holding a ushort, and Msgscan returns BitData whose ToHex gives
                // 0xbeef.
                IScanCommands scan = library.Control.CommandSets.GetScanCommands();
                MsgHandle m = scan.Msgopen();
                scan.Msgir(m, 8, new BitData(8, 0x10), 0, null, null, null, null);
                scan.Msgdr(m, 16, 0, new object[] { (ushort)0xbeef }, null, null, null, null);
                scan.Msgdr(m, 16);
                Assert.Equal("0xbeef", scan.Msgscan(m, library.Control.GetThread("T0")).ToHex());
            }
        }

        [Fact]
        public void DeletedHandleAndEmptyFileNameAreRefused()
        {
            using (Library library = new Library())
            {
                string h = library.Run("scan Msgopen T0");
                Assert.Equal("ok", library.Run("scan Msgdelete " + h));
                // A handle passed to Msgdelete is rejected afterwards.
                Assert.Equal("error: Invalid message scan handle", library.Run("scan Msgscan " + h));
                // An empty quoted file name fails the argument check, and the parameter name
                // appears in the message.
                Assert.Equal("error: Filename cannot be empty or null (Parameter 'filename')", library.Run("scan Msgload \"\" T0"));
            }
        }
    }
}
