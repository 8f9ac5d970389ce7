/*
 * Turns address text and existing target addresses into converted target addresses, and target
 * addresses into the Address form. EvaluateToAddress parses an expression through _FromAddress.
 * That method tries TargAddr.FromString, retries with an "L" suffix, and falls back to the
 * expression evaluator. A "virtual" request then rebuilds a 2-field code virtual result from a
 * segment register read on the thread. TranslateAddress maps the requested type and subtype to a
 * destination EAddressType and runs a MemAddr translate job on the thread to get its result. Both
 * public entry points check type and subtype against the same two lists, ignoring case, and
 * lower-case them before comparing.
 */
using System;
using Intel.DAL.Builders;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.ExpressionEvaluator;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.RunControlManager;
using Intel.DAL.Services.TargetTopology;

using log4net;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    public static class AddressConverter
    {
        /// <summary>
        /// Set on the first read of Logger and reused after that.
        /// </summary>
        private static ILog _log;

        private static ILog Logger
        {
            get
            {
                if (_log == null)
                {
                    _log = LogManager.GetLogger(typeof(AddressConverter));
                }
                return _log;
            }
        }

        /// <summary>
        /// Returns true for a null or empty type, which callers treat as no conversion, or for a
        /// case-insensitive match in _supportedConvertToTypes. For example, "Physical" passes and
        /// "phys" fails.
        /// </summary>
        private static bool _IsValidConvertToType(string convertToType)
        {
            bool valid = String.IsNullOrEmpty(convertToType);
            if (!valid)
            {
                foreach (string s in _supportedConvertToTypes)
                {
                    if (String.Compare(s, convertToType, true) == 0)
                    {
                        valid = true;
                        break;
                    }
                }
            }
            return valid;
        }

        /// <summary>
        /// Uses the same rule as _IsValidConvertToType against _supportedConvertToSubtypes. The
        /// subtype is checked alone, so a pair such as linear with stack passes here.
        /// </summary>
        private static bool _IsValidConvertToSubtype(string convertToSubtype)
        {
            bool valid = String.IsNullOrEmpty(convertToSubtype);
            if (!valid)
            {
                foreach (string s in _supportedConvertToSubtypes)
                {
                    if (String.Compare(s, convertToSubtype, true) == 0)
                    {
                        valid = true;
                        break;
                    }
                }
            }
            return valid;
        }

        /// <summary>
        /// Fallback parser. It wires memory, register and symbol readers built from control into
        /// the evaluator service taken from control, so register and symbol names in the text are
        /// read through that control for the given thread.
        /// </summary>
        private static TargAddr _EvaluateForAddress(LNodeThread thread, string address, ICmdLibControl control)
        {
            TargAddr targAddress = null;

            MemoryReader memoryReader = new MemoryReader(control);
            RegisterReader registerReader = new RegisterReader(control);
            SymbolReader symbolReader = new SymbolReader(control);

            IServiceExpressionEvaluator expressionEvaluator = control.ServiceBroker.GetService<IServiceExpressionEvaluator>();
            expressionEvaluator.SetMemoryReader(memoryReader);
            expressionEvaluator.SetRegisterReader(registerReader);
            expressionEvaluator.SetSymbolReader(symbolReader);

            // Every failure, including the not-an-address case thrown just below, is rewrapped by
            // the catch, so callers see a message that starts with "Exception to convert address".
            try
            {
                ExpressionEvaluatorResult ret = expressionEvaluator.Evaluate(thread, address);
                if (ret.OkToUseAsAddress)
                {
                    targAddress = ret.AddressResult;
                }
                else
                {
                    throw new CommandsErrorException(String.Format("'{0}' is not recognized as a valid address.", address));
                }
            }
            catch (Exception e)
            {
                throw new CommandsErrorException(String.Format("Exception to convert address '{0}': ", address) + e.Message);
            }

            return targAddress;
        }
        /// <summary>
        /// Returns a TargAddr for the text or throws; empty text gives ArgumentNullException. The
        /// retry loop can change address, so origAddress keeps the caller's text for the final
        /// error message.
        /// </summary>
        private static TargAddr _FromAddress(LNodeThread thread, string address, ICmdLibControl control)
        {
            string origAddress = address;
            

            Logger.DebugFormat("_FromAddress(thread = {0}, address = '{1}') in", thread.Name, address);
            if (String.IsNullOrEmpty(address))
            {
                throw new ArgumentNullException("address");
            }

            TargAddr targAddress = null;

            // Makes at most two parse attempts: the text as given, then the text with "L"
            // appended. Example: "1000" throws UnsupportedAddressException, becomes "1000L" and is
            // parsed again. Text already ending in "l" or "L" stops after the first failure.
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    targAddress = TargAddr.FromString(address);
                    Logger.DebugFormat("_FromAddress(): TargAddr.FromString() identified address as type {0}", targAddress.GetType().Name);
                    
                }
                catch (UnsupportedAddressException)
                {
                    if (i == 0)
                    {
                        char lastChar = address[address.Length - 1];
                        if (lastChar == 'l' || lastChar == 'L')
                        {
                            // already marked as linear, retrying will not help
                            break;
                        }

                        address += "L";
                        Logger.DebugFormat("_FromAddress(): Address is unknown type, assuming linear ('{0}')", address);
                    }
                    // On the second attempt nothing is changed, and continue ends the loop with
                    // targAddress still null.
                    continue;
                }
                catch (Exception)
                {
                }
                break;
            }

            // The evaluator receives the possibly suffixed text, for example "1000L" rather than
            // "1000".
            if (targAddress == null)
            {
                targAddress = _EvaluateForAddress(thread, address, control);
            }

            if (targAddress == null)
            {
                throw new CommandsErrorException(String.Format("'{0}' is not recognized as a valid address.", origAddress));
            }

            Logger.DebugFormat("_FromAddress(): Address in TargAddr format = '{0}'", targAddress);
            return targAddress;
        }

        /// <summary>
        /// Rebuilds a virtual address that keeps its offset but takes its segment selector from the
        /// thread's cs, ds or ss register, for subtype code, data or stack. An empty subtype means
        /// code. The comparisons are case-sensitive, so callers must pass lower-case subtypes;
        /// "gpa" reaches the throw.
        /// </summary>
        private static TargAddr _FixupVirtualAddress(TargAddr address, string convertToSubtype, LNodeThread thread, ICmdLibControl control)
        {
            Logger.DebugFormat("_FixupVirtualAddress(address = '{0}', convertTosubtype = '{1}', thread = '{2}', control) in",
                               address, convertToSubtype, thread.Name);
            TargAddr newAddress = null;
            string segmentRegister = "";
            if (String.IsNullOrEmpty(convertToSubtype))
            {
                convertToSubtype = "code";
            }

            EAccessType newAccessType;
            if (String.Compare(convertToSubtype, "code") == 0)
            {
                segmentRegister = "cs";
                newAccessType = EAccessType.Code;
            }
            else if (String.Compare(convertToSubtype, "data") == 0)
            {
                segmentRegister = "ds";
                newAccessType = EAccessType.Data;
            }
            else if (String.Compare(convertToSubtype, "stack") == 0)
            {
                segmentRegister = "ss";
                newAccessType = EAccessType.Stack;
            }
            else
            {
                throw new CommandsErrorException(String.Format("Unrecognized virtual sub-type: '{0}'", convertToSubtype));
            }

            // The register value is read as 32 bits and cut to 16 for the selector. For example, a
            // cs value of 0x23 gives selector 0x23, and the offset is unchanged.
            DataStore segmentValue = control.GetRegister(thread, segmentRegister);
            UInt16 segSelector = (UInt16)segmentValue.ToUInt32();
            UInt64 newOffset = address.Offset;

            // A 3-field source keeps its LDT selector, or 0 if the object is not a
            // TargAddr3FldVirtual. Any other source type becomes a 2-field address.
            if (address.AddressType == EAddressType.Virtual3Fld)
            {
                TargAddr3FldVirtual oldAddress = address as TargAddr3FldVirtual;
                newAddress = new TargAddr3FldVirtual((oldAddress != null) ? oldAddress.LdtSelector : (UInt16)0, segSelector, newOffset);
            }
            else
            {
                newAddress = new TargAddr2FldVirtual(segSelector, newOffset);
            }

            // The access type is set after construction so that the new address reflects the
            // chosen subtype.
            newAddress.AccessType = newAccessType;

            Logger.DebugFormat("_FixupVirtualAddress() out: newAddress = '{0}' (address type = '{1}', access type = '{2}')",
                               newAddress, newAddress.AddressType, newAddress.AccessType);
            return newAddress;
        }

        /// <summary>
        /// Parses expression into a TargAddr and, only when convertToType is "virtual", re-bases a
        /// 2-field code virtual result on the chosen segment register. Other accepted types, such
        /// as "physical" or "line", return the parsed address unchanged; TranslateAddress is the
        /// method that runs a translation.
        /// </summary>
        public static TargAddr EvaluateToAddress(LNodeThread thread, string expression, string convertToType, string convertToSubtype,
                                                 ICmdLibControl control)
        {
            Logger.DebugFormat("EvaluateToAddress(thread = {0}, expression = '{1}', convertToType = '{2}', convertToSubtype = '{3}') in",
                                thread.Name, expression, convertToType, convertToSubtype);

            if (String.IsNullOrEmpty(expression))
            {
                throw new ArgumentNullException("expression");
            }

            if (control == null)
            {
                throw new ArgumentNullException("control");
            }

            // Validation runs before parsing, so a bad type or subtype fails without evaluating
            // anything on the target.
            if (!_IsValidConvertToType(convertToType))
            {
                throw new CommandsErrorException(String.Format("Unrecognized convertToType: '{0}'", convertToType));
            }

            if (!_IsValidConvertToSubtype(convertToSubtype))
            {
                throw new CommandsErrorException(String.Format("Unrecognized convertToSubtype: '{0}'", convertToSubtype));
            }
            // The validators ignore case, so the comparisons below see the lower-case form.
            convertToType = (convertToType == null) ? null : convertToType.ToLowerInvariant();
            convertToSubtype = (convertToSubtype == null) ? null : convertToSubtype.ToLowerInvariant();

            TargAddr sourceAddress = _FromAddress(thread, expression, control);

            if (String.Compare(convertToType, "virtual") == 0)
            {
                // Only a CodeVirtual2Fld source is rebuilt; a source of any other type is returned
                // as parsed.
                if (sourceAddress.AddressType == EAddressType.CodeVirtual2Fld)
                {
                    sourceAddress = _FixupVirtualAddress(sourceAddress, convertToSubtype, thread, control);
                }
                else
                {
                    string currAddrType = sourceAddress.AddressType.ToString();
                    string.Format("Cannot convert from {0} to virtual:{1}", currAddrType,  convertToSubtype);
                }
            }

            Logger.DebugFormat("EvaluateToAddress() out: conversion result = '{0}'", sourceAddress);
            return sourceAddress;
        }

        /// <summary>
        /// Converts an existing address by mapping type and subtype to a destination EAddressType
        /// and running a MemAddr translate job on thread. A null or empty type keeps the source's
        /// own type as the destination. The types "line", "procedure" and "symbol" pass validation
        /// but reach the ArgumentException branch.
        /// </summary>
        public static TargAddr TranslateAddress(LNodeThread thread, TargAddr address, string convertToType, string convertToSubtype,
                                                ICmdLibControl control)
        {
            Logger.DebugFormat("TranslateAddress(thread = {0}, address = '{1}', convertToType = '{2}', convertToSubtype = '{3}') in",
                                thread.Name, address, convertToType, convertToSubtype);
            TargAddr targAddress = null;

            if (address == null)
            {
                throw new ArgumentNullException("address");
            }

            if (control == null)
            {
                throw new ArgumentNullException("control");
            }

            if (!_IsValidConvertToType(convertToType))
            {
                throw new CommandsErrorException(String.Format("Unrecognized convertToType: '{0}'", convertToType));
            }

            if (!_IsValidConvertToSubtype(convertToSubtype))
            {
                throw new CommandsErrorException(String.Format("Unrecognized convertToSubtype: '{0}'", convertToSubtype));
            }
            // The validators ignore case, so the comparisons below see the lower-case form.
            convertToType = (convertToType == null) ? null : convertToType.ToLowerInvariant();
            convertToSubtype = (convertToSubtype == null) ? null : convertToSubtype.ToLowerInvariant();

            EAddressType destAddrType = address.AddressType;

            // Mapping: physical gives Physical, or GuestPhysical with subtype gpa; guestphysical
            // gives GuestPhysical; linear gives Logical; virtual gives CodeVirtual2Fld unless the
            // subtype is data or stack. A subtype that does not fit the type, such as physical
            // with stack, is ignored.
            if (String.Compare(convertToType, "physical") == 0)
            {
                destAddrType = EAddressType.Physical;

                if (!string.IsNullOrEmpty(convertToSubtype))
                {
                    if (String.Compare(convertToSubtype, "gpa") == 0)
                    {
                        destAddrType = EAddressType.GuestPhysical;
                    }
                }
            }
            else if (String.Compare(convertToType, "guestphysical") == 0)
            {
                destAddrType = EAddressType.GuestPhysical;
            }
            else if (String.Compare(convertToType, "linear") == 0)
            {
                destAddrType = EAddressType.Logical;
            }
            else if (String.Compare(convertToType, "virtual") == 0)
            {
                destAddrType = EAddressType.CodeVirtual2Fld;

                if (!string.IsNullOrEmpty(convertToSubtype))
                {
                    if (String.Compare(convertToSubtype, "data") == 0)
                    {
                        destAddrType = EAddressType.DataVirtual2Fld;
                    }
                    else if (!string.IsNullOrEmpty(convertToSubtype) && String.Compare(convertToSubtype, "stack") == 0)
                    {
                        destAddrType = EAddressType.StackVirtual2Fld;
                    }
                }
            }
            else if (!String.IsNullOrEmpty(convertToType))
            {
                throw new ArgumentException(String.Format("Conversion type '{0}' not valid", convertToType));
            }

            // Even in the specific case of Physical->GuestPhysical conversion we need to query the MemAddr builder
            // in order to execute the translation algorithm.

            Logger.DebugFormat("TranslateAddress(): Calling IBuilderMemAddr.TranslateTo(destAddrType = {0}, sourceAddress = {1})",
                               destAddrType, address);

            // The job is created and given one TranslateTo request on its main builder, then
            // executed on thread. The result is read from the returned state under the key
            // "address".
            IJobService jobService = control.ServiceBroker.GetService<IJobService>();
            IJob job = jobService.CreateJob("MemAddrTranslateJob");
            jobService.GetBuilder<IBuilderMemAddr>(job.Main).TranslateTo(destAddrType, address);
            IExecutionReceipt receipt = null;
            try
            {
                receipt = job.Execute(thread);
                // Blocks until the job finishes, so GetData sees the complete result.
                receipt.WaitCompletion();

                IStateNav stateNav = receipt.GetData();
                // The state is formatted only when debug logging is on, so that work is skipped
                // otherwise.
                if (Logger.IsDebugEnabled)
                {
                    string stateString = control.GetFormattedState(stateNav, true, true);
                    Logger.DebugFormat("TranslateAddress(): state nav object =\n{0}", stateString);
                }
                // A missing key and a value that is not a TargAddr both give null, which becomes
                // the error below.
                targAddress = stateNav.ReadObj("address") as TargAddr;
                if (targAddress == null)
                {
                    throw new CommandsErrorException(String.Format("MemAddr builder failed to translate address '{0}'", address));
                }
            }
            catch (Exception e)
            {
                // Errors are logged here and rethrown unchanged; the bare throw keeps the original
                // stack trace.
                Logger.Error(e);
                throw;
            }
            finally
            {
                // receipt stays null if Execute throws, hence the check. Otherwise it is disposed
                // whether or not reading the result succeeded.
                if (receipt != null)
                {
                    receipt.Dispose();
                }
            }

            Logger.DebugFormat("TranslateAddress() out: translation result = '{0}'", targAddress);
            return targAddress;
        }

        /// <summary>
        /// Maps a TargAddr onto the Address type by its AddressType. Linear, physical,
        /// guest-physical and the code, data and stack 2-field virtual kinds carry only the offset,
        /// so any segment selector is dropped. The plain Virtual2Fld and Virtual3Fld kinds keep
        /// their selectors. A null targAddress is not checked and fails at the switch.
        /// </summary>
        public static Address TargAddrToAddress(TargAddr targAddress)
        {
            Address address = null;

            switch (targAddress.AddressType)
            {
                case EAddressType.Logical:
                    address = new Address(targAddress.Offset, Address.AddressType.Linear);
                    break;

                case EAddressType.Physical:
                    address = new Address(targAddress.Offset, Address.AddressType.Physical);
                    break;

                case EAddressType.GuestPhysical:
                    address = new Address(targAddress.Offset, Address.AddressType.GuestPhysical);
                    break;

                case EAddressType.Virtual2Fld:
                    TargAddr2FldVirtual virt2Addr = targAddress as TargAddr2FldVirtual;
                    // If the object is not of the matching class, no Address is built and the
                    // method returns null rather than throwing.
                    if (virt2Addr != null)
                    {
                        address = new Address(null, (uint)virt2Addr.SegSelector, virt2Addr.Offset);
                    }
                    break;

                case EAddressType.Virtual3Fld:
                    TargAddr3FldVirtual virt3Addr = targAddress as TargAddr3FldVirtual;
                    if (virt3Addr != null)
                    {
                        // The 3-field form passes the LDT selector first; the 2-field form passes
                        // null in that position.
                        address = new Address((uint)virt3Addr.LdtSelector, (uint)virt3Addr.SegSelector, virt3Addr.Offset);
                    }
                    break;

                case EAddressType.DataVirtual2Fld:
                    address = new Address(targAddress.Offset, Address.AddressType.DataVirtual);
                    break;

                case EAddressType.StackVirtual2Fld:
                    address = new Address(targAddress.Offset, Address.AddressType.StackVirtual);
                    break;

                case EAddressType.CodeVirtual2Fld:
                    address = new Address(targAddress.Offset, Address.AddressType.CodeVirtual);
                    break;

                // Any other AddressType value is rejected with an error.
                default:
                    throw new CommandsErrorException("The TargAddr type is unknown.");
            }
            return address;
        }
        /// <summary>
        /// Lists used only by the two validators, matched ignoring case. "line", "procedure" and
        /// "symbol" are accepted here, although neither public method converts to them.
        /// </summary>
        private static string[] _supportedConvertToTypes = new string[] { "line", "linear", "physical", "guestphysical", "virtual", "procedure", "symbol" };
        /// <summary>
        /// "gpa" affects only TranslateAddress with type physical. "code", "data" and "stack"
        /// choose the segment register in EvaluateToAddress and the virtual kind in
        /// TranslateAddress.
        /// </summary>
        private static string[] _supportedConvertToSubtypes = new string[] { "gpa", "code", "data", "stack" };
    }
}
