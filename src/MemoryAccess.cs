using System;
using System.Text;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using log4net;

using Intel.DAL.Common.IState;
using Intel.DAL.Builders;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.Job;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.TargetTopology;


namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    /// <summary>
    /// Memory reading routines
    /// </summary>
    class MemoryAccess
    {
        /// <summary>
        /// One logger per class type, shared by all log calls in this instance.
        /// </summary>
        private readonly ILog _log = LogManager.GetLogger(typeof(MemoryAccess));

        ICmdLibControl _control;

        public MemoryAccess(ICmdLibControl control)
        {
            _control = control;
        }


        /// <summary>
        /// Find the ceiling against a given start address
        /// </summary>
        /// <param name="startAddress">This is the starting address used to get ceiling value</param>
        /// <returns>returns the last ceiling point of memory</returns>
        public TargAddr MemoryCeiling(LNodeThread thread, TargAddr startAddress)
        {
            _log.DebugFormat(" Enter MemoryCeiling() with address {0} ", startAddress.ToString());

            IJobService JobSvc = _control.ServiceBroker.GetService<IJobService>();
            IJob job = JobSvc.CreateJob("MemCeiling");

            IBuilderMemAddr builder = JobSvc.GetBuilder<IBuilderMemAddr>(job.Main);
            IBuilderFlowControl flowBuilder = JobSvc.GetBuilder<IBuilderFlowControl>(job.Main);
            // Every job built here opens a safe-cancel section before queuing its memory
            // operation, so the operation sits inside that section.
            flowBuilder.SafeCancelSectionStart();
            
            TargAddr addr = null;

            //Set memory Ceiling to the startAddress, return value is ignored
            builder.MemCeiling(startAddress);

            //all that is to be returned is the address
            try
            {
                // The job result is read as state and only its "address" entry is used; a missing
                // or differently typed entry yields null rather than an exception.
                addr = ((IStateAccess)_control.ExecuteJob(job, thread)).ReadObj("address") as TargAddr;

                // Logs an offset of 0 when no address came back, so a null result and a zero
                // ceiling look the same in the log.
                _log.DebugFormat(" MemoryCeiling() : Ceiling or Top of memory offset{0}", addr != null ? addr.Offset : 0);

            }
            catch (Exception exc)
            {
                _log.DebugFormat("MemoryCeiling(): {0}", exc.Message);
                // The exception is logged and rethrown unchanged, so callers still see the
                // original failure.
                throw;
            }


            return addr;
        }

        /// <summary>
        /// Resolve a command line address being read from memory into a target address that can be
        /// used by the services.
        /// </summary>
        /// <param name="thread">The thread to be read from.</param>
        /// <param name="address">The address provided. Always assumed to be in "primary"/"device" target
        /// address space, eg. "linear" address space.</param>
        /// <param name="isCode">True if the access will be for instructions. This influences the type
        /// of target address.</param>
        /// <returns>The resulting target address.</returns>
        public TargAddr ResolveToAddress(LNodeThread thread, Address address, bool isCode)
        {
            TargAddr targetAddress = null;
            // An already resolved target address is reused unless the address was given raw; a raw
            // address, or one with no target address, is evaluated against the thread.
            if (address.Type != Address.AddressType.RAW_ADDRESS && address.TargetAddress != null)
            {
                targetAddress = address.TargetAddress;
            }
            else
            {
                // The access kind picks the logical address space: instruction reads resolve as
                // code, everything else as data.
                string logicalAddressType = (isCode ? "code" : "data");
                targetAddress = AddressConverter.EvaluateToAddress(thread, address.RawAddress, "virtual", logicalAddressType, _control);
            }
            return targetAddress;
        }

        /// <summary>
        /// Convert a data size to access width.
        /// </summary>
        /// <param name="dataSize">The data size. Supported data sizes are 1, 2, 4, 8, 16 bytes.</param>
        /// <returns>The data size enum.</returns>
        public EAccessWidth DataSizeToAccessWidth(uint dataSize)
        {
            EAccessWidth width = EAccessWidth.W_BYTE;
            // Only the five power-of-two widths map to an access width; any other size, including
            // zero, throws.
            switch (dataSize)
            {
                case 1:
                    width = EAccessWidth.W_BYTE;
                    break;
                case 2:
                    width = EAccessWidth.W_WORD;
                    break;
                case 4:
                    width = EAccessWidth.W_DWORD;
                    break;
                case 8:
                    width = EAccessWidth.W_QWORD;
                    break;
                case 16:
                    width = EAccessWidth.W_OWORD;
                    break;
                default:
                    throw new CommandsErrorException(string.Format("Unsupported data size: {0}", dataSize));
            }
            return width;
        }

        /// <summary>
        /// Read a single unit from memory.
        /// </summary>
        /// <param name="thread">The thread for the memory address context.</param>
        /// <param name="address">The memory address to be read.</param>
        /// <param name="dataSize">The size (in bytes) for the memory read. Supported sizes are 1, 2, 4, 8 and 16 bytes.</param>
        /// <returns>The data read from memory.</returns>
        public BitData ReadMemorySingle(LNodeThread thread, Address address, uint dataSize)
        {
            _log.DebugFormat("ReadMemorySingle(thread = '{0}', address = {1}, dataSize = {2}) in",
                        thread.Name, address, dataSize);

            // Single reads always resolve the address as data, never as code.
            TargAddr targetAddress = ResolveToAddress(thread, address, false);

            // Create the memory read job.
            IJobService jobSvc = _control.ServiceBroker.GetService<IJobService>();
            IJob job = jobSvc.CreateJob("MemValueReadJob");

            IBuilderMemAddr builder = jobSvc.GetBuilder<IBuilderMemAddr>(job.Main);

            IBuilderFlowControl flowBuilder = jobSvc.GetBuilder<IBuilderFlowControl>(job.Main);
            flowBuilder.SafeCancelSectionStart();

            EAccessWidth width = DataSizeToAccessWidth(dataSize);
            // Exactly one unit of the chosen width is read.
            builder.MemRead(targetAddress, 1, width);

            // Returns null when the job state holds no "memory" entry of type BitData.
            BitData data = ((IStateAccess)_control.ExecuteJob(job, thread)).Read("memory") as BitData;
            _log.DebugFormat("ReadMemorySingle() out: data = {0}", data);
            return data;
        }

        /// <summary>
        /// Read from memory. The works for single or units with a specific dataSize or arbitrary sizes that
        /// do not divide evenly.
        /// </summary>
        /// <param name="thread">The thread.</param>
        /// <param name="address">The memory address to be read.</param>
        /// <param name="dataSize">The unit size (in bytes) of the memory access. Set to zero for arbitrary unit.</param>
        /// <param name="count">The count of units in the memory access. If dataSize is zero then this is assumed to be an arbitrary unit.</param>
        /// <returns>The data object holding the results of the read.</returns>
        public BitData ReadMemory(LNodeThread thread, Address address, uint dataSize, uint count)
        {

            _log.DebugFormat("ReadMemory(thread = '{0}', address = {1}, dataSize = {2}, count = {3}) in",
                    thread.Name, address, dataSize, count);


            // Compute total bytes.
            ulong totalSize = (ulong)dataSize * (ulong)count;
            // A zero data size means count is already a byte total, e.g. dataSize 0 and count 37
            // reads 37 bytes.
            if (dataSize == 0)
            {
                totalSize = count;
            }
            // The product is formed in 64 bits so it cannot wrap; anything at or above
            // uint.MaxValue is rejected before being narrowed to uint for the read. For example 16
            // bytes times 0x10000000 units is 0x100000000 and throws.
            if (totalSize >= uint.MaxValue)
            {
                string message = string.Format("{0} elements at {1} byte(s) per elements is too large.", count, dataSize);
                Exception ex = new ArgumentOutOfRangeException("count", message);
                _log.Error(ex);
                throw ex;
            }

            TargAddr targetAddress = ResolveToAddress(thread, address, false);

            // Create the memory read job.
            IJobService jobSvc = _control.ServiceBroker.GetService<IJobService>();
            IJob job = jobSvc.CreateJob("MemBlockReadJob");

            IBuilderMemAddr builder = jobSvc.GetBuilder<IBuilderMemAddr>(job.Main);
            IBuilderFlowControl flowBuilder = jobSvc.GetBuilder<IBuilderFlowControl>(job.Main);
            flowBuilder.SafeCancelSectionStart();

            // Zero size becomes a plain byte-length read; otherwise count units of the given width
            // are read.
            if (dataSize == 0)
            {
                builder.MemRead(targetAddress, (uint)totalSize);
            }
            else
            {
                EAccessWidth width = DataSizeToAccessWidth(dataSize);
                builder.MemRead(targetAddress, count, width);
            }
            BitData data = ((IStateAccess)_control.ExecuteJob(job, thread)).Read("memory") as BitData;

            _log.DebugFormat("ReadMemory() out: data = {0}", data);
            return data;
        }


        /// <summary>
        /// Read from memory.
        /// </summary>
        /// <param name="thread">The thread.</param>
        /// <param name="address">The memory address to be read.</param>
        /// <param name="dataSize">The unit size (in bytes) of the memory access. Set to zero for arbitrary unit.</param>
        /// <param name="count">The count of units in the memory access. If dataSize is zero then this is assumed to be an arbitrary unit.</param>
        /// <returns>The data object holding the results of the read.</returns>
        public BitData ReadMemory(LNodeThread thread, TargAddr address, uint count, uint dataSize)
        {
            // This overload takes count before dataSize, the reverse of the Address overload, and
            // does no size check of its own.
            _log.DebugFormat("ReadMemory(thread = '{0}', address = {1}, count = {2}) in",
                thread.Name, address, count);

            // Create the memory read job.
            IJobService jobSvc = _control.ServiceBroker.GetService<IJobService>();
            IJob job = jobSvc.CreateJob("MemBlockReadForAsmJob");

            IBuilderMemAddr builder = jobSvc.GetBuilder<IBuilderMemAddr>(job.Main);
            IBuilderFlowControl flowBuilder = jobSvc.GetBuilder<IBuilderFlowControl>(job.Main);
            flowBuilder.SafeCancelSectionStart();

            // With dataSize zero, count is passed as a byte length.
            if (dataSize == 0)
            {
                builder.MemRead(address, count);
            }
            else
            {
                EAccessWidth width = DataSizeToAccessWidth(dataSize);
                builder.MemRead(address, count, width);
            }
            BitData data = ((IStateAccess)_control.ExecuteJob(job, thread)).Read("memory") as BitData;

            _log.DebugFormat("ReadMemory() out: data = {0}", data);
            return data;
        }

        /// <summary>
        /// Read from memory. Assumes a 1-byte per unit data size.
        /// </summary>
        /// <param name="thread">The thread.</param>
        /// <param name="address">The memory address to be read.</param>
        /// <param name="count">The count of 1-byte units in the memory access.</param>
        /// <returns>The data object holding the results of the read.</returns>
        public BitData ReadMemory(LNodeThread thread, TargAddr address, uint count)
        {
            // Passes zero as the data size, so count is treated as a byte length.
            return ReadMemory(thread, address, count, 0);
        }

        /// <summary>
        /// Write to memory.
        /// </summary>
        /// <param name="thread">The thread.</param>
        /// <param name="address">The memory address.</param>
        /// <param name="value">The data to write to memory.</param>
        /// <param name="dataSize">The unit size (in bytes) of the memory access. Set to zero for arbitrary unit.</param>
        public void WriteMemory(LNodeThread thread, TargAddr address, BitData value, uint dataSize)
        {
            _log.DebugFormat("WriteMemory(thread = '{0}', address = {1}, value = {2}) in",
                thread.Name, address, value);

            // Create the write job.
            IJobService jobSvc = _control.ServiceBroker.GetService<IJobService>();
            IJob job = jobSvc.CreateJob("MemBlockWriteForAsmJob");

            IBuilderMemAddr builder = jobSvc.GetBuilder<IBuilderMemAddr>(job.Main);
            IBuilderFlowControl flowBuilder = jobSvc.GetBuilder<IBuilderFlowControl>(job.Main);
            flowBuilder.SafeCancelSectionStart();
            // Zero size writes the value at its own length; otherwise the value is written in
            // units of the given width.
            if (dataSize == 0)
            {
                // Arbitrary length value.
                builder.MemWrite(address, value);
            }
            else
            {
                EAccessWidth width = DataSizeToAccessWidth(dataSize);
                builder.MemWrite(address, value, width);
            }
            
            // Execute the job.
            IExecutionReceipt job_receipt = job.Execute(thread);
            try
            {
                job_receipt.WaitCompletion();
            }
            finally
            {
                job_receipt.Dispose();
            }

            _log.DebugFormat("WriteMemory()");
        }

        public void WriteMemory(LNodeThread thread, TargAddr address, uint count, BitData value)
        {
            // The count argument is ignored; the value is written at its own length.
            WriteMemory(thread, address, value, 0);
        }

        /// <summary>
        /// Write a single unit to memory.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2233:OperationsShouldNotOverflow", MessageId = "dataSize-1", Justification="Checked by Contract")]
        public void WriteMemorySingle(LNodeThread thread, Address address, uint dataSize, BitData data)
        {
            _log.DebugFormat("WriteMemorySingle(thread = '{0}', (Address) address = {1}, dataSize = {2}, data = {3}) in",
                thread.Name, address, dataSize, data);

            TargAddr targetAddress = ResolveToAddress(thread, address, false);

            // Create the memory write job.
            IJobService jobSvc = _control.ServiceBroker.GetService<IJobService>();
            IJob job = jobSvc.CreateJob("MemValueWriteJob");

            IBuilderMemAddr builder = jobSvc.GetBuilder<IBuilderMemAddr>(job.Main);
            IBuilderFlowControl flowBuilder = jobSvc.GetBuilder<IBuilderFlowControl>(job.Main);
            flowBuilder.SafeCancelSectionStart();

            // Build the request.
            EAccessWidth width = DataSizeToAccessWidth(dataSize);
            builder.MemWrite(targetAddress, data, width);
 
            // Execute the job.
            _control.ExecuteJobNoData(job, thread);

            _log.Debug("WriteMemorySingle() out");
        }

        /// <summary>
        /// Write to memory.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2233:OperationsShouldNotOverflow", MessageId = "dataSize-1", Justification="Checked by Contract")]
        public void WriteMemory(LNodeThread thread, Address address, uint dataSize, uint count, BitData data)
        {
            _log.DebugFormat("WriteMemory(thread = '{0}', (Address) address = {1}, dataSize = {2}, count = {3}, data = {4}) in",
                thread.Name, address, dataSize, count, data);

            TargAddr targetAddress = ResolveToAddress(thread, address, false);

            // Create the memory write job.
            IJobService jobSvc = _control.ServiceBroker.GetService<IJobService>();
            IJob job = jobSvc.CreateJob("MemBlockWriteJob");

            IBuilderMemAddr builder = jobSvc.GetBuilder<IBuilderMemAddr>(job.Main);
            IBuilderFlowControl flowBuilder = jobSvc.GetBuilder<IBuilderFlowControl>(job.Main);
            flowBuilder.SafeCancelSectionStart();

            // Build the request.
            if (dataSize == 0)
            {
                builder.MemWrite(targetAddress, data);
            }
            else
            {
                EAccessWidth width = DataSizeToAccessWidth(dataSize);
                builder.MemWrite(targetAddress, data, width);
            }
 
            // Execute the job.
            _control.ExecuteJobNoData(job, thread);

            _log.Debug("WriteMemory() out");
        }


        /// <summary>
        /// The ulong address is always taken as physical, and the data is written in byte units.
        /// </summary>
        public void WriteMemory(LNodeThread thread, ulong address, BitData data)
        {
            _log.DebugFormat("WriteMemory(thread = '{0}', (ulong) address = {1}, data = {2}) in",
            thread.Name, address, data);

            // Non-zero exactly when BitSize is non-zero, so an empty value skips the job entirely.
            if (data.BitSize * 8 != 0)
            {
                // Create the memory write job.
                IJobService jobSvc = _control.ServiceBroker.GetService<IJobService>();
                IJob job = jobSvc.CreateJob("MemBlockWriteForAsmJob");

                IBuilderMemAddr builder = jobSvc.GetBuilder<IBuilderMemAddr>(job.Main);
                IBuilderFlowControl flowBuilder = jobSvc.GetBuilder<IBuilderFlowControl>(job.Main);
                flowBuilder.SafeCancelSectionStart();

                EAccessWidth width = EAccessWidth.W_BYTE;
                builder.MemWrite(new Intel.DAL.Builders.TargAddrPhysical(address), data, width);

                _control.ExecuteJobNoData(job, thread);
            }

            _log.Debug("WriteMemory() out");
        }

        /// <summary>
        /// Copy a BitData into a ulong array
        /// </summary>
        /// <param name="data">The bit data.</param>
        /// <param name="count">The number of data units to copy (in dataSize)</param>
        /// <param name="dataSize">The unit size (in bytes) of the memory access. Set to zero for arbitrary unit.</param>
        /// <returns>The ulong array.</returns>
        public static ulong[] BitDataToUInt64Array(BitData data, uint count, uint dataSize)
        {
            // Zero size is treated as one byte per unit.
            if (dataSize == 0)
            {
                dataSize = 1;
            }

            ulong[] result = new ulong[count];

            int bitStart = 0;
            // Units are packed back to back from bit 0, e.g. dataSize 4 and count 3 extracts bits
            // 0, 32 and 64, 32 bits each.
            int bitSize = (int)(8 * dataSize);
            for (uint i = 0; i < count; ++i)
            {
                result[i] = data.Extract64(bitStart, bitSize);
                bitStart += bitSize;
            }

            return result;
        }

        /// <summary>
        /// Copy a UInt64 array into a BitData.
        /// </summary>
        /// <param name="values">The memory access values.</param>
        /// <param name="count">The number of data units to copy (in dataSize)</param>
        /// <param name="dataSize">The unit size (in bytes) of the memory access. Set to zero for arbitrary unit.</param>
        /// <returns>The bit data.</returns>
        [SuppressMessage("Microsoft.Usage", "CA2233:OperationsShouldNotOverflow", MessageId = "valIndex+1", Justification="Checked by Contract.")]
        public static BitData UInt64ArrayToBitData(ulong[] values, uint count, uint dataSize)
        {
            // Zero size is treated as one byte per unit, as in BitDataToUInt64Array.
            if (dataSize == 0)
            {
                dataSize = 1;
            }

            int bitSize = (int)(dataSize * 8);
            // The result holds count units exactly, e.g. count 5 at dataSize 2 gives 80 bits.
            BitData result = new BitData((int)(bitSize * (uint)count));
            int bitStart = 0;
            int valIndex = 0;
            int valueLength = values.Length;

            for (uint i = 0; i < count; ++i)
            {
                // When values is shorter than count, it wraps back to its first element, so {1, 2}
                // with count 5 deposits 1, 2, 1, 2, 1. An empty values array throws on the first
                // unit.
                result.Deposit(bitStart, bitSize, values[valIndex]);
                ++valIndex;
                if (valIndex >= valueLength)
                {
                    valIndex = 0;
                }
                bitStart += bitSize;
            }
            return result;
        }

        /// <summary>
        /// Format the memory dump
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2233:OperationsShouldNotOverflow", MessageId = "+count", Justification="Checked by Contract.")]
        public string FormatMemoryDump(LNodeThread thread, Address address, uint count, uint dataSize, BitData data)
        {
            string format = string.Empty;
            // Units per line are chosen so each hex line covers 16 bytes; only the byte layout
            // also gets an ASCII column.
            uint dataCountPerLine = 8; // Number of chars to print per line.
            bool printAsciiString = false;

            if (dataSize == 0)
                dataSize = 1;

            switch (dataSize)
            {
                case 2:
                    format = "{0:x4} ";
                    dataCountPerLine = 8;
                    break;
                case 4:
                    format = "{0:x8} ";
                    dataCountPerLine = 4;
                    break;
                case 8:
                    format = "{0:x16} ";
                    dataCountPerLine = 2;
                    break;
                case 16:
                    format = "{1:x16}{0:x16} ";
                    dataCountPerLine = 1;
                    break;
                // Any size other than 2, 4, 8 or 16 falls back to the byte layout.
                default:
                    format = "{0:x2} ";
                    dataCountPerLine = 16;
                    printAsciiString = true;
                    break;
            }

            StringBuilder buff = new StringBuilder();
            int dataIndex = 0;
            int bitDataSize = 8 * (int)dataSize;

            // The address is resolved once and its offset is advanced in place on each line, so
            // line addresses step by 16 bytes.
            TargAddr targetAddress = ResolveToAddress(thread, address, false);

            for (uint i = 0; i < count; i += dataCountPerLine)
            {
                // Write indexed address for each line.
                int dataStart = dataIndex;
                buff.AppendFormat("{0:20}: ", targetAddress);
                // Widths below 8 bytes go through Extract; 8 byte units are read with ReadUInt64,
                // and 16 byte units as two of them, the high half printed first.
                if (dataSize < 8)
                {
                    // Print data characters for lower widths.
                    uint j;
                    for (j = 0; j < dataCountPerLine && j + i < count; ++j)
                    {
                        buff.AppendFormat(format, data.Extract(dataIndex, bitDataSize));
                        dataIndex += bitDataSize;
                    }

                    if (printAsciiString)
                    {
                        // A short last line is padded by three characters per missing unit, each
                        // unit being two hex digits and a space, so the ASCII column stays
                        // aligned.
                        if (j < dataCountPerLine)
                        {
                            // Blank space, if we aren't out on a full line.
                            buff.Append(new string(' ', (int)((dataCountPerLine - j) * 3)));
                        }

                        buff.Append(' ');

                        // The ASCII pass reads the same units again, starting from this line's
                        // first bit.
                        int anIndex = dataStart;
                        for (j = 0; j < dataCountPerLine && j + i < count; ++j)
                        {
                            uint b = data.Extract(anIndex, bitDataSize);
                            // Bytes outside printable ASCII, 0x20 through 0x7E, are shown as '.'.
                            if (b < 0x20 || b > 0x7E)
                                b = '.';
                            buff.AppendFormat("{0}", (char)b);
                            anIndex += bitDataSize;
                        }
                    }
                }
                else
                {
                    for (uint j = 0; j < dataCountPerLine && j + i < count; ++j)
                    {
                        buff.AppendFormat(format, data.ReadUInt64(dataIndex),
                                          (dataSize == 16) ? data.ReadUInt64(dataIndex + 64) : 0);
                        dataIndex += bitDataSize;
                    }
                }

                buff.Append("\n");
                // Advances by a full line of bytes even on a short last line; the address is not
                // used afterwards.
                targetAddress.Offset += dataCountPerLine * dataSize;
            }

            return buff.ToString();
        }
    }
}
