using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Intel.DAL.Builders;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.TargetTopology;
using log4net;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    /// <summary>
    /// Defines the ?dalapi? scan commands for the DAL's XML command language.
    /// </summary>
    /// <remarks>
    /// The ?scan command? or ?msg? λcommands are responsible for manipulation of 
    /// messages which are the overall TAP communication objects. Scan commands 
    /// are supported by the initiate flow according to the scan granularity.
    /// </remarks>
    public class DalScanCommands : MarshalByRefObject, IScanCommands
    {
        /// <summary>
        /// This constant defines the maximum length for a DR scan.
        /// </summary>
        public const uint MAX_DR_LENGTH = 0x8000;

        #region Message Scan Constants

        /// <summary>Set to ?0? to specify that scan data will be written, but not scanned out:
        /// <example>scan.msg(Message1, 2, WRITE_ONLY, address) - write ?address? into Message1</example>
        /// </summary>
        public const Byte WRITE_ONLY = 0;

        /// <summary>Set to ?1? to specify that scan data will be both written to the target and read back from the target:
        /// <example>scan.msg(Message1, 2, READWRITE, address) - write and read ?address? into Message1</example>
        /// </summary>
        public const Byte READWRITE = 1;

        /// <summary>Set to ?2? to specify that scan data will only be read back from the target to the IPM host; no write will occur:
        /// <example>scan.msg(Message1, 8, READ_ONLY0) - read 8 bits from Message1</example>
        /// </summary>
        public const Byte READ_ONLY0 = 2;

        /// <summary>Set to ?3? to specify that scan data will only be read back from the target to the IPM host?but the TAP will not be transitioned to its new state:
        /// <example>scan.msg(Message1, 8, READ_ONLY1) - read 8 bits from Message1, but don?t exit the DR</example>
        /// </summary>
        public const Byte READ_ONLY1 = 3;

        /// <summary>
        /// Leave in RTI at the end of the message.
        /// </summary>
        public const Byte STATE_RTI = 0;

        /// <summary>
        /// Leave in Capture-pause at the end of the message.
        /// </summary>
        public const Byte STATE_CAPTUREPAUSE = 1;

        /// <summary>
        /// Leave in Pause at the end of the message.
        /// </summary>
        public const Byte STATE_PAUSE = 2;

        /// <summary>
        /// Leave in Capture-RTI at the end of the message.
        /// </summary>
        public const Byte STATE_CAPTURERTI = 3;

        /// <summary>
        /// Leave in RTI-Dual at the end of the message.
        /// </summary>
        public const Byte STATE_RTIDUAL = 4;

        /// <summary>
        /// Leave in Capture-Pause-Dual at the end of the message.
        /// </summary>
        public const Byte STATE_CAPTUREPAUSEDUAL = 5;

        /// <summary>
        /// Indicates the last scan trigger.
        /// </summary>
        public const Byte MAX_RANGE_OF_SCANTRIGGER = 7;

        #endregion

        /// <summary>Marks an IR scan for the raw TAP register scan.</summary>
        private const bool IR_SCAN = true;

        /// <summary>Marks a DR scan for the raw TAP register scan.</summary>
        private const bool DR_SCAN = false;

        /// <summary>The command library control object.</summary>
        private ICmdLibControl _control;

        /// <summary>The logger from log4net.</summary>
        private readonly ILog _log = LogManager.GetLogger(typeof(DalScanCommands));

        /// <summary>Maps external handles to internal cached data.</summary>
        private Dictionary<int, ScanObjects> _handles = new Dictionary<int, ScanObjects>();

        #region Message Handle Methods
        /// <summary>
        /// This is static, so numbers are drawn from one counter shared by every instance, and
        /// released numbers are not handed out again. The table they index is per instance, so a
        /// handle from another instance fails lookup. Starting at 0 keeps -1 free as the
        /// invalidated marker used by MessageScan.
        /// </summary>
        private static int _nextHandle = 0;

        /// <summary>
        /// This returns null for an unknown or released handle. The verification methods rely on
        /// the null instead of an exception.
        /// </summary>
        private ScanObjects _HandleToScanObjects(int handle)
        {
            ScanObjects scanObjects;
            _handles.TryGetValue(handle, out scanObjects);
            return scanObjects;
        }

        /// <summary>
        /// The post-increment returns the current value and moves the counter on, so the first
        /// handle issued is 0.
        /// </summary>
        private int _NewHandle(ScanObjects scanObjects)
        {
            int handle = _nextHandle++;
            _handles[handle] = scanObjects;
            return handle;
        }

        /// <summary>
        /// This keeps the handle number while swapping the cached objects, so MsgHandle objects
        /// held by callers stay usable across Msgclear.
        /// </summary>
        private void _UpdateHandle(int handle, ScanObjects scanObjects)
        {
            _handles[handle] = scanObjects;
        }

        /// <summary>
        /// Releasing an absent handle does nothing, because Dictionary.Remove returns false instead
        /// of throwing.
        /// </summary>
        private void _ReleaseHandle(int handle)
        {
            _handles.Remove(handle);
        }
        #endregion

        /// <summary>
        /// Cache object allowing message scans to open, prepare, and execute as atomic jobs.
        /// </summary>
        private class ScanObjects
        {
            /// <summary>The scan builder object.</summary>
            public IBuilderJtag builder;

            /// <summary>The scan job object.</summary>
            public IJob job;

            /// <summary>
            /// This is true only after the message has been executed; Msgdata refuses to read while
            /// it is false.
            /// </summary>
            public bool jobScanned;
            /// <summary>The scan job data.</summary>
            public IStateNav jobData;

            /// <summary>
            /// Gets or sets the devices that the message will opperate on.  Used
            /// for multi-device message scans.<br/>
            /// If this is set and ?scan.msg(handle)? is called, the scan will
            /// be generated at each TDR.TDI/TDR.TDO pair in the reverse order of how
            /// they were passed in via the devices array, and the return data will follow the same
            /// convention.
            /// </summary>
            public LNode[] devices;

            /// <summary>Indicates whether the scan is closed.</summary>
            public bool scanClosed;
            /// <summary>
            /// This holds one of the STATE_* constants as the last Msgdr or Msgir left the TAP. The
            /// default 0 equals STATE_RTI.
            /// </summary>
            public byte lastState;
            /// <summary>
            /// This counts the bits read back per device, summed over READWRITE and read-only
            /// shifts. Write-only shifts add nothing. Msgreturndatasize turns it into bytes.
            /// </summary>
            public uint scanDataSize;
        }

        /// <summary>
        /// Lets a loaded message hold only what <see cref="Msgsave"/> writes: its data size, the
        /// host's job procedure with its recorded operations (builder types), their bit data, and
        /// lists of these; any other type is refused before it is created.
        /// </summary>
        private class MessageBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // A name that cannot be resolved gives null here. Null matches none of the allowed
                // types below, so the load fails rather than binding to some other type.
                Type type = Type.GetType(typeName + ", " + assemblyName);
                // For a generic List<T>, the element type T is checked in place of the list, so a
                // list is accepted exactly when its element type would be. Only one level is
                // unwrapped, so a list of lists is judged by its inner list type.
                Type item = type != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : type;
                // A type passes only if it sits in the same assembly as IProcedure and its full
                // name starts with "Intel.DAL.Builders.". The prefix is compared ordinally, so
                // culture settings cannot change the match. A type with that prefix from any other
                // assembly is refused.
                bool builderType = item != null && item.Assembly == typeof(IProcedure).Assembly && item.FullName.StartsWith("Intel.DAL.Builders.", StringComparison.Ordinal);
                // Throwing here stops deserialization before an instance of the refused type is
                // created, and the whole Msgload call fails.
                if (!builderType && item != typeof(UInt32) && item != typeof(BitData))
                {
                    throw new SerializationException(String.Format("A saved message cannot hold '{0}'.", typeName));
                }
                return type;
            }
        }

        #region DalScanCommands constructors
        /// <summary>
        /// The control object is required because every scan gets its services and runs its jobs
        /// through it.
        /// </summary>
        public DalScanCommands(ICmdLibControl control)
        {
            // Validate the control object.
            if (control == null)
            {
                throw new ArgumentNullException("control");
            }

            _control = control;
        }
        #endregion

        #region Verification methods
        /// <summary>
        /// Verifies that the given message handle is valid and the scan is open.
        /// </summary>
        /// <param name="msgHandle">The message handle to check.</param>
        /// <exception cref="ArgumentNullException">If <paramref name="msgHandle"/> is null.</exception>
        /// <exception cref="CommandsErrorException">
        ///  - If the message handle is invalid.<br/>
        ///  - If there was a problem configuring the scan.
        /// </exception>
        protected void _VerifyMessageHandle(MsgHandle msgHandle)
        {
            // Validate message handle
            if (msgHandle == null)
            {
                throw new ArgumentNullException("msgHandle");
            }
            // IsValid catches handles already invalidated by Msgdelete through this same MsgHandle
            // object.
            if (!msgHandle.IsValid)
            {
                throw new CommandsErrorException("Invalid message scan handle");
            }
            // The lookup catches handles deleted through another MsgHandle carrying the same
            // number, and handles issued by another instance.
            if (_HandleToScanObjects(msgHandle.Handle) == null)
            {
                throw new CommandsErrorException("Invalid message scan handle");
            }
        }

        /// <summary>
        /// Verifies that the given message handle is valid and the scan is open.
        /// </summary>
        /// <param name="msgHandle">The message handle to check.</param>
        /// <exception cref="ArgumentNullException">If the message handle is null.</exception>
        /// <exception cref="CommandsErrorException">
        ///  - If the message handle is invalid.<br/>
        ///  - If the message has already been scanned to the device(s).
        /// </exception>
        protected void _VerifyMessageValidAndOpen(MsgHandle msgHandle)
        {
            // This only rejects closed messages; Msgclear, Msgdata, Msgsave and Msgscan call the
            // weaker check, so they also work on closed messages.
            _VerifyMessageHandle(msgHandle);
            ScanObjects scanObjects = _HandleToScanObjects(msgHandle.Handle);
            if (scanObjects.scanClosed)
            {
                throw new CommandsErrorException("Message scan is closed, no more commands can be added.");
            }
        }
        #endregion

        #region Data Retrieval
        /// <summary>
        /// Retrieves the scan data out of the job data and puts it into a <see cref="BitData"/> as a
        /// concatenated list.
        /// </summary>
        /// <param name="scanObject">The scan objects holding the job data from which to retrieve.</param>
        /// <returns>
        /// Returns a <see cref="BitData"/> containing the data.
        /// </returns>
        private BitData _RetrieveScanData(ScanObjects scanObject)
        {
            _log.DebugFormat("_RetrieveScanData() in");

            IStateNav scanNav = scanObject.jobData;
            // The state is formatted only when debug logging is on, so the formatting work is
            // skipped otherwise.
            if (_log.IsDebugEnabled)
            {
                string stateString = _control.GetFormattedState(scanNav, true);
                _log.DebugFormat("_RetrieveScanData(): state =\n{0}", stateString);
            }

            // The navigator's current node is read. The result is null when that node does not
            // hold a BitData.
            BitData data = scanNav.Read() as BitData;
            _log.DebugFormat("_RetrieveScanData() out: data = {0}", data);
            return data;
        }
        #endregion

        #region Scan verification
        /// <summary>
        /// Performs a soft, early check to verify the count and type of bytes given matches the bit count.
        /// </summary>
        /// <param name="bitCount"></param>
        /// <param name="writeDataLength"></param>
        /// <exception cref="CommandsErrorException">If not enough write data was specified.</exception>
        private void _VerifySufficientWriteData(uint bitCount, int writeDataLength)
        {
            // The bit count is rounded up to whole bytes. Example: 13 bits need (13 + 7) / 8 = 2
            // bytes, and 0 bits need 0.
            uint bytesUsed = (bitCount + 7) / 8;

            // Verify
            if (writeDataLength < bytesUsed)
            {
                String errorMessage = String.Format(
                    "Not enough write data provided ({0} bytes).  The bit count ({1}) requires at least {2} bytes.",
                    writeDataLength, bitCount, bytesUsed);

                _log.ErrorFormat("_VerifySufficientWriteData(uint, int): error: {0}", errorMessage);

                throw new CommandsErrorException(errorMessage);
            }
        }

        /// <summary>
        /// Performs a soft, early check to verify the count and type of bytes given matches the bit count.
        /// </summary>
        /// <param name="bitCount">The bit count.</param>
        /// <param name="writeData">The write data.</param>
        private void _VerifySufficientWriteData(uint bitCount, BitData writeData)
        {
            // Validate write data
            if (writeData == null)
            {
                throw new ArgumentNullException("writeData");
            }

            // Verify
            if (writeData.BitSize < bitCount)
            {
                // Longer data is accepted, and callers copy only the first bitCount bits. Example:
                // 12 bits of data for a bitCount of 16 fail here.
                String errorMessage = String.Format(
                    "Not enough write data provided ({0} bits).  Need at least {1} bits.",
                    writeData.BitSize, bitCount);

                _log.ErrorFormat("_VerifySufficientWriteData(uint, BitData): error: {0}", errorMessage);

                throw new CommandsErrorException(errorMessage);
            }
        }

        /// <summary>
        /// Prints a warning if manual scans are not enabled.
        /// </summary>
        private void _VerifyManualScansEnabled()
        {
            bool foundAnyEnabled = false;
            // Any single enabled domain that defers idle-state transitions suppresses the warning.
            // With no enabled domains, the warning is always published.
            foreach (PNodeDomain domain in _control.GetPhysicalDeviceTree().FindDescendants<PNodeDomain>(EEnabledType.Enabled))
            {
                if (domain.GetService<Intel.DAL.Services.PreScan.IServicePreScanMediator>().DeferIdleStateTransitions)
                {
                    foundAnyEnabled = true;
                }
            }
            // This only warns; the scan that called it still goes ahead.
            if (!foundAnyEnabled)
            {
                String warning = "Warning: Manual scans mode is not enabled; results may not be as expected.  Use 'itp.cv.manualscans = 1' first.";
                _control.PublishWarning(warning);
            }
        }
        #endregion

        #region Core scan functions

        /// <summary>
        /// Performs a DRSCAN and returns the data received from the target.
        /// </summary>
        /// <param name="device">The device on which the scan will operate.</param>
        /// <param name="writeData">The data to send to the target.</param>
        private BitData _Drscan(LNode device, BitData writeData)
        {
            _log.DebugFormat("_Drscan(device = '{0}', writeData = {1}) in", device.Name, writeData);

            // Create the job
            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            // MakeTapAccessible is added before the shift, so it runs first in the job.
            IJob job = jobService.CreateJob("DrScanJob");
            // Get a JTAG service
            jobService.GetBuilder<IBuilderPreScan>(job.Main).MakeTapAccessible();
            // The shift length is taken from writeData.BitSize, so callers size the data to
            // bitCount before calling.
            jobService.GetBuilder<IBuilderJtag>(job.Main).Shift(EJtagState.ShiftDR, (uint)writeData.BitSize, writeData, true);

            // Execute the job
            IStateNav nav = _control.ExecuteJob(job, device);

            // The result is read from the navigator's "DR" node. It is null when that node does
            // not hold a BitData.
            BitData data = nav.Read("DR") as BitData;

            _log.DebugFormat("_Drscan() out: data = {0}", data);

            // Return the results from the scan
            return data;
        }

        /// <summary>
        /// Performs a DR/IR scan and returns the data received from the target.
        /// </summary>
        /// <param name="scanChain">The scan chain on which the scan will operate.</param>
        /// <param name="writeData">The data to send to the target.</param>
        private BitData _RawTapRegisterScan(bool bIsIrScan, PNodeJtag scanChain, BitData writeData)
        {
            // DR is the default. The register name also picks the node that is read back after
            // execution.
            string sRegister = "DR";
            EJtagState eState = EJtagState.ShiftDR;
            if (bIsIrScan)
            {
                sRegister = "IR";
                eState = EJtagState.ShiftIR;
            }
            _log.DebugFormat("_RawTapRegisterScan(scan type = '{0}', scan chain number = '{1}', writeData = {2}) in", sRegister, scanChain.Chain, writeData);

            // Create the job
            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            // Raw scans add no MakeTapAccessible step and run against the scan chain node instead
            // of a device.
            IJob job = jobService.CreateJob("RawTapRegisterJob");
            // Get a JTAG service
            jobService.GetBuilder<IBuilderJtag>(job.Main).RawShift(eState, (uint)writeData.BitSize, writeData, true);

            // Execute the job
            IStateNav nav = _control.ExecuteJob(job, scanChain);

            BitData data = nav.Read(sRegister) as BitData;

            _log.DebugFormat("_RawTapRegisterJob() out: data = {0}", data);

            // Return the results from the scan
            return data;
        }

        /// <summary>
        /// Performs a DR/IR scan and returns the data received from the target.
        /// </summary>
        /// <param name="scanChain">The scan chain on which the scan will operate.</param>
        /// <param name="irWriteData">The IR data to send to the target.</param>
        /// <param name="drWriteData">The DR data to send to the target.</param>
        private BitData _RawIrDrScan(PNodeJtag scanChain, BitData irWriteData, BitData drWriteData)
        {
            _log.DebugFormat("_RawIRDrscan(scan chain number = '{0}', writeData = {1}) in", scanChain.Chain, drWriteData);

            // Create the job
            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            IJob job = jobService.CreateJob("RawIrDrScanJob");
            IBuilderJtag jtag = jobService.GetBuilder<IBuilderJtag>(job.Main);
            // The IR shift passes false, like a WRITE_ONLY shift, so only the DR data is read back
            // below.
            jtag.RawShift(EJtagState.ShiftIR, (uint)irWriteData.BitSize, irWriteData, false);
            jtag.RawShift(EJtagState.ShiftDR, (uint)drWriteData.BitSize, drWriteData, true);

            // Execute the job
            IStateNav nav = _control.ExecuteJob(job, scanChain);

            BitData data = nav.Read("DR") as BitData;

            _log.DebugFormat("_RawIRDrscan() out: data = {0}", data);

            // Return the results from the scan
            return data;
        }

        /// <summary>
        /// Performs an IRDRSCAN and returns the data received from the target.
        /// </summary>
        /// <param name="device">The device on which the scan will operate.</param>
        /// <param name="instruction">The instruction to send to the target.</param>
        /// <param name="writeData">The data to send to the target.</param>
        private BitData _Irdrscan(LNode device, uint instruction, BitData writeData)
        {
            _log.DebugFormat("_Irdrscan(device = '{0}', instruction = {1}, writeData = {2}) in", device.Name, instruction, writeData);

            // Create the IR
            uint irLength = device.Jtag.FindAncestor<PNodeTap>().IrLength;

            // Create the job
            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            IJob job = jobService.CreateJob("IRDRScanJob");

            // Get a JTAG service
            jobService.GetBuilder<IBuilderPreScan>(job.Main).MakeTapAccessible();
            IBuilderJtag jtag = jobService.GetBuilder<IBuilderJtag>(job.Main);

            // The instruction is packed into as many bits as the device TAP's IR length; an
            // IrLength of 8 gives an 8-bit IR value.
            BitData irData = new BitData((int)irLength, instruction);
            // The IR shift passes false as its last argument, so the result read below is the DR
            // data only.
            jtag.Shift(EJtagState.ShiftIR, (uint)irData.BitSize, irData, false);
            jtag.Shift(EJtagState.ShiftDR, (uint)writeData.BitSize, writeData, true);

            // Execute the job
            IStateNav nav = _control.ExecuteJob(job, device);

            BitData data = nav.Read("DR") as BitData;

            _log.DebugFormat("_Irdrscan() out: data = {0}", data);

            // Return the results from the scan
            return data;
        }
        #endregion

        #region Scan Commands
        /// <summary>
        /// This uses MAX_DR_LENGTH, which is 0x8000 = 32768 bits, as the limit for discovery.
        /// </summary>
        public BitData Autoscandr(LNode device, UInt32 instruction, out String continuity)
        {
            if (device == null) throw new ArgumentNullException("device");

            _log.DebugFormat("Autoscandr(device = '{0}', instruction = {1}) in", device.Name, instruction);

            // Otherwise, do the scan with the default bit length.
            BitData discoveredData = Autoscandr(device, instruction, DalScanCommands.MAX_DR_LENGTH, out continuity);

            _log.DebugFormat("Autoscandr(device = '{0}', instruction = {1}, continuity = '{2}') out: data = {3}",
                device.Name, instruction, continuity, discoveredData);

            return discoveredData;
        }

        public BitData Autoscandr(LNode device, UInt32 instruction, UInt32 maxBitLength, out String continuity)
        {
            if (device == null) throw new ArgumentNullException("device");
            if (device.Jtag == null) throw new ArgumentException("Device must have a JTAG TAP associated with it.", "device");

            _log.DebugFormat("Autoscandr(device = '{0}', instruction = {1}, maxBitLength = {2}) in",
                device.Name, instruction, maxBitLength);

            // Grab the topology service to pass along to the helper method
            IServiceTargetTopology topoService = _control.ServiceBroker.GetService<IServiceTargetTopology>();

            // temporary variable to remember the discovered data
            BitData discoveredData = null;

            // Just do it and return the results
            PNodeTap tap = device.Jtag.FindAncestor<PNodeTap>();
            ETdiTdoContinuity etdiCont;
            discoveredData = topoService.DiscoverJtagDrContents(tap, instruction, maxBitLength, out etdiCont);
            // The "G" format gives the member name, a comma-separated list of names for a flags
            // combination, or the number when no name matches.
            continuity = Enum.Format(typeof(ETdiTdoContinuity), etdiCont, "G");

            _log.DebugFormat("Autoscandr(device = '{0}', instruction = {1}, maxBitLength = {2}, continuity = '{3}') out: data = {4}",
                device.Name, instruction, maxBitLength, continuity, discoveredData);

            // Return the results from the scan
            return discoveredData;
        }

        public BitData AutoscandrRaw(LNode device, UInt32 instruction)
        {
            if (device == null) throw new ArgumentNullException("device");

            _log.DebugFormat("AutoscandrRaw(device = '{0}', instruction = {1}) in", device.Name, instruction);

            // Otherwise, do the scan with the default bit length.
            BitData discoveredData = AutoscandrRaw(device, instruction, DalScanCommands.MAX_DR_LENGTH);

            _log.DebugFormat("AutoscandrRaw(device = '{0}', instruction = {1}) out: data = {2}",
                device.Name, instruction, discoveredData);

            return discoveredData;
        }

        public BitData AutoscandrRaw(LNode device, UInt32 instruction, UInt32 maxBitLength)
        {
            if (device == null) throw new ArgumentNullException("device");
            if (device.Jtag == null) throw new ArgumentException("Device must have a JTAG TAP associated with it.", "device");

            _log.DebugFormat("AutoscandrRaw(device = '{0}', instruction = {1}, maxBitLength = {2}) in",
                device.Name, instruction, maxBitLength);

            // Grab the topology service to pass along to the helper method
            IServiceTargetTopology topoService = _control.ServiceBroker.GetService<IServiceTargetTopology>();

            // temporary variable to remember the discovered data
            BitData discoveredData = null;

            // Just do it and return the results
            PNodeTap tap = device.Jtag.FindAncestor<PNodeTap>();
            ETdiTdoContinuity etdiCont;
            // The continuity found by discovery is not reported by the Raw variant.
            discoveredData = topoService.DiscoverJtagDrContents(tap, instruction, maxBitLength, out etdiCont);

            _log.DebugFormat("AutoscandrRaw(device = '{0}', instruction = {1}, maxBitLength = {2}) out: data = {3}",
                device.Name, instruction, maxBitLength, discoveredData);

            // Return the results from the scan
            return discoveredData;
        }

        public virtual BitData Drscan(LNode device, uint bitCount)
        {
            if (device == null) throw new ArgumentNullException("device");

            _VerifyManualScansEnabled();

            if (device.Jtag == null)
            {
                throw new ArgumentException(String.Format("Device '{0}' does not support JTAG scans.", device.Name));
            }

            // A read-only DR scan shifts bitCount zero bits.
            BitData data = new BitData((int)bitCount);
            return _Drscan(device, data);
        }

        public virtual BitData Drscan(LNode device, uint bitCount, object[] writeData)
        {
            if (device == null) throw new ArgumentNullException("device");
            if (writeData == null) throw new ArgumentNullException("writeData");

            _VerifyManualScansEnabled();

            if (device.Jtag == null)
            {
                throw new ArgumentException(String.Format("Device '{0}' does not support JTAG scans.", device.Name));
            }

            if (_log.IsDebugEnabled)
            {
                StringBuilder sb = new StringBuilder();
                Int32 i = 0;
                foreach (object value in writeData)
                {
                    sb.AppendFormat("writeData[{0}] = {1}", i, value);
                    i++;
                }
                _log.DebugFormat("Drscan(): writeData ={0}{1}", Environment.NewLine, sb);
            }

            // The array is converted and checked against bitCount before it is handed to the scan.
            BitData convertedData = _control.ArrayToBitData(writeData);
            _VerifySufficientWriteData(bitCount, convertedData);

            return _Drscan(device, new BitData(bitCount, convertedData.ToHex()));
        }

        public virtual BitData Drscan(LNode device, uint bitCount, BitData writeData)
        {
            if (device == null) throw new ArgumentNullException("device");

            _VerifyManualScansEnabled();

            // Short data is rejected before the JTAG check, so it throws even for a device without
            // JTAG. A null writeData gives ArgumentNullException from the verifier.
            _VerifySufficientWriteData(bitCount, writeData);

            if (device.Jtag == null)
            {
                throw new ArgumentException(String.Format("Device '{0}' does not support JTAG scans.", device.Name));
            }

            // Only the first bitCount bits of writeData are shifted.
            return _Drscan(device, writeData.Copy(0, (int)bitCount));
        }

        public BitData I2Cscan(uint debugPortNumber, BitData addressData, BitData writeData, uint readLength, bool hiSpeed)
        {
            // Find the debug port
            PNodeDebugPort port = _control.GetDebugPortForID((Int32)debugPortNumber);
            // The port is looked up before the arguments are checked, so an unknown port number
            // throws first.
            if (port == null)
            {
                throw new ArgumentOutOfRangeException(String.Format("debugPortNumber {0} not found!", debugPortNumber));
            }
            // Find applicable I2C node
            List<PNodeI2c> i2cNodes = port.FindDescendants<PNodeI2c>(EEnabledType.Enabled);
            // The first enabled I2C node under the port is the one that gets used.
            if (i2cNodes.Count == 0)
            {
                throw new ArgumentException(String.Format("debugPortNumber {0} does not contain any I2C capability", debugPortNumber));
            }

            // address is required
            if (addressData == null) throw new ArgumentNullException("address");
            // no real requirement on write data presence
            // validate readLength
            if ((readLength % 8) != 0)
            {
                // Example: a readLength of 24 reads 3 bytes, 12 throws, and 0 skips the read so
                // that null is returned.
                throw new ArgumentOutOfRangeException(String.Format("readLength {0} is not 0 or a factor or 8", readLength));
            }
            uint readBytes = 0;
            // we should not have an exception by now, so just use the straight-up division and don't worry about modulus
            if (readLength != 0)
            {
                readBytes = readLength / 8;
            }

            // Create the job
            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            IJob job = jobService.CreateJob("I2CScanJob");
            IBuilderI2C i2cBuilder = jobService.GetBuilder<IBuilderI2C>(job.Main);
            // optional write
            if (writeData != null)
            {
                // The write is added before the read, so a transfer with both writes first.
                i2cBuilder.Write(addressData, writeData, hiSpeed);
            }
            // optional read
            if (readBytes != 0)
            {
                i2cBuilder.Read(addressData, readBytes, hiSpeed);
            }

            // Execute the job
            IStateNav nav = _control.ExecuteJob(job, i2cNodes[0]);

            // This stays null when nothing is read.
            BitData data = null;
            if (readLength != 0)
            {
                // lets parse the read data and return
                nav.MoveToChild("Read");
                data = new BitData();
                // The loop ends at the first payload index with no child node. Each step descends
                // into Payload and then Data, so the two MoveToParent calls below return to
                // "Read".
                for (Int32 i = 0; nav.MoveToChild("Payload", i); i++)
                {
                    nav.MoveToChild("Data");
                    data.Append((BitData)nav.Read());
                    nav.MoveToParent();
                    nav.MoveToParent();
                }
                // This climbs back out of "Read" to balance the MoveToChild call above.
                nav.MoveToParent();
            }
            return data;
        }

        public BitData Irdrscan(LNode device, uint instruction, uint bitCount)
        {
            if (device == null) throw new ArgumentNullException("device");
            if (device.Jtag == null)
            {
                throw new ArgumentException(String.Format("Device '{0}' does not support JTAG scans.", device.Name));
            }

            return _Irdrscan(device, instruction, new BitData((int)bitCount));
        }

        public BitData Irdrscanreplace(LNode device, uint instruction, uint bitCount)
        {
            if (device == null) throw new ArgumentNullException("device");

            PNode deviceJtag = device.Jtag;
            if (deviceJtag == null)
            {
                throw new ArgumentException(String.Format("Device '{0}' does not support JTAG scans.", device.Name));
            }

            // Create the IR
            uint irLength = deviceJtag.FindAncestor<PNodeTap>().IrLength;

            // Create the job
            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            IJob job = jobService.CreateJob("IRDRScanJob");

            // Get a JTAG service
            jobService.GetBuilder<IBuilderPreScan>(job.Main).MakeTapAccessible();
            IBuilderJtag jtag = jobService.GetBuilder<IBuilderJtag>(job.Main);

            BitData irData = new BitData((int)irLength, instruction);
            jtag.Shift(EJtagState.ShiftIR, (uint)irData.BitSize, irData, false);
            // The data and the mask are both bitCount bits of zeroes.
            jtag.ShiftReplace(EJtagState.ShiftDR, bitCount, new BitData((int)bitCount), new BitData((int)bitCount), true);

            // Execute the job
            IStateNav nav = _control.ExecuteJob(job, device);

            BitData data = nav.Read("DR") as BitData;

            _log.DebugFormat("Irdrscanreplace() out: data = {0}", data);

            return data;
        }

        public BitData Irdrscanverify(LNode device, uint instruction, uint bitCount)
        {
            if (device == null) throw new ArgumentNullException("device");

            PNode deviceJtag = device.Jtag;
            if (deviceJtag == null)
            {
                throw new ArgumentException(String.Format("Device '{0}' does not support JTAG scans.", device.Name));
            }

            // Create the IR
            uint irLength = deviceJtag.FindAncestor<PNodeTap>().IrLength;

            // Create the job
            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            IJob job = jobService.CreateJob("IRDRScanJob");

            // Get a JTAG service
            jobService.GetBuilder<IBuilderPreScan>(job.Main).MakeTapAccessible();
            IBuilderJtag jtag = jobService.GetBuilder<IBuilderJtag>(job.Main);

            BitData irData = new BitData((int)irLength, instruction);
            jtag.Shift(EJtagState.ShiftIR, (uint)irData.BitSize, irData, false);
            // The expected value is bitCount bits of zeroes.
            jtag.ShiftVerify(EJtagState.ShiftDR, bitCount, new BitData((int)bitCount), true);

            // Execute the job
            IStateNav nav = _control.ExecuteJob(job, device);

            BitData data = nav.Read("DR") as BitData;

            _log.DebugFormat("Irdrscanverify() out: data = {0}", data);

            return data;
        }

        public BitData Irdrscanauto(LNode device, uint instruction)
        {
            if (device == null) throw new ArgumentNullException("device");

            PNode deviceJtag = device.Jtag;
            if (deviceJtag == null)
            {
                throw new ArgumentException(String.Format("Device '{0}' does not support JTAG scans.", device.Name));
            }

            // Create the IR
            uint irLength = deviceJtag.FindAncestor<PNodeTap>().IrLength;

            // Create the job
            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            IJob job = jobService.CreateJob("IRDRScanJob");

            // Get a JTAG service
            jobService.GetBuilder<IBuilderPreScan>(job.Main).MakeTapAccessible();
            IBuilderJtag jtag = jobService.GetBuilder<IBuilderJtag>(job.Main);

            BitData irData = new BitData((int)irLength, instruction);
            jtag.Shift(EJtagState.ShiftIR, (uint)irData.BitSize, irData, false);
            // No data or length is given, so the builder decides the DR length.
            jtag.ShiftAuto(EJtagState.ShiftDR, null, true);

            // Execute the job
            IStateNav nav = _control.ExecuteJob(job, device);

            BitData data = nav.Read("DR") as BitData;

            _log.DebugFormat("Irdrscanauto() out: data = {0}", data);

            return data;
        }

        public BitData Irdrscanreplace(LNode device, uint instruction, BitData writeData)
        {
            if (device == null) throw new ArgumentNullException("device");
            if (writeData == null) throw new ArgumentNullException("writeData");

            PNode deviceJtag = device.Jtag;
            if (deviceJtag == null)
            {
                throw new ArgumentException(String.Format("Device '{0}' does not support JTAG scans.", device.Name));
            }

            // Create the IR
            uint irLength = deviceJtag.FindAncestor<PNodeTap>().IrLength;

            // Create the job
            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            IJob job = jobService.CreateJob("IRDRScanJob");

            // Get a JTAG service
            jobService.GetBuilder<IBuilderPreScan>(job.Main).MakeTapAccessible();
            IBuilderJtag jtag = jobService.GetBuilder<IBuilderJtag>(job.Main);

            BitData irData = new BitData((int)irLength, instruction);
            jtag.Shift(EJtagState.ShiftIR, (uint)irData.BitSize, irData, false);
            // The mask is a zero-filled value the same size as writeData.
            jtag.ShiftReplace(EJtagState.ShiftDR, (uint)writeData.BitSize, writeData, new BitData(writeData.BitSize), true);

            // Execute the job
            IStateNav nav = _control.ExecuteJob(job, device);

            BitData data = nav.Read("DR") as BitData;

            _log.DebugFormat("Irdrscanreplace() out: data = {0}", data);

            return data;
        }

        public BitData Irdrscanverify(LNode device, uint instruction, BitData writeData)
        {
            if (device == null) throw new ArgumentNullException("device");
            if (writeData == null) throw new ArgumentNullException("writeData");

            PNode deviceJtag = device.Jtag;
            if (deviceJtag == null)
            {
                throw new ArgumentException(String.Format("Device '{0}' does not support JTAG scans.", device.Name));
            }

            // Create the IR
            uint irLength = deviceJtag.FindAncestor<PNodeTap>().IrLength;

            // Create the job
            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            IJob job = jobService.CreateJob("IRDRScanJob");

            // Get a JTAG service
            jobService.GetBuilder<IBuilderPreScan>(job.Main).MakeTapAccessible();
            IBuilderJtag jtag = jobService.GetBuilder<IBuilderJtag>(job.Main);

            BitData irData = new BitData((int)irLength, instruction);
            jtag.Shift(EJtagState.ShiftIR, (uint)irData.BitSize, irData, false);
            jtag.ShiftVerify(EJtagState.ShiftDR, (uint)writeData.BitSize, writeData, true);

            // Execute the job
            IStateNav nav = _control.ExecuteJob(job, device);

            BitData data = nav.Read("DR") as BitData;

            _log.DebugFormat("Irdrscanverify() out: data = {0}", data);

            return data;
        }

        public BitData Irdrscanauto(LNode device, uint instruction, BitData writeData)
        {
            if (device == null) throw new ArgumentNullException("device");
            if (writeData == null) throw new ArgumentNullException("writeData");

            PNode deviceJtag = device.Jtag;
            if (deviceJtag == null)
            {
                throw new ArgumentException(String.Format("Device '{0}' does not support JTAG scans.", device.Name));
            }

            // Create the IR
            uint irLength = deviceJtag.FindAncestor<PNodeTap>().IrLength;

            // Create the job
            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            IJob job = jobService.CreateJob("IRDRScanJob");

            // Get a JTAG service
            jobService.GetBuilder<IBuilderPreScan>(job.Main).MakeTapAccessible();
            IBuilderJtag jtag = jobService.GetBuilder<IBuilderJtag>(job.Main);

            BitData irData = new BitData((int)irLength, instruction);
            jtag.Shift(EJtagState.ShiftIR, (uint)irData.BitSize, irData, false);
            jtag.ShiftAuto(EJtagState.ShiftDR, writeData, true);

            // Execute the job
            IStateNav nav = _control.ExecuteJob(job, device);

            BitData data = nav.Read("DR") as BitData;

            _log.DebugFormat("Irdrscanauto() out: data = {0}", data);

            return data;
        }

        public BitData Irdrscanrmw(LNode device, uint instruction, BitData writeData, BitData maskData)
        {
            if (device == null) throw new ArgumentNullException("device");
            if (writeData == null) throw new ArgumentNullException("writeData");
            if (maskData == null) throw new ArgumentNullException("maskData");

            PNode deviceJtag = device.Jtag;
            if (deviceJtag == null)
            {
                throw new ArgumentException(String.Format("Device '{0}' does not support JTAG scans.", device.Name));
            }

            // The mask is resized in place to writeData's size, so the caller's maskData object is
            // changed.
            if (maskData.BitSize != writeData.BitSize)
            {
                // auto-size the mask
                Int32 oldDataSize = maskData.BitSize;
                maskData.BitSize = writeData.BitSize;
                if (oldDataSize < maskData.BitSize)
                {
                    // Bits added by growing the mask are set to 0. Example: an 8-bit mask with
                    // 16-bit write data gets bits 8 to 15 cleared.
                    maskData.Initialize(oldDataSize, maskData.BitSize - oldDataSize, 0);
                }
            }

            // Create the IR
            uint irLength = deviceJtag.FindAncestor<PNodeTap>().IrLength;

            // Create the job
            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            IJob job = jobService.CreateJob("IRDRScanJob");

            // Get a JTAG service
            jobService.GetBuilder<IBuilderPreScan>(job.Main).MakeTapAccessible();
            IBuilderJtag jtag = jobService.GetBuilder<IBuilderJtag>(job.Main);

            BitData irData = new BitData((int)irLength, instruction);
            jtag.Shift(EJtagState.ShiftIR, (uint)irData.BitSize, irData, false);
            jtag.ShiftReplace(EJtagState.ShiftDR, (uint)writeData.BitSize, writeData, maskData, true);

            // Execute the job
            IStateNav nav = _control.ExecuteJob(job, device);

            BitData data = nav.Read("DR") as BitData;

            _log.DebugFormat("_Irdrscan() out: data = {0}", data);

            // Return the results from the scan
            return data;
        }

        public BitData Irdrscan(LNode device, uint instruction, uint bitCount, object[] writeData)
        {
            if (device == null) throw new ArgumentNullException("device");
            if (writeData == null) throw new ArgumentNullException("writeData");

            _log.DebugFormat("Irdrscan(device = '{0}', instruction = {1}, bitCount = {2}, writeData.Length = {3}) in",
                device.Name, instruction, bitCount, writeData.Length);

            if (device.Jtag == null)
            {
                throw new ArgumentException(String.Format("Device '{0}' does not support JTAG scans.", device.Name));
            }

            if (_log.IsDebugEnabled)
            {
                StringBuilder sb = new StringBuilder();
                Int32 i = 0;
                foreach (object value in writeData)
                {
                    sb.AppendFormat("writeData[{0}] = {1}", i, value);
                    i++;
                }
                _log.DebugFormat("Irdrscan(): writeData ={0}{1}", Environment.NewLine, sb);
            }

            BitData convertedData = _control.ArrayToBitData(writeData);
            _VerifySufficientWriteData(bitCount, convertedData);

            // The converted value is passed as hex text with bitCount as the size, after being
            // checked to hold at least bitCount bits.
            BitData result = _Irdrscan(device, instruction, new BitData(bitCount, convertedData.ToHex()));

            _log.DebugFormat("Irdrscan() out: {0}", result);

            return result;
        }

        public BitData Irdrscan(LNode device, uint instruction, BitData writeData)
        {
            if (device == null) throw new ArgumentNullException("device");
            if (writeData == null) throw new ArgumentNullException("writeData");

            if (device.Jtag == null)
            {
                throw new ArgumentException(String.Format("Device '{0}' does not support JTAG scans.", device.Name));
            }

            return _Irdrscan(device, instruction, writeData);
        }

        public virtual void Irscan(LNode device, uint instruction)
        {
            if (device == null) throw new ArgumentNullException("device");

            PNode deviceJtag = device.Jtag;
            if (deviceJtag == null)
            {
                throw new ArgumentException(String.Format("Device '{0}' does not support JTAG scans.", device.Name));
            }

            // Create the job
            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            IJob job = jobService.CreateJob("IrScanJob");

            // Get a JTAG service
            jobService.GetBuilder<IBuilderPreScan>(job.Main).MakeTapAccessible();
            IBuilderJtag jtag = jobService.GetBuilder<IBuilderJtag>(job.Main);

            // Create the IR
            BitData irData = new BitData((int)deviceJtag.FindAncestor<PNodeTap>().IrLength, instruction);
            // Only the IR is shifted, and ExecuteJobNoData is used, so this returns no data.
            jtag.Shift(EJtagState.ShiftIR, (uint)irData.BitSize, irData, false);

            // Execute the job
            _control.ExecuteJobNoData(job, device);
        }

        public virtual BitData RawDrscan(PNodeJtag scanChain, uint bitCount, BitData writeData)
        {
            if (scanChain == null) throw new ArgumentNullException("scanChain");

            _VerifyManualScansEnabled();

            _VerifySufficientWriteData(bitCount, writeData);

            // Only the first bitCount bits of writeData are shifted on the chain.
            return _RawTapRegisterScan(false, scanChain, writeData.Copy(0, (int)bitCount));
        }

        public virtual BitData RawDrscan(PNodeJtag scanChain, uint bitCount)
        {
            if (scanChain == null) throw new ArgumentNullException("scanChain");

            _VerifyManualScansEnabled();

            // A read-only raw scan shifts bitCount bits of value 0.
            BitData data = new BitData((int)bitCount, 0);
            return _RawTapRegisterScan(false, scanChain, data);
        }

        public virtual BitData RawIrscan(PNodeJtag scanChain, uint bitCount, BitData writeData)
        {
            if (scanChain == null) throw new ArgumentNullException("scanChain");

            _VerifyManualScansEnabled();

            _VerifySufficientWriteData(bitCount, writeData);

            return _RawTapRegisterScan(true, scanChain, writeData.Copy(0, (int)bitCount));
        }

        public virtual BitData RawIrscan(PNodeJtag scanChain, uint bitCount)
        {
            if (scanChain == null) throw new ArgumentNullException("scanChain");

            _VerifyManualScansEnabled();

            BitData data = new BitData((int)bitCount, 0);
            return _RawTapRegisterScan(true, scanChain, data);
        }

        public virtual BitData RawIrDrscan(PNodeJtag scanChain, uint irBitCount, BitData irWriteData, uint drBitCount, BitData drWriteData)
        {
            if (scanChain == null) throw new ArgumentNullException("scanChain");

            _VerifyManualScansEnabled();

            _VerifySufficientWriteData(irBitCount, irWriteData);

            _VerifySufficientWriteData(drBitCount, drWriteData);

            // Both values are checked before any job is built, so short DR data fails without the
            // IR ever being scanned.
            return _RawIrDrScan(scanChain, irWriteData.Copy(0, (int)irBitCount), drWriteData.Copy(0, (int)drBitCount));
        }
        #endregion

        #region Message Commands

        /// <summary>
        /// Flushes the scan in the specified message, keeping the same parameters as those passed in
        /// to <see cref="Msgopen()"/> or <see cref="Msgload(String, LNode[])"/>.  However, the cache is
        /// cleared of all prior commands added to it via the various Msgxxx(msgHandle, ...) calls.
        /// </summary>
        /// <param name="msgHandle">The message handle.</param>
        /// <exception cref="CommandsErrorException">
        ///  - If <paramref name="msgHandle"/> is invalid.<br/>
        /// </exception>
        public virtual void Msgclear(MsgHandle msgHandle)
        {
            // This uses the weaker check, so a closed or already scanned message can still be
            // cleared and refilled.
            _VerifyMessageHandle(msgHandle);

            // Create a new scan from the old parameters
            ScanObjects oldScan = _HandleToScanObjects(msgHandle.Handle);
            // The replacement starts open, with scanDataSize 0, lastState STATE_RTI, no scanned
            // data and a new job. The devices are the only thing carried over, and the same array
            // is shared with the old message.
            ScanObjects newScan = _CreateScanObjects();
            if (oldScan.devices != null)
            {
                newScan.devices = oldScan.devices;
            }

            // Replace the old scan with the new scan into the handle
            _UpdateHandle(msgHandle.Handle, newScan);
        }

        /// <summary>
        /// Finishes collecting message commands.
        /// </summary>
        /// <param name="msgHandle">
        /// Specifies the message from which to execute the needed scan.
        /// </param>
        /// <exception cref="CommandsErrorException">
        ///  - If <paramref name="msgHandle"/> is invalid.<br/>
        ///  - If the message was already closed!<br/>
        /// </exception>
        /// <remarks>
        /// <para>After a message has been closed, the message cannot have any
        /// additional scan actions added to it.</para>
        /// <para>Calling this method explicitly is not required; the message
        /// scanning code will close the message if it is not already closed.</para>
        /// </remarks>
        public virtual void Msgclose(MsgHandle msgHandle)
        {
            // Validate the handle
            _VerifyMessageHandle(msgHandle);

            ScanObjects scanObject = _HandleToScanObjects(msgHandle.Handle);

            // An explicit Msgclose on a closed message is an error, unlike the implicit close done
            // by Msgscan.
            if (scanObject.scanClosed)
            {
                throw new CommandsErrorException("Message scan is already closed.");
            }
            _EnsureClosed(scanObject);
        }

        private void _EnsureClosed(ScanObjects scanObject)
        {
            // This runs once per message. Msgscan calls it on every scan, but the closing
            // transition is appended at most once however often the message is scanned.
            if (!scanObject.scanClosed)
            {
                scanObject.scanClosed = true;
                // lastState starts at STATE_RTI (0) and is set by every Msgdr and Msgir. The
                // return is appended only when the last added step left the TAP in another state.
                if (scanObject.lastState != STATE_RTI)
                {
                    // This goes into the same builder as the scan steps, so it becomes the last
                    // step of the job that Msgscan executes.
                    scanObject.builder.GoToState(EJtagState.RunTestIdle, 6, EWait.Jtck);
                }
            }
        }

        /// <summary>
        /// Retrieves the last scan out contents.
        /// </summary>
        /// <param name="msgHandle">Specifies the message handle to retrieve the scan data from.</param>
        /// <returns>
        /// Returns a <see cref="BitData"/> filled with the data scanned out.
        /// </returns>
        /// <exception cref="CommandsErrorException">
        ///  - If the message hasn't been scanned.<br/>
        ///  - If <paramref name="msgHandle"/> is invalid.<br/>
        ///  - If there where problems during retrieval.<br/>
        /// </exception>
        public virtual BitData Msgdata(MsgHandle msgHandle)
        {
            // Validate the handle
            _VerifyMessageHandle(msgHandle);

            // Cache the scan object, just in case this is replaced by a new one somehow
            ScanObjects scanObject = _HandleToScanObjects(msgHandle.Handle);

            // Make sure scan was done
            if (!scanObject.jobScanned)
            {
                // This is also reached after Msgclear, which starts a new unscanned job under the
                // same handle.
                throw new CommandsErrorException("Cannot retrieve data from scan: message has not been scanned in.");
            }

            // Retrieve the scan data
            return _RetrieveScanData(scanObject);
        }

        /// <summary>
        /// Deletes the message associated with the specified message handle.
        /// </summary>
        /// <param name="msgHandle">The message to delete.</param>
        public virtual void Msgdelete(MsgHandle msgHandle)
        {
            // Validate the handle
            _VerifyMessageHandle(msgHandle);

            // Retrieve the var now before we clear the handle
            ScanObjects scanObject = _HandleToScanObjects(msgHandle.Handle);

            // Get rid of it
            _ReleaseHandle((int)msgHandle);

            // Set the object as invalid for the user
            MessageScan msgObj = msgHandle as MessageScan;
            // Only MessageScan handles can be marked invalid here. Other kinds of MsgHandle still
            // fail the table lookup afterwards.
            if (msgObj != null)
            {
                msgObj.Invalidate();
            }

            // Clean up
            scanObject.jobScanned = false;
            // The fields are cleared after the handle is removed, so any code still holding this
            // ScanObjects sees no job, builder, devices or data.
            scanObject.jobData = null;
            scanObject.builder = null;
            scanObject.devices = null;
            scanObject.job = null;
        }

        /// <summary>
        /// Adds a drscan to the set of actions to occur during the next msgscan() or on msgclose().
        /// </summary>
        /// <param name="msgHandle">Specifies the message to which this drscan belongs.</param>
        /// <param name="bitCount">Specifies the scan length, in bits.</param>
        public virtual void Msgdr(MsgHandle msgHandle, uint bitCount)
        {
            _log.DebugFormat("Msgdr(MsgHandle, bitCount = {0}) in", bitCount);
            // The cast selects the object[] overload, which treats null as all zeroes.
            Msgdr(msgHandle, bitCount, (Object[])null);
            _log.Debug("Msgdr(MsgHandle, uint) out");
        }

        /// <summary>
        /// Adds a drscan to the set of actions to occur during the next msgscan() or on msgclose().
        /// </summary>
        /// <param name="msgHandle">Specifies the message to which this drscan belongs.</param>
        /// <param name="bitCount">Specifies the scan length, in bits.</param>
        /// <param name="writeValue">Specifies the scan data to write if readwrite != 2.
        /// Default is to send zeroes.</param>
        /// <exception cref="CommandsErrorException">
        ///  - If <paramref name="msgHandle"/> is invalid.<br/>
        ///  - If the message was already closed!<br/>
        /// </exception>
        public virtual void Msgdr(MsgHandle msgHandle, uint bitCount, Object[] writeValue)
        {
            if (_log.IsDebugEnabled)
            {
                StringBuilder sb = new StringBuilder();
                if (writeValue != null)
                {
                    for (int i = 0; i < writeValue.Length; i++)
                    {
                        if (i > 0)
                        {
                            sb.Append(", ");
                        }
                        sb.AppendFormat("{0}", writeValue[i]);
                    }
                }
                else
                {
                    sb.Append("<null>");
                }
                _log.DebugFormat("Msgdr(msgHandle, bitCount = {0}, writeValue = [{1}]) in",
                    bitCount, sb);
            }

            // Validate the handle and ensure the scan is still open
            _VerifyMessageValidAndOpen(msgHandle);

            BitData wv = null;
            if (writeValue != null)
            {
                // The object array is packed into bitCount bits and then checked to hold at least
                // bitCount bits.
                wv = new BitData(bitCount, writeValue);
                _VerifySufficientWriteData(bitCount, wv);
            }
            else
            {
                // A null write value gives bitCount zero bits, which is the documented default of
                // sending zeroes.
                wv = new BitData((int)bitCount);
            }

            // Cache the scan object
            ScanObjects scanObject = _HandleToScanObjects(msgHandle.Handle);

            // Shift in the write data
            scanObject.scanDataSize += bitCount;
            // The final true keeps the shifted-out bits, matching the bitCount added to
            // scanDataSize above.
            scanObject.builder.Shift(EJtagState.ShiftDR, bitCount, wv, true);

            // A plain DR shift returns the TAP to Run-Test/Idle, so no closing transition is
            // needed after it.
            scanObject.lastState = STATE_RTI;

            _log.DebugFormat("Msgdr(): scanDatasize = {0}", scanObject.scanDataSize);

            _log.Debug("Msgdr(MsgHandle, uint, object[]) out");
        }

        /// <summary>
        /// Adds a drscan to the set of actions to occur during the next msgscan() or on msgclose().
        /// </summary>
        /// <param name="msgHandle">Specifies the message to which this drscan belongs.</param>
        /// <param name="bitCount">Specifies the scan length, in bits.</param>
        /// <param name="writeValue">Specifies the scan data to write if readwrite != 2.
        /// Default is to send zeroes.</param>
        /// <exception cref="CommandsErrorException">
        ///  - If <paramref name="msgHandle"/> is invalid.<br/>
        ///  - If the message was already closed!<br/>
        /// </exception>
        /// <exception cref="CommandsErrorException">
        ///  - If either <paramref name="msgHandle"/> is invalid.<br/>
        ///  - If the message was already closed.<br/>
        ///  - If too many bits were specified in <paramref name="bitCount"/>.
        /// </exception>
        public virtual void Msgdr(MsgHandle msgHandle, uint bitCount, BitData writeValue)
        {
            _log.DebugFormat("Msgdr(msgHandle, bitCount = {0}, writeValue = {1}) in", bitCount, (writeValue != null ? writeValue.ToString() : "<null>"));

            // Validate the handle and ensure the scan is still open
            _VerifyMessageValidAndOpen(msgHandle);

            // Make sure writeValue is ok
            if (writeValue != null)
            {
                _VerifySufficientWriteData(bitCount, writeValue);
            }

            // Cache the scan object
            ScanObjects scanObject = _HandleToScanObjects(msgHandle.Handle);

            // Shift
            scanObject.scanDataSize += bitCount;
            // A null writeValue is passed to the builder unchanged; only a non-null one is
            // length-checked.
            scanObject.builder.Shift(EJtagState.ShiftDR, bitCount, writeValue, true);

            scanObject.lastState = STATE_RTI;

            _log.DebugFormat("Msgdr(): scanDatasize = {0}", scanObject.scanDataSize);

            _log.Debug("Msgdr(MsgHandle, uint, BitData) out");
        }

        /// <summary>
        /// Adds a drscan to the set of actions to occur during the next msgscan() or on msgclose().
        /// </summary>
        /// <param name="msgHandle">Specifies the message to which this drscan belongs.</param>
        /// <param name="bitCount">Specifies the scan length, in bits.</param>
        /// <param name="writeValue">Specifies the scan data to write if readwrite != 2.
        /// Default is to send zeroes.</param>
        /// <exception cref="CommandsErrorException">
        ///  - If <paramref name="msgHandle"/> is invalid.<br/>
        ///  - If the message was already closed!<br/>
        /// </exception>
        public virtual void Msgdr(MsgHandle msgHandle, uint bitCount, uint writeValue)
        {
            // The value is packed into a BitData of bitCount bits before it is forwarded.
            Msgdr(msgHandle, bitCount, new BitData(bitCount, writeValue));
        }

        public void Msgdr(MsgHandle msgHandle, uint bitCount, byte readwrite, Object[] writeValue, Byte? scanChain, Byte? scanTrigger, Byte? stopState, Byte? broadcastMode)
        {
            if (_log.IsDebugEnabled)
            {
                StringBuilder sb = new StringBuilder();
                if (writeValue != null)
                {
                    for (int i = 0; i < writeValue.Length; i++)
                    {
                        if (i > 0)
                        {
                            sb.Append(", ");
                        }
                        sb.AppendFormat("{0}", writeValue[i]);
                    }
                }
                else
                {
                    sb.Append("<null>");
                }
                _log.DebugFormat("Msgdr(msgHandle, bitCount = {0}, readwrite = {1}, writeValue = [{2}], scanChain = {3}, " +
                    "scanTrigger = {4}, stopState = {5}, broadcastMode = {6}) in",
                    bitCount, readwrite, sb, scanChain.HasValue ? scanChain.ToString() : "null",
                    scanTrigger.HasValue ? scanTrigger.ToString() : "null",
                    stopState.HasValue ? stopState.ToString() : "null",
                    broadcastMode.HasValue ? broadcastMode.ToString() : "null");
            }

            // Validate the handle and ensure the scan is still open
            _VerifyMessageValidAndOpen(msgHandle);
            byte scanTriggerByte = (scanTrigger.HasValue ? scanTrigger : 0).Value;
            byte stopStateByte = (stopState.HasValue ? stopState : 0).Value;
            byte devicesByte = (scanChain.HasValue ? scanChain : 0).Value;
            // broadcastMode defaults to broadcast when absent, and any non-zero value also means
            // broadcast.
            bool isBroadcast = broadcastMode.HasValue ? (broadcastMode == 0 ? false : true) : true;

            // Cache the scan object
            ScanObjects scanObject = _HandleToScanObjects(msgHandle.Handle);

            // The Capture-RTI and Capture-Pause stop states only move the TAP, to Capture-DR or
            // Pause-DR respectively, and then return. No data is shifted, scanDataSize is
            // unchanged and the write value is ignored.
            if ((stopStateByte == STATE_CAPTURERTI) || (stopStateByte == STATE_CAPTUREPAUSE))
            {
                // Go to the requested stop state
                if (stopStateByte == STATE_CAPTURERTI)
                {
                    scanObject.builder.GoToState(EJtagState.CaptureDR, 0, EWait.None);
                }
                else
                {
                    scanObject.builder.GoToState(EJtagState.PauseDR, 0, EWait.None);
                }
                scanObject.lastState = stopStateByte;
                _log.Debug("Msgdr(MsgHandle, uint, byte, object[], byte?, byte?, byte?, byte?) out");
                return;
            }

            // Reading back in broadcast mode needs the devices given at open, because the shifted
            // data is sized per device.
            if (isBroadcast && readwrite != WRITE_ONLY)
            {
                if (scanObject.devices == null || scanObject.devices.Length == 0)
                {
                    throw new CommandsErrorException("At least one device must be specified at the time of opening a message scan to even attempt to read from multiple devices.");
                }
            }

            int amountOfData = (int)bitCount;
            BitData wv;
            // A write-only scan of a message opened without devices is written once, not per device.
            if (isBroadcast && scanObject.devices != null)
            {
                // The write value is repeated once per device, each copy being bitCount bits.
                // Example: 3 devices and bitCount 8 give a 24-bit write value, and the check below
                // demands 24 bits.
                amountOfData = (int)bitCount * scanObject.devices.Length;
                wv = new BitData();
                if (writeValue != null)
                {
                    // The array is converted once at bitCount bits and that one value is appended
                    // for every device.
                    BitData commonwriteValue = _control.ArrayToBitData(bitCount, writeValue);
                    for (int i = 0; i < scanObject.devices.Length; i++)
                    {
                        wv.Append(commonwriteValue);
                    }
                    _VerifySufficientWriteData((uint)amountOfData, wv);
                }
            }
            else
            {
                if (writeValue != null)
                {
                    wv = new BitData(bitCount, writeValue);
                    _VerifySufficientWriteData(bitCount, wv);
                }
                else
                {
                    wv = new BitData(amountOfData);
                }
            }

            // A missing write value turns any mode into READ_ONLY0, including WRITE_ONLY, so the
            // scan reads bitCount bits and counts them in scanDataSize. This happens after the
            // broadcast device check above, which used the caller's mode.
            if (writeValue == null)
            {
                readwrite = READ_ONLY0;
            }
            switch (readwrite)
            {
                // Write-only shifts pass false as the last argument and are not counted in
                // scanDataSize, because nothing is scanned out for them.
                case WRITE_ONLY:
                    scanObject.builder.Shift(EJtagState.ShiftDR, (uint)wv.BitSize, wv, false);
                    break;

                // scanDataSize grows by bitCount, not by the broadcast length, because it counts
                // bits per device; Msgreturndatasize multiplies by the device count.
                case READWRITE:
                    scanObject.scanDataSize += bitCount;
                    scanObject.builder.Shift(EJtagState.ShiftDR, (uint)wv.BitSize, wv, true);
                    break;

                case READ_ONLY0:
                case READ_ONLY1:
                    scanObject.scanDataSize += bitCount;
                    // Read-only shifts pass no data and use bitCount, not the broadcast length.
                    // READ_ONLY1 is built exactly like READ_ONLY0 here.
                    scanObject.builder.Shift(EJtagState.ShiftDR, bitCount, null, true);
                    break;

                default:
                    throw new CommandsErrorException(String.Format("Unknown readwrite mode: {0}", readwrite));
            }

            // STATE_PAUSE leaves the TAP in Pause-DR after the shift. The other stop states add no
            // transition here, and any return to Run-Test/Idle is left to closing.
            if (stopStateByte == STATE_PAUSE)
            {
                scanObject.builder.GoToState(EJtagState.PauseDR, 0, EWait.None);
            }
            // This is recorded so that _EnsureClosed knows whether a return to Run-Test/Idle must
            // be appended.
            scanObject.lastState = stopStateByte;
            _log.Debug("Msgdr(MsgHandle, uint, byte, object[], byte?, byte?, byte?, byte?) out");
        }
        public void Msgdr(MsgHandle msgHandle, uint bitCount, byte readwrite, BitData writeValue, Byte? scanChain, Byte? scanTrigger, Byte? stopState, Byte? broadcastMode)
        {
            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat("Msgdr(msgHandle, bitCount = {0}, readwrite = {1}, writeValue = {2}, scanChain = {3}, " +
                    "scanTrigger = {4}, stopState = {5}, broadcastMode = {6}) in",
                    bitCount, readwrite, writeValue, scanChain.HasValue ? scanChain.ToString() : "null",
                    scanTrigger.HasValue ? scanTrigger.ToString() : "null",
                    stopState.HasValue ? stopState.ToString() : "null",
                    broadcastMode.HasValue ? broadcastMode.ToString() : "null");
            }

            // Validate the handle and ensure the scan is still open
            _VerifyMessageValidAndOpen(msgHandle);

            // The BitData is checked against bitCount before any broadcast copies are made. A
            // shorter value throws even for read-only modes.
            if (writeValue != null)
            {
                _VerifySufficientWriteData(bitCount, writeValue);
            }

            byte scanTriggerByte = (scanTrigger.HasValue ? scanTrigger : 0).Value;
            byte stopStateByte = (stopState.HasValue ? stopState : 0).Value;
            byte devicesByte = (scanChain.HasValue ? scanChain : 0).Value;
            bool isBroadcast = broadcastMode.HasValue ? (broadcastMode == 0 ? false : true) : true;

            // Cache the scan object
            ScanObjects scanObject = _HandleToScanObjects(msgHandle.Handle);

            if ((stopStateByte == STATE_CAPTURERTI) || (stopStateByte == STATE_CAPTUREPAUSE))
            {
                // Go to the requested stop state
                if (stopStateByte == STATE_CAPTURERTI)
                {
                    scanObject.builder.GoToState(EJtagState.CaptureDR, 0, EWait.None);
                }
                else
                {
                    scanObject.builder.GoToState(EJtagState.PauseDR, 0, EWait.None);
                }
                scanObject.lastState = stopStateByte;
                _log.Debug("Msgdr(MsgHandle, uint, byte, BitData, byte?, byte?, byte?, byte?) out");
                return;
            }

            if (isBroadcast && readwrite != WRITE_ONLY)
            {
                if (scanObject.devices == null || scanObject.devices.Length == 0)
                {
                    throw new CommandsErrorException("At least one device must be specified at the time of opening a message scan to even attempt to read from multiple devices.");
                }
            }

            int amountOfData = (int)bitCount;
            BitData wv;
            // A write-only scan of a message opened without devices is written once, not per device.
            if (isBroadcast && scanObject.devices != null)
            {
                amountOfData = (int)bitCount * scanObject.devices.Length;
                wv = new BitData();
                if (writeValue != null)
                {
                    for (int i = 0; i < scanObject.devices.Length; i++)
                    {
                        // Each copy takes the first bitCount bits of writeValue, so extra bits
                        // beyond bitCount are dropped for every device.
                        wv.Append(writeValue, 0, (int)bitCount);
                    }
                    _VerifySufficientWriteData((uint)amountOfData, wv);
                }
            }
            else
            {
                // Without broadcast, the value is rebuilt with bitCount as its size. A null write
                // value gives bitCount zero bits, which the mode override below then turns into a
                // read.
                wv = writeValue != null ? new BitData(bitCount, writeValue) : new BitData(amountOfData);
            }

            if (writeValue == null)
            {
                readwrite = READ_ONLY0;
            }
            switch (readwrite)
            {
                case WRITE_ONLY:
                    scanObject.builder.Shift(EJtagState.ShiftDR, (uint)wv.BitSize, wv, false);
                    break;

                case READWRITE:
                    scanObject.scanDataSize += bitCount;
                    scanObject.builder.Shift(EJtagState.ShiftDR, (uint)wv.BitSize, wv, true);
                    break;

                case READ_ONLY0:
                case READ_ONLY1:
                    scanObject.scanDataSize += bitCount;
                    scanObject.builder.Shift(EJtagState.ShiftDR, bitCount, null, true);
                    break;

                default:
                    throw new CommandsErrorException(String.Format("Unknown readwrite mode: {0}", readwrite));
            }

            if (stopStateByte == STATE_PAUSE)
            {
                scanObject.builder.GoToState(EJtagState.PauseDR, 0, EWait.None);
            }
            scanObject.lastState = stopStateByte;
            _log.Debug("Msgdr(MsgHandle, uint, byte, BitData, byte?, byte?, byte?, byte?) out");
        }

        /// <summary>
        /// The value is packed into bitCount bits, so it is never null and the mode override to
        /// READ_ONLY0 does not apply.
        /// </summary>
        public void Msgdr(MsgHandle msgHandle, uint bitCount, byte readwrite, uint writeValue, Byte? scanChain, Byte? scanTrigger, Byte? stopState, Byte? broadcastMode)
        {
            Msgdr(msgHandle, bitCount, readwrite, new BitData(bitCount, writeValue), scanChain, scanTrigger, stopState, broadcastMode);
        }

        /// <summary>
        /// Adds an irscan to the set of actions to occur during the next msgscan() or on msgclose().
        /// </summary>
        /// <param name="msgHandle">
        /// Specifies the message to which this drscan belongs.
        /// </param>
        /// <param name="writeValue">
        /// The scan data to write if readwrite != 2.
        /// Default is to send zeroes.
        /// </param>
        /// <exception cref="CommandsErrorException">
        ///  - If <paramref name="msgHandle"/> is invalid.<br/>
        ///  - If the message was already closed!<br/>
        /// </exception>
        public virtual void Msgir(MsgHandle msgHandle, uint writeValue)
        {
            // Validate the handle and ensure the scan is still open
            _VerifyMessageValidAndOpen(msgHandle);

            // Cache the scan object
            ScanObjects scanObject = _HandleToScanObjects(msgHandle.Handle);

            // 8 is the most common IR length
            uint bitCount = 8;

            // Use the first one's IR if specified; 8 otherwise.
            if (scanObject.devices != null && scanObject.devices.Length > 0)
            {
                // Any TAP should have the scan chain length.
                PNode deviceJtag = scanObject.devices[0].Jtag;
                // A first device without a JTAG node is rejected before anything is added to the
                // message.
                if (deviceJtag == null)
                {
                    throw new ArgumentException(String.Format("Device '{0}' does not support JTAG scans.", scanObject.devices[0].Name));
                }
                // The IR length comes from the TAP above the first device only; the other devices
                // are not consulted. Without devices the length stays at 8.
                bitCount = deviceJtag.FindAncestor<PNodeTap>().IrLength;
            }

            // Forward on to the other method
            Msgir(msgHandle, bitCount, new UInt32[] { writeValue });
        }

        /// <summary>
        /// Adds an irscan to the set of actions to occur during the next msgscan() or on msgclose().
        /// </summary>
        /// <param name="msgHandle">Specifies the message to which this irscan belongs.</param>
        /// <param name="bitCount">Specifies the scan length, in bits.</param>
        /// <param name="writeValue">
        /// The scan data to write if readwrite != 2.
        /// </param>
        /// <exception cref="CommandsErrorException">
        ///  - If <paramref name="msgHandle"/> is invalid.<br/>
        ///  - If the message was already closed!<br/>
        /// </exception>
        public void Msgir(MsgHandle msgHandle, uint bitCount, UInt32[] writeValue)
        {
            // Validate the handle and ensure the scan is still open
            _VerifyMessageValidAndOpen(msgHandle);

            // Cache the scan object
            ScanObjects scanObject = _HandleToScanObjects(msgHandle.Handle);

            // Shift
            BitData wv = new BitData((int)bitCount, writeValue);
            // The array is packed into bitCount bits. IR writes are not counted in scanDataSize,
            // and lastState returns to STATE_RTI, so closing adds no transition after this.
            scanObject.builder.Shift(EJtagState.ShiftIR, (uint)wv.BitSize, wv, false);
            scanObject.lastState = STATE_RTI;
        }

        public void Msgir(MsgHandle msgHandle, uint bitCount, BitData writeValue)
        {
            _VerifyMessageValidAndOpen(msgHandle);

            ScanObjects scanObject = _HandleToScanObjects(msgHandle.Handle);

            // The shift length comes from writeValue.BitSize; bitCount does not affect this
            // overload.
            scanObject.builder.Shift(EJtagState.ShiftIR, (uint)writeValue.BitSize, writeValue, false);
            scanObject.lastState = STATE_RTI;
        }

        public void Msgir(MsgHandle msgHandle, uint bitCount, uint writeValue)
        {
            Msgir(msgHandle, bitCount, new UInt32[] { writeValue });
        }

        public void Msgir(MsgHandle msgHandle, uint bitCount, UInt32[] writeValue, Byte? readwrite, Byte? scanChain, Byte? scanTrigger, Byte? stopState, Byte? broadcastMode)
        {
            _VerifyMessageValidAndOpen(msgHandle);

            // When readwrite is absent, IR scans default to WRITE_ONLY.
            byte readwriteByte = (!readwrite.HasValue ? 0 : readwrite).Value;
            byte devicesByte = (!scanChain.HasValue ? 0 : scanChain).Value;
            byte scanTriggerByte = (!scanTrigger.HasValue ? 0 : scanTrigger).Value;
            byte stopStateByte = (!stopState.HasValue ? 0 : stopState).Value;
            bool isBroadcast = broadcastMode.HasValue ? (broadcastMode == 0 ? false : true) : true;

            ScanObjects scanObject = _HandleToScanObjects(msgHandle.Handle);

            // As with DR, the capture stop states only move the TAP, to Capture-IR or Pause-IR,
            // and return without shifting anything.
            if ((stopStateByte == STATE_CAPTURERTI) || (stopStateByte == STATE_CAPTUREPAUSE))
            {
                // Shift to Capture-IR
                if (stopStateByte == STATE_CAPTURERTI)
                {
                    scanObject.builder.GoToState(EJtagState.CaptureIR, 0, EWait.None);
                }
                else
                {
                    scanObject.builder.GoToState(EJtagState.PauseIR, 0, EWait.None);
                }
                scanObject.lastState = stopStateByte;
                return;
            }

            if (isBroadcast && readwriteByte != WRITE_ONLY)
            {
                if (scanObject.devices == null || scanObject.devices.Length == 0)
                {
                    throw new CommandsErrorException("At least one device must be specified at the time of opening a message scan to even attempt to read from multiple devices.");
                }
            }

            int amountOfData = (int)bitCount;
            BitData wv;
            // A write-only scan of a message opened without devices is written once, not per device.
            if (isBroadcast && scanObject.devices != null)
            {
                // Each device gets one copy of the array packed into bitCount bits. Example: 2
                // devices with an 8-bit IR give a 16-bit shift.
                amountOfData = (int)bitCount * scanObject.devices.Length;
                wv = new BitData();
                if (writeValue != null)
                {
                    BitData commonwriteValue = new BitData((int)bitCount, writeValue);
                    for (int i = 0; i < scanObject.devices.Length; i++)
                    {
                        wv.Append(commonwriteValue);
                    }
                }
            }
            else
            {
                // Without broadcast, the array is packed into bitCount bits. A null array gives
                // bitCount zero bits.
                wv = writeValue != null ? new BitData(amountOfData, writeValue) : new BitData(amountOfData);
            }

            switch (readwriteByte)
            {
                case WRITE_ONLY:
                    scanObject.builder.Shift(EJtagState.ShiftIR, (uint)wv.BitSize, wv, false);
                    break;

                case READWRITE:
                    scanObject.scanDataSize += bitCount;
                    scanObject.builder.Shift(EJtagState.ShiftIR, (uint)wv.BitSize, wv, true);
                    break;

                case READ_ONLY0:
                case READ_ONLY1:
                    scanObject.scanDataSize += bitCount;
                    scanObject.builder.Shift(EJtagState.ShiftIR, bitCount, null, true);
                    break;

                default:
                    throw new CommandsErrorException(String.Format("Unknown readwrite mode: {0}", readwrite));
            }

            if (stopStateByte == STATE_PAUSE)
            {
                scanObject.builder.GoToState(EJtagState.PauseIR, 0, EWait.None);
            }
            scanObject.lastState = stopStateByte;
        }

        public void Msgir(MsgHandle msgHandle, uint bitCount, BitData writeValue, Byte? readwrite, Byte? scanChain, Byte? scanTrigger, Byte? stopState, Byte? broadcastMode)
        {
            _VerifyMessageValidAndOpen(msgHandle);

            byte readwriteByte = (!readwrite.HasValue ? 0 : readwrite).Value;
            byte devicesByte = (!scanChain.HasValue ? 0 : scanChain).Value;
            byte scanTriggerByte = (!scanTrigger.HasValue ? 0 : scanTrigger).Value;
            byte stopStateByte = (!stopState.HasValue ? 0 : stopState).Value;
            bool isBroadcast = broadcastMode.HasValue ? (broadcastMode == 0 ? false : true) : true;

            ScanObjects scanObject = _HandleToScanObjects(msgHandle.Handle);

            if ((stopStateByte == STATE_CAPTURERTI) || (stopStateByte == STATE_CAPTUREPAUSE))
            {
                // Shift to Capture-IR
                if (stopStateByte == STATE_CAPTURERTI)
                {
                    scanObject.builder.GoToState(EJtagState.CaptureIR, 0, EWait.None);
                }
                else
                {
                    scanObject.builder.GoToState(EJtagState.PauseIR, 0, EWait.None);
                }
                scanObject.lastState = stopStateByte;
                return;
            }

            if (isBroadcast && readwriteByte != WRITE_ONLY)
            {
                if (scanObject.devices == null || scanObject.devices.Length == 0)
                {
                    throw new CommandsErrorException("At least one device must be specified at the time of opening a message scan to even attempt to read from multiple devices.");
                }
            }

            int amountOfData = (int)bitCount;
            BitData wv;
            // A write-only scan of a message opened without devices is written once, not per device.
            if (isBroadcast && scanObject.devices != null)
            {
                amountOfData = (int)bitCount * scanObject.devices.Length;
                wv = new BitData();
                if (writeValue != null)
                {
                    for (int i = 0; i < scanObject.devices.Length; i++)
                    {
                        // The whole writeValue is appended for each device, at its own size,
                        // whatever bitCount says.
                        wv.Append(writeValue);
                    }
                }
            }
            else
            {
                // Without broadcast, writeValue is used as given, at its own size. A zero-filled
                // value of bitCount bits is used only when it is null.
                wv = writeValue != null ? writeValue : new BitData(amountOfData);
            }

            switch (readwriteByte)
            {
                case WRITE_ONLY:
                    scanObject.builder.Shift(EJtagState.ShiftIR, (uint)wv.BitSize, wv, false);
                    break;

                case READWRITE:
                    scanObject.scanDataSize += bitCount;
                    scanObject.builder.Shift(EJtagState.ShiftIR, (uint)wv.BitSize, wv, true);
                    break;

                case READ_ONLY0:
                case READ_ONLY1:
                    scanObject.scanDataSize += bitCount;
                    scanObject.builder.Shift(EJtagState.ShiftIR, bitCount, null, true);
                    break;

                default:
                    throw new CommandsErrorException(String.Format("Unknown readwrite mode: {0}", readwrite));
            }

            if (stopStateByte == STATE_PAUSE)
            {
                scanObject.builder.GoToState(EJtagState.PauseIR, 0, EWait.None);
            }
            scanObject.lastState = stopStateByte;
        }

        /// <summary>
        /// The value is wrapped in a one-element array and packed at bitCount bits by the array
        /// overload.
        /// </summary>
        public void Msgir(MsgHandle msgHandle, uint bitCount, uint writeValue, Byte? readwrite, Byte? scanChain, Byte? scanTrigger, Byte? stopState, Byte? broadcastMode)
        {
            Msgir(msgHandle, bitCount, new UInt32[] { writeValue }, readwrite, scanChain, scanTrigger, stopState, broadcastMode);
        }

        /// <summary>
        /// Creates a multi-device message object as specified in the given filename.
        /// </summary>
        /// <param name="filename">The file name to load.</param>
        /// <param name="devices">The devices to configure.</param>
        /// <returns>Returns a handle to the message.</returns>
        public virtual MsgHandle Msgload(String filename, LNode[] devices)
        {
            MsgHandle msgHandle = null;
            if (String.IsNullOrEmpty(filename))
            {
                throw new ArgumentNullException("filename", "Filename cannot be empty or null");
            }
            if (!File.Exists(filename))
            {
                throw new FileNotFoundException(String.Format("File '{0}' is missing!", filename));
            }
            _log.DebugFormat("Msgload(filename = '{0}', devices ({1})): in", filename, devices == null ? "null" : devices.Length.ToString());

            // A handle is registered only after all three reads succeed, so a failed load leaves
            // nothing in the handle table. The exception is logged and rethrown unchanged.
            try
            {
                using Stream stream = File.Open(filename, System.IO.FileMode.Open);
                BinaryFormatter formatter = new BinaryFormatter();
                // The binder is set before the first Deserialize call, so every object read from
                // the file passes through it, including the whole recorded procedure graph.
                formatter.Binder = new MessageBinder();
                // These three reads must stay in the order Msgsave writes them: job name, then
                // data size, then the main procedure.
                String name = (String)formatter.Deserialize(stream);
                uint scanDataSize = (uint)formatter.Deserialize(stream);
                IProcedure main = (IProcedure)formatter.Deserialize(stream);
                stream.Close();

                // A loaded message starts open with lastState at STATE_RTI, so closing it appends
                // no return to Run-Test/Idle. Such a return is in the file only if the message was
                // closed before it was saved.
                ScanObjects scanObject = _CreateScanObjects();
                // Devices are not stored in the file; they come from the caller and may be null.
                // In that case Msgscan needs devices passed to it, and
                // Msgreturndatasize(MsgHandle) throws.
                scanObject.devices = devices;
                IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
                scanObject.job = jobService.CreateJob(name);
                scanObject.scanDataSize = scanDataSize;
                // The loaded procedure replaces the main procedure of a freshly created job. The
                // builder below is bound to it, so later Msgdr and Msgir calls append to what was
                // loaded.
                scanObject.job.Main = main;
                scanObject.builder = jobService.GetBuilder<IBuilderJtag>(main);

                // Create the message
                msgHandle = new MessageScan(_NewHandle(scanObject));
            }
            catch (Exception e)
            {
                _log.ErrorFormat("Msgload(): Error! {0}{1}", Environment.NewLine, e);
                throw;
            }

            _log.Debug("Msgload(): out");
            return msgHandle;
        }

        public virtual MsgHandle Msgload(String filename, LNode device)
        {
            return Msgload(filename, new LNode[] { device });
        }

        /// <summary>
        /// Creates a common private scan objects for all message scan commands.
        /// </summary>
        /// <returns>
        /// Returns a <see cref="ScanObjects"/> representing the various private
        /// scanning objects.
        /// </returns>
        private ScanObjects _CreateScanObjects()
        {
            ScanObjects scanObject = new ScanObjects();
            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            scanObject.job = jobService.CreateJob("ScanJob");

            // Get a JTAG service
            jobService.GetBuilder<IBuilderPreScan>(scanObject.job.Main).MakeTapAccessible();
            // MakeTapAccessible is added first, so every job opened here starts with it ahead of
            // any Msgdr or Msgir step.
            scanObject.builder = jobService.GetBuilder<IBuilderJtag>(scanObject.job.Main);

            return scanObject;
        }

        /// <summary>
        /// Defines handles to message scans, which define one or more drscan or irscan
        /// commands on an ITP topology element.
        /// </summary>
        protected class MessageScan : MsgHandle
        {
            private int _handle;

            /// <summary>
            /// Gets the integral value of the scan handle.
            /// </summary>
            public override int Handle
            {
                get { return _handle; }
            }

            /// <summary>
            /// -1 is the marker set by Invalidate; handle numbers are issued from 0 upward.
            /// </summary>
            public override bool IsValid
            {
                get { return _handle != -1; }
            }

            public void Invalidate()
            {
                _handle = -1;
            }

            public MessageScan(Int32 handle)
            {
                _handle = handle;
            }
        }

        /// <summary>
        /// Creates a message scan context.
        /// </summary>
        /// <returns>
        /// Returns a handle to the message scan used in all message scan commands.
        /// </returns>
        public MsgHandle Msgopen()
        {
            // Create the scan object
            ScanObjects so = _CreateScanObjects();

            // Create the message
            return new MessageScan(_NewHandle(so));
        }

        /// <summary>
        /// Creates a message scan context with one or more devices specified for which
        /// the scan will operate on.
        /// </summary>
        /// <param name="devices">The array of device nodes from which the scan will operate and retrieve data.</param>
        /// <returns>
        /// Returns a handle to the message scan used in all message scan commands.
        /// </returns>
        public virtual MsgHandle Msgopen(LNode[] devices)
        {
            // Null and empty arrays both throw ArgumentNullException.
            if (devices == null || devices.Length <= 0)
            {
                throw new ArgumentNullException("devices", "Parameter cannot be null or empty.");
            }

            // Create the scan object
            ScanObjects scanObject = _CreateScanObjects();

            // The array is stored by reference, not copied. Changing the caller's array after open
            // changes the devices the message scans and sizes against.
            scanObject.devices = devices;

            // Create the message
            return new MessageScan(_NewHandle(scanObject));
        }

        /// <summary>
        /// Creates a message scan context with one or more devices specified for which
        /// the scan will operate on.
        /// </summary>
        /// <param name="device"></param>
        /// <returns>
        /// Returns a handle to the message scan used in all message scan commands.
        /// </returns>
        public virtual MsgHandle Msgopen(LNode device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            // Create the scan object
            ScanObjects scanObject = _CreateScanObjects();

            // A single device is wrapped in a one-element array, so it follows the same broadcast
            // and sizing rules as a one-device array.
            scanObject.devices = new LNode[] { device };

            // Create the message
            return new MessageScan(_NewHandle(scanObject));
        }

        /// <summary>
        /// Gets the number of bytes of data a msgscan() command will transfer back to the host if a
        /// Msgdata() command is called immediately afterwards.
        /// </summary>
        /// <param name="msgHandle">The message handle.</param>
        /// <returns>
        /// Returns the number of bytes the next message scan will return in its data.
        /// </returns>
        /// <exception cref="CommandsErrorException">
        ///  - If <paramref name="msgHandle"/> is invalid.<br/>
        /// </exception>
        public virtual UInt32 Msgreturndatasize(MsgHandle msgHandle)
        {
            // Validate the handle
            _VerifyMessageHandle(msgHandle);

            _log.DebugFormat("Msgreturndatasize(msgHandle) in");

            // Cache the scan object
            ScanObjects scanObject = _HandleToScanObjects(msgHandle.Handle);
            // Msgopen() and Msgload with null devices leave devices null, so this overload throws
            // for them.
            if (scanObject.devices == null)
            {
                throw new CommandsErrorException("No devices specified to send the scan to.");
            }

            // The size is rounded up to whole bytes. Example: 3 devices and scanDataSize 20 give
            // (60 + 7) / 8 = 8 bytes; a scanDataSize of 0 gives 0.
            _log.DebugFormat("Msgreturndatasize(msgHandle): devices length = {0}, scanDataSize = {1}",
                scanObject.devices.Length, scanObject.scanDataSize);

            // Return the number of bytes to represent the scan data bits
            uint returnValue = (uint)((scanObject.devices.Length * scanObject.scanDataSize) + 7) / 8U;
            _log.DebugFormat("Msgreturndatasize(msgHandle) out: value = {0}", returnValue);

            // forward
            return returnValue;
        }

        /// <summary>
        /// This uses the count of the devices passed here instead of those given at open. Example:
        /// 2 devices and scanDataSize 12 give (24 + 7) / 8 = 3 bytes.
        /// </summary>
        public UInt32 Msgreturndatasize(MsgHandle msgHandle, LNode[] devices)
        {
            // Validate the handle
            _VerifyMessageHandle(msgHandle);

            if (devices == null)
            {
                throw new ArgumentNullException("devices");
            }

            if (devices.Length == 0)
            {
                throw new CommandsErrorException("Must specify at least one device for Msgreturndatasize()");
            }

            if (_log.IsDebugEnabled)
            {
                StringBuilder sb = new StringBuilder();
                foreach (LNode device in devices)
                {
                    if (sb.Length > 0) sb.Append(", ");
                    sb.Append(device.Name);
                }
                _log.DebugFormat("Msgreturndatasize(msgHandle, devices = [{0}]) in", sb);
            }

            // Cache the scan object
            ScanObjects scanObject = _HandleToScanObjects(msgHandle.Handle);

            if (devices == null)
            {
                throw new ArgumentNullException("devices");
            }

            // Return the number of bytes to represent the scan data bits
            uint returnValue = (uint)((devices.Length * scanObject.scanDataSize) + 7) / 8U;
            _log.DebugFormat("Msgreturndatasize(msghandle, LNode[]) out: value = {0}", returnValue);
            return returnValue;
        }

        /// <summary>
        /// For a single device, scanDataSize alone is rounded up to bytes; for example 9 bits give
        /// 2 bytes.
        /// </summary>
        public UInt32 Msgreturndatasize(MsgHandle msgHandle, LNode device)
        {
            // Validate the handle
            _VerifyMessageHandle(msgHandle);

            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            _log.DebugFormat("Msgreturndatasize(msgHandle, device = {0}) in", device.Name);

            // Cache the scan object
            ScanObjects scanObject = _HandleToScanObjects(msgHandle.Handle);

            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            // Return the number of bytes to represent the scan data bits
            uint returnValue = (uint)(scanObject.scanDataSize + 7) / 8U;
            _log.DebugFormat("Msgreturndatasize(msghandle, LNode) out: value = {0}", returnValue);
            return returnValue;
        }

        /// <summary>
        /// Writes a message object to the specified filename.<br/>
        /// <br/>
        /// The file can only be loaded on the same kind of processor package from which it was saved.
        /// </summary>
        /// <param name="msgHandle">
        /// Specifies the message from which to execute the needed scan.
        /// </param>
        /// <param name="filename">The file name to load.</param>
        /// <exception cref="CommandsErrorException">
        ///  - If <paramref name="msgHandle"/> is invalid.<br/>
        /// </exception>
        public virtual void Msgsave(MsgHandle msgHandle, string filename)
        {
            // Saving does not close the message. A message saved while still open therefore lacks
            // the return to Run-Test/Idle that closing would append.
            _VerifyMessageHandle(msgHandle);

            _log.DebugFormat("Msgsave(msgHandle, filename = {0})", filename);

            try
            {
                ScanObjects scanObject = _HandleToScanObjects(msgHandle.Handle);

                using Stream stream = File.Open(filename, System.IO.FileMode.Create);
                BinaryFormatter formatter = new BinaryFormatter();
                // The order of these three writes is the file format, and Msgload reads them back
                // in the same order. Devices, lastState, the closed flag and any scanned data are
                // not written.
                formatter.Serialize(stream, scanObject.job.Name);
                formatter.Serialize(stream, scanObject.scanDataSize);
                formatter.Serialize(stream, scanObject.job.Main);
                stream.Close();
            }
            catch (Exception e)
            {
                _log.ErrorFormat("Msgsave(): Error! {0}{1}", Environment.NewLine, e);
                throw;
            }

            _log.Debug("Msgsave(): out");
        }

        /// <summary>
        /// With no devices this does nothing, and jobData keeps whatever it held before.
        /// </summary>
        private void _ExecuteScanOnPredefinedDevices(ScanObjects scanObject)
        {
            // Execute the job
            if (scanObject != null && scanObject.devices != null && scanObject.devices.Length > 0)
            {
                // One device uses the single-node ExecuteJob overload; two or more use the list
                // overload.
                if (scanObject.devices.Length == 1)
                {
                    scanObject.jobData = _control.ExecuteJob(scanObject.job, scanObject.devices[0]);
                }
                else
                {
                    // there is no typecast between a LNode[] and a List<Node>, so we have to copy it manually...
                    List<Node> nodeList = new List<Node>(scanObject.devices);
                    scanObject.jobData = _control.ExecuteJob(scanObject.job, nodeList);
                }
            }
        }
        /// <summary>
        /// Executes the message on the devices given when it was opened and returns the scanned-out data.
        /// </summary>
        /// <param name="msgHandle">The message to execute.</param>
        /// <exception cref="CommandsErrorException">
        ///  - If <paramref name="msgHandle"/> is invalid.<br/>
        /// </exception>
        public virtual BitData Msgscan(MsgHandle msgHandle)
        {
            // Validate the handle
            _VerifyMessageHandle(msgHandle);

            // Cache the scan object
            ScanObjects scanObject = _HandleToScanObjects(msgHandle.Handle);

            // Make sure we were given at least one device to send the scan
            if (scanObject.devices == null || scanObject.devices.Length == 0)
            {
                // The check comes before closing and execution, so a message without devices is
                // left open when this throws.
                throw new CommandsErrorException("No devices specified to send the scan to.");
            }

            // Close it, if needed
            _EnsureClosed(scanObject);

            // Invalidate flag
            scanObject.jobScanned = false;

            // Execute the job
            _ExecuteScanOnPredefinedDevices(scanObject);

            // Indicate that a scan was done and a return value is available
            scanObject.jobScanned = true;

            // Retrieve and return the data
            return _RetrieveScanData(scanObject);
        }

        /// <summary>
        /// Executes the message and returns the scanned-out data.
        /// </summary>
        /// <param name="msgHandle">The message to execute.</param>
        /// <param name="devices">The devices through which to scan; if none are given, the devices given when the message was opened are used.</param>
        /// <exception cref="CommandsErrorException">
        ///  - If <paramref name="msgHandle"/> is invalid.<br/>
        /// </exception>
        public BitData Msgscan(MsgHandle msgHandle, LNode[] devices)
        {
            // Validate the handle
            _VerifyMessageHandle(msgHandle);

            // Cache the scan object
            ScanObjects scanObject = _HandleToScanObjects(msgHandle.Handle);

            // Make sure we were given at least one device to send the scan
            if (scanObject.devices == null || scanObject.devices.Length == 0)
            {
                // The message's own devices are used only when none are passed here. This check
                // fails only when neither source has a device.
                if (devices == null || devices.Length == 0)
                {
                    throw new CommandsErrorException("No devices specified to send the scan to.");
                }
            }

            // Close it, if needed
            _EnsureClosed(scanObject);

            // This is cleared before execution so that, if ExecuteJob throws, Msgdata refuses to
            // read instead of returning data from an earlier run.
            scanObject.jobScanned = false;

            // Execute the job
            if (devices == null || devices.Length < 1)
            {
                // Devices passed here take precedence over those given at open. They apply to this
                // run only and are not stored in the message.
                _ExecuteScanOnPredefinedDevices(scanObject);
            }
            else if (devices.Length == 1)
            {
                scanObject.jobData = _control.ExecuteJob(scanObject.job, devices[0]);
            }
            else
            {
                List<Node> nodeList = new List<Node>(devices);
                scanObject.jobData = _control.ExecuteJob(scanObject.job, nodeList);
            }

            // Indicate that a scan was done and a return value is available
            scanObject.jobScanned = true;

            // Retrieve and return the data
            return _RetrieveScanData(scanObject);
        }

        /// <summary>
        /// Executes the message and returns the scanned-out data.
        /// </summary>
        /// <param name="msgHandle">The message to execute.</param>
        /// <param name="device">The device through which to scan; if null, the devices given when the message was opened are used.</param>
        /// <exception cref="CommandsErrorException">
        ///  - If <paramref name="msgHandle"/> is invalid.<br/>
        /// </exception>
        public BitData Msgscan(MsgHandle msgHandle, LNode device)
        {
            // Validate the handle
            _VerifyMessageHandle(msgHandle);

            // Cache the scan object
            ScanObjects scanObject = _HandleToScanObjects(msgHandle.Handle);

            // Make sure we were given at least one device to send the scan
            if (device == null)
            {
                if (scanObject.devices == null || scanObject.devices.Length == 0)
                {
                    throw new CommandsErrorException("No devices specified to send the scan to.");
                }
            }

            // Close it, if needed
            _EnsureClosed(scanObject);

            // This is cleared before execution so that a failed ExecuteJob leaves Msgdata refusing
            // to read.
            scanObject.jobScanned = false;

            // Execute the job
            if (device == null)
            {
                _ExecuteScanOnPredefinedDevices(scanObject);
            }
            else
            {
                // A device passed here is used for this run only; the devices stored with the
                // message stay as they were.
                scanObject.jobData = _control.ExecuteJob(scanObject.job, device);
            }

            // Indicate that a scan was done and a return value is available
            scanObject.jobScanned = true;

            // Retrieve and return the data
            return _RetrieveScanData(scanObject);
        }

        /// <summary>
        /// Adds a logic delay to the message.
        /// </summary>
        /// <param name="msgHandle">The message to which this delay will belong.</param>
        /// <param name="timedelay">The number of ticks to wait.</param>
        public virtual void Msgtimedelay(MsgHandle msgHandle, uint timedelay)
        {
            // Validate the handle and ensure the scan is still open
            _VerifyMessageValidAndOpen(msgHandle);

            // Cache the scan object
            ScanObjects scanObject = _HandleToScanObjects(msgHandle.Handle);

            // The delay is divided by 10 with integer division. Example: 95 gives 9, and anything
            // under 10 gives 0.
            _control.ServiceBroker.GetService<IJobService>().GetBuilder<IBuilderPodHooks>(scanObject.job.Main).HooksWait(timedelay / 10);
        }
        /// <summary>
        /// Adds a logic delay to the message.
        /// </summary>
        /// <param name="msgHandle">The message to which this delay will belong.</param>
        /// <param name="timedelay">The number of ticks to wait.</param>
        /// <param name="scanTrigger">A trigger to sent when in wait state.  To be passed in as a constant.</param>
        /// <exception cref="CommandsErrorException">
        ///  - If either <paramref name="msgHandle"/> is invalid or <paramref name="scanTrigger"/> is out of range.<br/>
        ///  - If the message was already closed.
        /// </exception>
        public virtual void Msgtimedelay(MsgHandle msgHandle, uint timedelay, Byte scanTrigger)
        {
            // Validate the handle and ensure the scan is still open
            _VerifyMessageValidAndOpen(msgHandle);

            // Triggers above MAX_RANGE_OF_SCANTRIGGER (7) are rejected before anything is added.
            if (scanTrigger > MAX_RANGE_OF_SCANTRIGGER)
            {
                throw new CommandsErrorException(String.Format("scanTrigger ({0}) is out of range (0 - {1}).", scanTrigger, MAX_RANGE_OF_SCANTRIGGER));
            }

            // Cache the scan object
            ScanObjects scanObject = _HandleToScanObjects(msgHandle.Handle);

            // The delay is divided by 10 as in the overload above, so values under 10 give a wait
            // of 0.
            _control.ServiceBroker.GetService<IJobService>().GetBuilder<IBuilderPodHooks>(scanObject.job.Main).HooksWait(timedelay / 10);
        }
        #endregion
    }
}
