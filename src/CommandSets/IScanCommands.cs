using System;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary
{
    /// <summary>
    /// The command set for JTAG and I2C scans and scan messages. A user holds only this interface (the
    /// DAL implementation is DalScanCommands), so it lists every public command of that class.
    /// </summary>
    public interface IScanCommands
    {
        /// <summary>Finds the length of a data register selected by an instruction and returns its contents and the TDI-TDO continuity.</summary>
        BitData Autoscandr(LNode device, UInt32 instruction, out String continuity);

        /// <summary>Finds the length of a data register selected by an instruction and returns its contents and the TDI-TDO continuity.</summary>
        BitData Autoscandr(LNode device, UInt32 instruction, UInt32 maxBitLength, out String continuity);

        /// <summary>Finds the length of a data register selected by an instruction and returns its contents.</summary>
        BitData AutoscandrRaw(LNode device, UInt32 instruction);

        /// <summary>Finds the length of a data register selected by an instruction and returns its contents.</summary>
        BitData AutoscandrRaw(LNode device, UInt32 instruction, UInt32 maxBitLength);

        /// <summary>Shifts bitCount bits through the device's data register (zeros or the given data) and returns the bits shifted out.</summary>
        BitData Drscan(LNode device, uint bitCount);

        /// <summary>Shifts bitCount bits through the device's data register (zeros or the given data) and returns the bits shifted out.</summary>
        BitData Drscan(LNode device, uint bitCount, object[] writeData);

        /// <summary>Shifts bitCount bits through the device's data register (zeros or the given data) and returns the bits shifted out.</summary>
        BitData Drscan(LNode device, uint bitCount, BitData writeData);

        /// <summary>Runs an I2C transfer on a debug port and returns the bytes read.</summary>
        BitData I2Cscan(uint debugPortNumber, BitData addressData, BitData writeData, uint readLength, bool hiSpeed);

        /// <summary>Loads an instruction, then shifts the selected data register and returns the bits shifted out.</summary>
        BitData Irdrscan(LNode device, uint instruction, uint bitCount);

        /// <summary>Like Irdrscan, then writes the read value back so the register is left unchanged.</summary>
        BitData Irdrscanreplace(LNode device, uint instruction, uint bitCount);

        /// <summary>Like Irdrscan, then reads the register again to verify what was written.</summary>
        BitData Irdrscanverify(LNode device, uint instruction, uint bitCount);

        /// <summary>Like Irdrscan, with the data register length found automatically.</summary>
        BitData Irdrscanauto(LNode device, uint instruction);

        /// <summary>Like Irdrscan, then writes the read value back so the register is left unchanged.</summary>
        BitData Irdrscanreplace(LNode device, uint instruction, BitData writeData);

        /// <summary>Like Irdrscan, then reads the register again to verify what was written.</summary>
        BitData Irdrscanverify(LNode device, uint instruction, BitData writeData);

        /// <summary>Like Irdrscan, with the data register length found automatically.</summary>
        BitData Irdrscanauto(LNode device, uint instruction, BitData writeData);

        /// <summary>Read-modify-write of the selected data register: only the bits set in the mask take the new data.</summary>
        BitData Irdrscanrmw(LNode device, uint instruction, BitData writeData, BitData maskData);

        /// <summary>Loads an instruction, then shifts the selected data register and returns the bits shifted out.</summary>
        BitData Irdrscan(LNode device, uint instruction, uint bitCount, object[] writeData);

        /// <summary>Loads an instruction, then shifts the selected data register and returns the bits shifted out.</summary>
        BitData Irdrscan(LNode device, uint instruction, BitData writeData);

        /// <summary>Loads an instruction into the device's instruction register.</summary>
        void Irscan(LNode device, uint instruction);

        /// <summary>Shifts bits through the data registers of a whole JTAG chain (no device selection).</summary>
        BitData RawDrscan(PNodeJtag scanChain, uint bitCount, BitData writeData);

        /// <summary>Shifts bits through the data registers of a whole JTAG chain (no device selection).</summary>
        BitData RawDrscan(PNodeJtag scanChain, uint bitCount);

        /// <summary>Shifts bits through the instruction registers of a whole JTAG chain (no device selection).</summary>
        BitData RawIrscan(PNodeJtag scanChain, uint bitCount, BitData writeData);

        /// <summary>Shifts bits through the instruction registers of a whole JTAG chain (no device selection).</summary>
        BitData RawIrscan(PNodeJtag scanChain, uint bitCount);

        /// <summary>Shifts the instruction registers, then the data registers, of a whole JTAG chain.</summary>
        BitData RawIrDrscan(PNodeJtag scanChain, uint irBitCount, BitData irWriteData, uint drBitCount, BitData drWriteData);

        /// <summary>Clears the scans collected in a message, keeping its devices.</summary>
        void Msgclear(MsgHandle msgHandle);

        /// <summary>Ends collecting scans for a message.</summary>
        void Msgclose(MsgHandle msgHandle);

        /// <summary>Returns the data shifted out by the last run of a message.</summary>
        BitData Msgdata(MsgHandle msgHandle);

        /// <summary>Deletes a message.</summary>
        void Msgdelete(MsgHandle msgHandle);

        /// <summary>Adds a data-register scan to a message.</summary>
        void Msgdr(MsgHandle msgHandle, uint bitCount);

        /// <summary>Adds a data-register scan to a message.</summary>
        void Msgdr(MsgHandle msgHandle, uint bitCount, Object[] writeValue);

        /// <summary>Adds a data-register scan to a message.</summary>
        void Msgdr(MsgHandle msgHandle, uint bitCount, BitData writeValue);

        /// <summary>Adds a data-register scan to a message.</summary>
        void Msgdr(MsgHandle msgHandle, uint bitCount, uint writeValue);

        /// <summary>Adds a data-register scan to a message.</summary>
        void Msgdr(MsgHandle msgHandle, uint bitCount, byte readwrite, Object[] writeValue, Byte? scanChain, Byte? scanTrigger, Byte? stopState, Byte? broadcastMode);

        /// <summary>Adds a data-register scan to a message.</summary>
        void Msgdr(MsgHandle msgHandle, uint bitCount, byte readwrite, BitData writeValue, Byte? scanChain, Byte? scanTrigger, Byte? stopState, Byte? broadcastMode);

        /// <summary>Adds a data-register scan to a message.</summary>
        void Msgdr(MsgHandle msgHandle, uint bitCount, byte readwrite, uint writeValue, Byte? scanChain, Byte? scanTrigger, Byte? stopState, Byte? broadcastMode);

        /// <summary>Adds an instruction-register scan to a message.</summary>
        void Msgir(MsgHandle msgHandle, uint writeValue);

        /// <summary>Adds an instruction-register scan to a message.</summary>
        void Msgir(MsgHandle msgHandle, uint bitCount, UInt32[] writeValue);

        /// <summary>Adds an instruction-register scan to a message.</summary>
        void Msgir(MsgHandle msgHandle, uint bitCount, BitData writeValue);

        /// <summary>Adds an instruction-register scan to a message.</summary>
        void Msgir(MsgHandle msgHandle, uint bitCount, uint writeValue);

        /// <summary>Adds an instruction-register scan to a message.</summary>
        void Msgir(MsgHandle msgHandle, uint bitCount, UInt32[] writeValue, Byte? readwrite, Byte? scanChain, Byte? scanTrigger, Byte? stopState, Byte? broadcastMode);

        /// <summary>Adds an instruction-register scan to a message.</summary>
        void Msgir(MsgHandle msgHandle, uint bitCount, BitData writeValue, Byte? readwrite, Byte? scanChain, Byte? scanTrigger, Byte? stopState, Byte? broadcastMode);

        /// <summary>Adds an instruction-register scan to a message.</summary>
        void Msgir(MsgHandle msgHandle, uint bitCount, uint writeValue, Byte? readwrite, Byte? scanChain, Byte? scanTrigger, Byte? stopState, Byte? broadcastMode);

        /// <summary>Loads a message from a file, for the given devices.</summary>
        MsgHandle Msgload(String filename, LNode[] devices);

        /// <summary>Loads a message from a file, for the given devices.</summary>
        MsgHandle Msgload(String filename, LNode device);

        /// <summary>Opens a message (a list of scans run together), optionally for the given devices.</summary>
        MsgHandle Msgopen();

        /// <summary>Opens a message (a list of scans run together), optionally for the given devices.</summary>
        MsgHandle Msgopen(LNode[] devices);

        /// <summary>Opens a message (a list of scans run together), optionally for the given devices.</summary>
        MsgHandle Msgopen(LNode device);

        /// <summary>Returns the number of bytes a run of the message shifts out.</summary>
        UInt32 Msgreturndatasize(MsgHandle msgHandle);

        /// <summary>Returns the number of bytes a run of the message shifts out.</summary>
        UInt32 Msgreturndatasize(MsgHandle msgHandle, LNode[] devices);

        /// <summary>Returns the number of bytes a run of the message shifts out.</summary>
        UInt32 Msgreturndatasize(MsgHandle msgHandle, LNode device);

        /// <summary>Saves a message to a file.</summary>
        void Msgsave(MsgHandle msgHandle, string filename);

        /// <summary>Runs a message (on its own devices or the given ones) and returns the data shifted out.</summary>
        BitData Msgscan(MsgHandle msgHandle);

        /// <summary>Runs a message (on its own devices or the given ones) and returns the data shifted out.</summary>
        BitData Msgscan(MsgHandle msgHandle, LNode[] devices);

        /// <summary>Runs a message (on its own devices or the given ones) and returns the data shifted out.</summary>
        BitData Msgscan(MsgHandle msgHandle, LNode device);

        /// <summary>Adds a delay, in ticks, to a message.</summary>
        void Msgtimedelay(MsgHandle msgHandle, uint timedelay);

        /// <summary>Adds a delay, in ticks, to a message.</summary>
        void Msgtimedelay(MsgHandle msgHandle, uint timedelay, Byte scanTrigger);
    }
}
