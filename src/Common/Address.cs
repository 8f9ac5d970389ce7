using System;
using Intel.DAL.Builders;

namespace Intel.DAL.Services.CommandsLibrary.Common
{
    /// <summary>
    /// An address as a command takes it: the text the user typed, kept as RawAddress, and the
    /// target address that text parses to when it is an address literal. An address built from a
    /// type and an offset keeps the text of its target address, so the two always agree.
    /// </summary>
    public class Address
    {
        /// <summary>
        /// The address spaces an address is given in.
        /// </summary>
        public enum AddressType
        {
            /// <summary>Text as typed (literal or expression), resolved against a thread when used.</summary>
            RAW_ADDRESS,
            /// <summary>A linear address.</summary>
            Linear,
            /// <summary>A physical address.</summary>
            Physical,
            /// <summary>A guest-physical address.</summary>
            GuestPhysical,
            /// <summary>An offset in the current data segment.</summary>
            DataVirtual,
            /// <summary>An offset in the current stack segment.</summary>
            StackVirtual,
            /// <summary>An offset in the current code segment.</summary>
            CodeVirtual,
            /// <summary>An offset with its segment selector (and LDT selector).</summary>
            Virtual,
        }

        /// <summary>
        /// An address as the user typed it.
        /// </summary>
        public Address(string address)
        {
            if (String.IsNullOrEmpty(address))
            {
                throw new ArgumentNullException("address");
            }
            RawAddress = address;
            Type = AddressType.RAW_ADDRESS;
        }

        /// <summary>
        /// An offset in the given address space.
        /// </summary>
        public Address(ulong offset, AddressType addressType)
        {
            TargAddr targetAddress;
            switch (addressType)
            {
                case AddressType.Linear:
                    targetAddress = new TargAddrLinear(offset);
                    break;
                case AddressType.Physical:
                    targetAddress = new TargAddrPhysical(offset);
                    break;
                case AddressType.GuestPhysical:
                    targetAddress = new TargAddrGuestPhysical(offset);
                    break;
                case AddressType.DataVirtual:
                    targetAddress = new TargAddr1FldDataVirtual(offset);
                    break;
                case AddressType.StackVirtual:
                    targetAddress = new TargAddr1FldStackVirtual(offset);
                    break;
                case AddressType.CodeVirtual:
                    targetAddress = new TargAddr1FldCodeVirtual(offset);
                    break;
                default:
                    throw new ArgumentException(String.Format("An offset alone cannot make a {0} address.", addressType), "addressType");
            }
            RawAddress = targetAddress.ToString();
            Type = addressType;
        }

        /// <summary>
        /// A virtual address with its selectors: an LDT selector (null for none), a segment
        /// selector and an offset. Selectors are 16 bits wide.
        /// </summary>
        public Address(uint? ldtSelector, uint segSelector, ulong offset)
        {
            TargAddr targetAddress;
            if (ldtSelector.HasValue)
            {
                targetAddress = new TargAddr3FldVirtual((UInt16)ldtSelector.Value, (UInt16)segSelector, offset);
            }
            else
            {
                targetAddress = new TargAddr2FldVirtual((UInt16)segSelector, offset);
            }
            RawAddress = targetAddress.ToString();
            Type = AddressType.Virtual;
        }

        /// <summary>
        /// The address text: as typed, or the text of the target address it was built from.
        /// </summary>
        public string RawAddress { get; private set; }

        /// <summary>
        /// The address space the address was given in; RAW_ADDRESS for typed text.
        /// </summary>
        public AddressType Type { get; private set; }

        /// <summary>
        /// The target address the text parses to, a new object on every read (callers move its
        /// offset); null when the text is not an address literal, such as an expression.
        /// </summary>
        public TargAddr TargetAddress
        {
            get
            {
                try
                {
                    return TargAddr.FromString(RawAddress);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The address text, which the address evaluation parses back.
        /// </summary>
        public override string ToString()
        {
            return RawAddress;
        }
    }
}
