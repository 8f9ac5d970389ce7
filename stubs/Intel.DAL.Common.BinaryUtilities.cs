// Stand-in for the host framework's binary utilities, written from how the commands library uses
// them. It is not the real host: only the members the library calls, with plain behaviour.
using System;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace Intel.DAL.Common.BinaryUtilities
{
    /// <summary>
    /// Base of the values held in state trees.
    /// </summary>
    [Serializable]
    public abstract class DataStore
    {
        /// <summary>
        /// Returns the low 32 bits of the value.
        /// </summary>
        public abstract uint ToUInt32();
    }

    /// <summary>
    /// A bit vector of any length. Bit 0 is the least significant bit (and the first bit shifted
    /// in a scan). Reads past the end give zero bits; writes must stay inside BitSize.
    /// </summary>
    [Serializable]
    public class BitData : DataStore
    {
        private const string _hexDigits = "0123456789abcdef";

        // Bit i lives in _words[i / 64] at bit i % 64; bits at and above _bitSize are always zero
        // (_words may hold more words than _WordCount, so that appends grow it by doubling).
        private ulong[] _words = new ulong[0];
        private int _bitSize;

        /// <summary>
        /// Creates an empty value (0 bits).
        /// </summary>
        public BitData()
        {
        }

        /// <summary>
        /// Creates a value of bitCount zero bits.
        /// </summary>
        public BitData(int bitCount)
        {
            _Resize(_CheckCount(bitCount));
        }

        /// <summary>
        /// Creates a value of bitCount bits from value, cut or zero-extended to bitCount (signed
        /// integers are sign-extended). value may be an integer, byte[] (byte 0 lowest), uint[]
        /// (word 0 lowest), a string ("0x" hex, otherwise decimal), a BitData, or an object[]
        /// packed element 0 lowest, each element at its own width padded to a multiple of 8 bits.
        /// </summary>
        public BitData(long bitCount, object value)
        {
            bool negative;
            BitData source = _FromObject(value, out negative);
            _Resize(_CheckCount(bitCount));
            Write(source, 0, Math.Min(_bitSize, source._bitSize));
            if (negative && (_bitSize > source._bitSize))
            {
                Initialize(source._bitSize, _bitSize - source._bitSize, 1);
            }
        }

        /// <summary>
        /// Number of bits; setting it cuts the value or extends it with zero bits.
        /// </summary>
        public int BitSize
        {
            get { return _bitSize; }
            set { _Resize(_CheckCount(value)); }
        }

        /// <summary>
        /// Number of bits the value holds.
        /// </summary>
        public long BitCapacity
        {
            get { return _bitSize; }
        }

        /// <summary>
        /// Appends all bits of bits above the existing ones.
        /// </summary>
        public void Append(BitData bits)
        {
            Insert(bits, _bitSize);
        }

        /// <summary>
        /// Appends size bits of value, read from its bit offset, above the existing ones.
        /// </summary>
        public void Append(BitData value, int offset, int size)
        {
            _CheckNotNull(value, "value");
            Insert(value.Copy(offset, size), _bitSize);
        }

        /// <summary>
        /// Inserts all bits of elem at bitOffset; the bits from bitOffset upward move up.
        /// </summary>
        public void Insert(BitData elem, int bitOffset)
        {
            _CheckNotNull(elem, "elem");
            if ((bitOffset < 0) || (bitOffset > _bitSize))
            {
                throw new ArgumentOutOfRangeException("bitOffset", bitOffset, "Offset is outside the value.");
            }
            BitData inserted = elem.Copy(0, elem._bitSize);
            BitData high = Copy(bitOffset, _bitSize - bitOffset);
            _Resize(_CheckCount((long)_bitSize + inserted._bitSize));
            Write(inserted, bitOffset, inserted._bitSize);
            Write(high, bitOffset + inserted._bitSize, high._bitSize);
        }

        /// <summary>
        /// Returns a new value holding size bits read from bit offset.
        /// </summary>
        public BitData Copy(int offset, int size)
        {
            _CheckRead(offset, size);
            BitData result = new BitData(size);
            for (int i = 0; i < size; i += 64)
            {
                int n = Math.Min(64, size - i);
                result._SetBits(i, n, _GetBits(offset + i, n));
            }
            return result;
        }

        /// <summary>
        /// Returns a new BitData holding size bits read from bit offset.
        /// </summary>
        public object Read(int offset, int size)
        {
            return Copy(offset, size);
        }

        /// <summary>
        /// Writes the low size bits of newValue (zero-extended) at bit offset.
        /// </summary>
        public void Write(BitData newValue, int offset, int size)
        {
            _CheckNotNull(newValue, "newValue");
            _CheckWrite(offset, size);
            BitData source = ReferenceEquals(newValue, this) ? Copy(0, _bitSize) : newValue;
            for (int i = 0; i < size; i += 64)
            {
                int n = Math.Min(64, size - i);
                _SetBits(offset + i, n, source._GetBits(i, n));
            }
        }

        /// <summary>
        /// Writes the low size bits of newValue (zero-extended) at bit offset.
        /// </summary>
        public void Deposit(int offset, int size, ulong newValue)
        {
            Write(new BitData(64, newValue), offset, size);
        }

        /// <summary>
        /// Writes the 32 bits of value at bit offset.
        /// </summary>
        public void Deposit32(int offset, uint value)
        {
            _CheckWrite(offset, 32);
            _SetBits(offset, 32, value);
        }

        /// <summary>
        /// Writes the 32 bits of value at bit offset.
        /// </summary>
        public void WriteUInt32(uint value, int offset)
        {
            Deposit32(offset, value);
        }

        /// <summary>
        /// Sets the bit at index to 1 when value is non-zero, otherwise to 0.
        /// </summary>
        public void SetBit(int index, int value)
        {
            _CheckWrite(index, 1);
            _SetBits(index, 1, (value != 0) ? 1UL : 0UL);
        }

        /// <summary>
        /// Sets every bit of the size bits from offset to 1 when value is non-zero, otherwise to 0.
        /// </summary>
        public void Initialize(int offset, int size, int value)
        {
            _CheckWrite(offset, size);
            for (int i = 0; i < size; i += 64)
            {
                _SetBits(offset + i, Math.Min(64, size - i), (value != 0) ? ulong.MaxValue : 0UL);
            }
        }

        /// <summary>
        /// Returns true when the bit at index is 1.
        /// </summary>
        public bool IsBitOn(int index)
        {
            _CheckRead(index, 1);
            return _GetBits(index, 1) != 0;
        }

        /// <summary>
        /// Returns size bits (at most 32) read from bit offset.
        /// </summary>
        public uint Extract(int offset, int size)
        {
            _CheckRead(offset, size, 32);
            return (uint)_GetBits(offset, size);
        }

        /// <summary>
        /// Returns the 32 bits read from bit offset.
        /// </summary>
        public uint Extract32(int offset)
        {
            return Extract(offset, 32);
        }

        /// <summary>
        /// Returns size bits (at most 64) read from bit offset.
        /// </summary>
        public ulong Extract64(int offset, int size)
        {
            _CheckRead(offset, size, 64);
            return _GetBits(offset, size);
        }

        /// <summary>
        /// Returns the 64 bits read from bit offset.
        /// </summary>
        public ulong ReadUInt64(int offset)
        {
            return Extract64(offset, 64);
        }

        /// <summary>
        /// Returns count bytes read from bit offset; byte i holds bits offset + 8i upward.
        /// </summary>
        public byte[] ReadByteArray(int offset, int count)
        {
            _CheckRead(offset, count);
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
            {
                bytes[i] = (byte)_GetBits(offset + (8 * i), 8);
            }
            return bytes;
        }

        /// <summary>
        /// Returns the low 32 bits.
        /// </summary>
        public override uint ToUInt32()
        {
            return (uint)_GetBits(0, 32);
        }

        /// <summary>
        /// Returns the low 64 bits.
        /// </summary>
        public ulong ToUInt64()
        {
            return _GetBits(0, 64);
        }

        /// <summary>
        /// Returns "0x" and the value in lower-case hex, one digit per started 4 bits (at least one).
        /// </summary>
        public string ToHex()
        {
            int digits = Math.Max(1, (_bitSize + 3) / 4);
            StringBuilder text = new StringBuilder("0x", digits + 2);
            for (int i = digits - 1; i >= 0; i--)
            {
                text.Append(_hexDigits[(int)_GetBits(4 * i, 4)]);
            }
            return text.ToString();
        }

        /// <summary>
        /// Returns the same text as ToHex.
        /// </summary>
        public override string ToString()
        {
            return ToHex();
        }

        /// <summary>
        /// True when obj is a BitData of the same size and bits.
        /// </summary>
        public override bool Equals(object obj)
        {
            BitData other = obj as BitData;
            if ((other == null) || (other._bitSize != _bitSize))
            {
                return false;
            }
            for (int i = 0; i < _WordCount; i++)
            {
                if (_words[i] != other._words[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Hash of the size and bits.
        /// </summary>
        public override int GetHashCode()
        {
            HashCode hash = new HashCode();
            hash.Add(_bitSize);
            for (int i = 0; i < _WordCount; i++)
            {
                hash.Add(_words[i]);
            }
            return hash.ToHashCode();
        }

        /// <summary>
        /// Returns a value of the same size with every bit inverted.
        /// </summary>
        public static BitData operator ~(BitData a)
        {
            BitData result = new BitData(a._bitSize);
            result.Initialize(0, a._bitSize, 1);
            for (int i = 0; i < a._WordCount; i++)
            {
                result._words[i] ^= a._words[i];
            }
            return result;
        }

        /// <summary>
        /// Returns the low 32 bits.
        /// </summary>
        public static explicit operator uint(BitData value)
        {
            return value.ToUInt32();
        }

        /// <summary>
        /// Returns the low 64 bits.
        /// </summary>
        public static explicit operator ulong(BitData value)
        {
            return value.ToUInt64();
        }

        private static BitData _FromObject(object value, out bool negative)
        {
            negative = false;
            switch (value)
            {
                case null:
                    return new BitData();
                case BitData bits:
                    return bits;
                case byte v:
                    return _FromUInt64(8, v);
                case short v:
                    negative = v < 0;
                    return _FromUInt64(16, (ushort)v);
                case ushort v:
                    return _FromUInt64(16, v);
                case int v:
                    negative = v < 0;
                    return _FromUInt64(32, (uint)v);
                case uint v:
                    return _FromUInt64(32, v);
                case long v:
                    negative = v < 0;
                    return _FromUInt64(64, (ulong)v);
                case ulong v:
                    return _FromUInt64(64, v);
                case string text:
                    return _Parse(text);
                case byte[] bytes:
                    return _FromUnits(8, Array.ConvertAll(bytes, b => (ulong)b));
                case uint[] words:
                    return _FromUnits(32, Array.ConvertAll(words, w => (ulong)w));
                case object[] items:
                    return _Pack(items);
                default:
                    throw new ArgumentException("Unsupported value type: " + value.GetType(), "value");
            }
        }

        private static BitData _FromUInt64(int bitCount, ulong value)
        {
            BitData result = new BitData(bitCount);
            result._SetBits(0, bitCount, value);
            return result;
        }

        private static BitData _FromUnits(int unitBits, ulong[] units)
        {
            BitData result = new BitData(_CheckCount((long)unitBits * units.Length));
            for (int i = 0; i < units.Length; i++)
            {
                result._SetBits(i * unitBits, unitBits, units[i]);
            }
            return result;
        }

        // Same packing as the library's ArrayToBitData: element 0 lowest, each padded to 8 bits.
        private static BitData _Pack(object[] items)
        {
            BitData result = new BitData();
            for (int i = 0; i < items.Length; i++)
            {
                if ((items[i] == null) || (items[i] is string) || (items[i] is object[]))
                {
                    throw new ArgumentException(string.Format("Unsupported element at index {0}.", i), "value");
                }
                bool negative;
                BitData element = _FromObject(items[i], out negative);
                result.Append(element);
                result.BitSize += (8 - (element._bitSize % 8)) % 8;
            }
            return result;
        }

        // "0x" (or "0X") then hex digits, 4 bits each; otherwise unsigned decimal digits.
        private static BitData _Parse(string text)
        {
            string s = text.Trim();
            if (!s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                BigInteger number = BigInteger.Parse(s, NumberStyles.None, CultureInfo.InvariantCulture);
                byte[] bytes = number.ToByteArray(true, false);
                return _FromUnits(8, Array.ConvertAll(bytes, b => (ulong)b));
            }
            string digits = s.Substring(2);
            BitData result = new BitData(_CheckCount(4L * digits.Length));
            for (int i = 0; i < digits.Length; i++)
            {
                int nibble = _hexDigits.IndexOf(char.ToLowerInvariant(digits[digits.Length - 1 - i]));
                if (nibble < 0)
                {
                    throw new FormatException("Not a hex number: " + text);
                }
                result._SetBits(4 * i, 4, (ulong)nibble);
            }
            return result;
        }

        private static int _CheckCount(long bitCount)
        {
            if ((bitCount < 0) || (bitCount > int.MaxValue))
            {
                throw new ArgumentOutOfRangeException("bitCount", bitCount, "Bit count is out of range.");
            }
            return (int)bitCount;
        }

        private static void _CheckNotNull(BitData value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        private static void _CheckRead(int offset, int size, int maxSize = int.MaxValue)
        {
            if ((offset < 0) || (size < 0) || (size > maxSize))
            {
                throw new ArgumentOutOfRangeException(string.Format("Bad offset {0} or size {1}.", offset, size), (Exception)null);
            }
        }

        private void _CheckWrite(int offset, int size)
        {
            if ((offset < 0) || (size < 0) || ((long)offset + size > _bitSize))
            {
                throw new ArgumentOutOfRangeException(string.Format(
                    "Bits {0}..{1} are outside the {2}-bit value.", offset, (long)offset + size - 1, _bitSize), (Exception)null);
            }
        }

        private int _WordCount
        {
            get { return (int)(((long)_bitSize + 63) / 64); }
        }

        private void _Resize(int bitCount)
        {
            int words = (int)(((long)bitCount + 63) / 64);
            if (words > _words.Length)
            {
                Array.Resize(ref _words, Math.Max(words, 2 * _words.Length));
            }
            else
            {
                Array.Clear(_words, words, _words.Length - words);
            }
            _bitSize = bitCount;
            if ((bitCount % 64) != 0)
            {
                _words[words - 1] &= (1UL << (bitCount % 64)) - 1;
            }
        }

        // Reads count (0..64) bits from offset; bits past the end read as zero.
        private ulong _GetBits(int offset, int count)
        {
            if (count == 0)
            {
                return 0;
            }
            int word = offset / 64;
            int shift = offset % 64;
            ulong value = (word < _words.Length) ? (_words[word] >> shift) : 0;
            if ((shift != 0) && (word + 1 < _words.Length))
            {
                value |= _words[word + 1] << (64 - shift);
            }
            return (count == 64) ? value : (value & ((1UL << count) - 1));
        }

        // Writes count (1..64) bits of value at offset; the range must lie inside the value.
        private void _SetBits(int offset, int count, ulong value)
        {
            ulong mask = (count == 64) ? ulong.MaxValue : ((1UL << count) - 1);
            value &= mask;
            int word = offset / 64;
            int shift = offset % 64;
            _words[word] = (_words[word] & ~(mask << shift)) | (value << shift);
            if ((shift != 0) && (shift + count > 64))
            {
                _words[word + 1] = (_words[word + 1] & ~(mask >> (64 - shift))) | (value >> (64 - shift));
            }
        }
    }
}
