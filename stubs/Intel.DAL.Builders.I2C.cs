// Stand-in for the host framework's I2C builder; it is not the real host. Each call records a
// serializable operation that, when the job runs, talks to an I2C device of the node's simulated
// debug port: a write sends its bytes (the first one sets the device's pointer), a read adds a
// result node "Read" with one "Payload" per byte, each holding the byte in "Data".
using System;

using Intel.DAL.Builders.Jtag;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.IState;
using Simulation;

namespace Intel.DAL.Builders.I2C
{
    /// <summary>
    /// The stand-in I2C builder.
    /// </summary>
    public class BuilderI2C : BuilderBase, IBuilderI2C
    {
        /// <summary>
        /// A builder recording into a procedure.
        /// </summary>
        public BuilderI2C(Procedure procedure) : base(procedure)
        {
        }

        /// <inheritdoc/>
        public void Read(BitData addressData, uint readBytes, bool hiSpeed)
        {
            Add(new I2cOperation(addressData, null, readBytes));
        }

        /// <inheritdoc/>
        public void Write(BitData addressData, BitData writeData, bool hiSpeed)
        {
            Add(new I2cOperation(addressData, writeData, 0));
        }
    }

    /// <summary>
    /// An I2C write (with data) or read (of a byte count) at a 7-bit address.
    /// </summary>
    [Serializable]
    public class I2cOperation : Operation
    {
        private readonly BitData _address;
        private readonly BitData _data;
        private readonly uint _readBytes;

        /// <summary>
        /// Records a write (data not null) or a read of readBytes bytes; the simulated bus has one speed.
        /// </summary>
        public I2cOperation(BitData address, BitData data, uint readBytes)
        {
            _address = address.Copy(0, address.BitSize);
            _data = data == null ? null : data.Copy(0, data.BitSize);
            _readBytes = readBytes;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            SimDebugPort port = JtagShiftOperation.Port(context);
            ulong address = _address.ToUInt64();
            if (address > 0x7F)
            {
                throw new BuilderException(String.Format("I2C address 0x{0:x} is not a 7-bit address", address));
            }
            if (_data != null)
            {
                byte[] bytes = _data.ReadByteArray(0, (_data.BitSize + 7) / 8);
                JtagShiftOperation.Sim(() => port.I2cWrite((int)address, bytes));
                return;
            }
            byte[] read = JtagShiftOperation.Sim(() => port.I2cRead((int)address, (int)_readBytes));
            StateTreeNode node = context.Add("Read");
            foreach (byte value in read)
            {
                node.Add("Payload").Add("Data", new BitData(8, value));
            }
        }
    }
}
