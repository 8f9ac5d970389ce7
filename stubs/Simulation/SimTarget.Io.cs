// The simulated target's I/O port space and the size of its physical memory. It is not a real
// target: ports are plain bytes (0xff until written, as an unclaimed port reads), no devices.
using System;
using System.Collections.Generic;

namespace Simulation
{
    public partial class SimTarget
    {
        private readonly Dictionary<uint, byte> _ioPorts = new Dictionary<uint, byte>();

        /// <summary>
        /// The highest physical address backed by memory; reads stop there, writes above it fail.
        /// </summary>
        public ulong MemoryTop { get; set; } = 0xFFFFFFFF;

        /// <summary>
        /// Reads size bytes (1, 2 or 4) from the port upward, little-endian.
        /// </summary>
        public uint ReadIo(uint port, int size)
        {
            _CheckIo(port, size);
            uint value = 0;
            for (int i = size - 1; i >= 0; i--)
            {
                byte b;
                value = (value << 8) | (_ioPorts.TryGetValue(port + (uint)i, out b) ? b : 0xFFu);
            }
            return value;
        }

        /// <summary>
        /// Writes the low size bytes (1, 2 or 4) of a value to the port upward, little-endian.
        /// </summary>
        public void WriteIo(uint port, int size, uint value)
        {
            _CheckIo(port, size);
            for (int i = 0; i < size; i++)
            {
                _ioPorts[port + (uint)i] = (byte)(value >> (8 * i));
            }
        }

        private static void _CheckIo(uint port, int size)
        {
            if ((size != 1 && size != 2 && size != 4) || ((ulong)port + (ulong)size > 0x10000))
            {
                throw new ArgumentOutOfRangeException("port", String.Format("I/O access of {0} bytes at port 0x{1:x} is outside the port space", size, port));
            }
        }
    }
}
