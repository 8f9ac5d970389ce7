/*
 * Reads one value from target memory at a byte offset from a given address while leaving the
 * caller's address object unchanged. ReadMemory clones the address through _cloneTargAddr, shifts
 * the clone's offset by dataOffset, and passes it to the MemoryAccess instance built in the
 * constructor over the same control, which runs a single-unit read job. A null clone or a null
 * read result both come back as 0, so a zero return does not prove memory held zero.
 */
using Intel.DAL.Common.IState;
using Intel.DAL.Builders;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.ExpressionEvaluator;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.TargetTopology;

using log4net;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    public class MemoryReader : IMemoryReader
    {
        /*
         * Private Variables
         */
        private readonly ILog _log = LogManager.GetLogger(typeof(MemoryReader));

        private ICmdLibControl _control;
        private MemoryAccess _memoryAccess;


        /*
         * Constructors/Destructors
         */
        public MemoryReader(ICmdLibControl control)
        {
            _control = control;
            _memoryAccess = new MemoryAccess( _control );
        }


        /// <summary>
        /// Returns a clone of a given TargAddr object.
        /// </summary>
        /// <param name="orig">The address to clone.</param>
        /// <returns>The cloned address, or null for an unsupported address type.</returns>
        private TargAddr _cloneTargAddr( TargAddr orig )
        {
            // Stays null for any address type not listed below, which makes ReadMemory skip the
            // read and return 0.
            TargAddr newAddr = null;

            switch (orig.AddressType)
            {
                case EAddressType.CODE_VIRTUAL:
                    newAddr = new TargAddr1FldCodeVirtual(orig.Offset);
                    break;
                case EAddressType.DATA_VIRTUAL:
                    newAddr = new TargAddr1FldDataVirtual(orig.Offset);
                    break;
                case EAddressType.STACK_VIRTUAL:
                    newAddr = new TargAddr1FldStackVirtual(orig.Offset);
                    break;
                case EAddressType.TWO_FIELD_VIRTUAL:
                    // Multi-field virtual addresses carry selectors besides the offset, so those
                    // are copied from the cast original too.
                    newAddr = new TargAddr2FldVirtual(((TargAddr2FldVirtual)orig).SegSelector, orig.Offset);
                    break;
                case EAddressType.THREE_FIELD_VIRTUAL:
                    newAddr = new TargAddr3FldVirtual(((TargAddr3FldVirtual)orig).LdtSelector, ((TargAddr3FldVirtual)orig).SegSelector, orig.Offset);
                    break;
                case EAddressType.GUEST_PHYSICAL:
                    newAddr = new TargAddrGuestPhysical(orig.Offset);
                    break;
                case EAddressType.LINEAR:
                    newAddr = new TargAddrLinear(orig.Offset);
                    break;
                case EAddressType.PHYSICAL_DATA:
                    newAddr = new TargAddrPhysical(orig.Offset);
                    break;
            }
            return newAddr;
        }

        public ulong ReadMemory(LNodeThread thread, TargAddr address, int dataOffset, int dataSize)
        {
            ulong origOffset = address.Offset;
            TargAddr clonedAddr = _cloneTargAddr( address );

            BitData data = null;
            if (clonedAddr != null)
            {
                // Only the clone is moved, so the caller's address keeps its offset; for example
                // offset 0x1000 with dataOffset 8 reads from 0x1008.
                clonedAddr.Offset = origOffset + (ulong)dataOffset;
                // Reads one unit; dataSize 0 reads a single byte, and sizes other than 1, 2, 4, 8
                // or 16 make DataSizeToAccessWidth throw CommandsErrorException.
                data = _memoryAccess.ReadMemory(thread, clonedAddr, 1, (uint)dataSize);
            }
            if ( data == null )
                return 0;

            return data.ToUInt64();
        }

    }
}
