// The simulated target's JTAG logic (not a real target): each TAP has an instruction register
// that captures ...01, an IDCODE register (unless it is bypass-only), BYPASS and a data register
// per defined instruction; a shift gives back the bits captured and keeps the bits shifted in.
// The chain methods shift one TAP (the others in BYPASS) or every TAP in chain order; each shift
// takes the time its TCK clocks take at the debug port's TCK rate.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using Intel.DAL.Common.BinaryUtilities;

namespace Simulation
{
    /// <summary>
    /// The JTAG registers of a simulated TAP.
    /// </summary>
    public partial class SimTap
    {
        /// <summary>
        /// The instruction that selects the IDCODE register; BYPASS is all ones.
        /// </summary>
        public const uint IdcodeInstruction = 0x02;

        // Data registers by instruction (their lengths are the TAP's design); contents persist.
        private readonly Dictionary<ulong, BitData> _dataRegisters = new Dictionary<ulong, BitData>
        {
            { 0x10, new BitData(16) },
            { 0x11, new BitData(40) },
        };

        // Null while the TAP holds its reset instruction.
        private BitData _instruction;

        /// <summary>
        /// The instruction in effect: IDCODE after a test-logic reset, BYPASS for a bypass-only TAP.
        /// </summary>
        public ulong Instruction
        {
            get
            {
                lock (Target.Lock)
                {
                    return _instruction == null ? _ResetInstruction() : _instruction.Extract64(0, Math.Min(64, IrLength));
                }
            }
        }

        /// <summary>
        /// Test-logic reset: the instruction register goes back to IDCODE (BYPASS without one).
        /// </summary>
        public void Reset()
        {
            lock (Target.Lock)
            {
                _instruction = null;
            }
        }

        /// <summary>
        /// Loads BYPASS into the instruction register.
        /// </summary>
        public void SelectBypass()
        {
            lock (Target.Lock)
            {
                _instruction = ~new BitData(IrLength);
            }
        }

        /// <summary>
        /// Shifts bits through a register that captured the given value: the result is the bits that
        /// come out (the captured ones first, then the shifted-in ones); kept is what stays inside.
        /// </summary>
        public static BitData SerialShift(BitData captured, BitData data, out BitData kept)
        {
            BitData stream = captured.Copy(0, captured.BitSize);
            stream.Append(data);
            kept = stream.Copy(data.BitSize, captured.BitSize);
            return stream.Copy(0, data.BitSize);
        }

        internal BitData CaptureIr()
        {
            return new BitData(IrLength, 1UL);
        }

        internal void UpdateIr(BitData kept)
        {
            _instruction = kept;
        }

        internal BitData CaptureDr()
        {
            bool writable;
            BitData register = _CaptureDr(out writable);
            return register.Copy(0, register.BitSize);
        }

        internal void UpdateDr(BitData kept)
        {
            bool writable;
            BitData register = _CaptureDr(out writable);
            if (writable)
            {
                register.Write(kept, 0, register.BitSize);
            }
        }

        // The selected register itself for a data register, a fresh capture value otherwise.
        private BitData _CaptureDr(out bool writable)
        {
            ulong instruction = Instruction;
            writable = false;
            if (instruction == IdcodeInstruction && IdCode.HasValue)
            {
                return new BitData(32, IdCode.Value);
            }
            BitData register;
            if (!_IsBypass(instruction) && _dataRegisters.TryGetValue(instruction, out register))
            {
                writable = true;
                return register;
            }
            return new BitData(1);
        }

        private ulong _ResetInstruction()
        {
            return IdCode.HasValue ? IdcodeInstruction : _AllOnes(IrLength);
        }

        private bool _IsBypass(ulong instruction)
        {
            return instruction == _AllOnes(Math.Min(64, IrLength));
        }

        private static ulong _AllOnes(int bits)
        {
            return bits >= 64 ? ulong.MaxValue : (1UL << bits) - 1;
        }
    }

    /// <summary>
    /// The JTAG chain of the simulated platform (its TAPs in chain order, position 0 nearest TDI).
    /// </summary>
    public partial class SimTarget
    {
        /// <summary>
        /// Moves the TAP controllers of the chain to a state; "RESET" is a test-logic reset.
        /// </summary>
        public void GoToJtagState(string state)
        {
            lock (Lock)
            {
                DebugPort.RequireTransport();
                if (String.Equals(state, "RESET", StringComparison.OrdinalIgnoreCase))
                {
                    Taps.ForEach(t => t.Reset());
                }
            }
        }

        /// <summary>
        /// Shifts the instruction register of one TAP; the other TAPs are loaded with BYPASS.
        /// </summary>
        public BitData ShiftIr(SimTap tap, BitData data)
        {
            return _Scan(data, Taps.Where(t => t != tap).Sum(t => t.IrLength), () =>
            {
                BitData kept;
                BitData captured = SimTap.SerialShift(tap.CaptureIr(), data, out kept);
                tap.UpdateIr(kept);
                Taps.Where(t => t != tap).ToList().ForEach(t => t.SelectBypass());
                return captured;
            });
        }

        /// <summary>
        /// Shifts the data register one TAP selects; the other TAPs sit in BYPASS.
        /// </summary>
        public BitData ShiftDr(SimTap tap, BitData data)
        {
            return _Scan(data, Taps.Count - 1, () =>
            {
                BitData kept;
                BitData captured = SimTap.SerialShift(tap.CaptureDr(), data, out kept);
                tap.UpdateDr(kept);
                return captured;
            });
        }

        /// <summary>
        /// Shifts bits through the instruction (ir) or data registers of every TAP, TDI to TDO.
        /// </summary>
        public BitData RawShift(bool ir, BitData data)
        {
            return _Scan(data, 0, () =>
            {
                // The TAP nearest TDO (the last one) gives its bits first.
                List<SimTap> tdoFirst = Enumerable.Reverse(Taps).ToList();
                List<BitData> parts = tdoFirst.Select(t => ir ? t.CaptureIr() : t.CaptureDr()).ToList();
                BitData captured = new BitData();
                parts.ForEach(p => captured.Append(p));
                BitData kept;
                BitData result = SimTap.SerialShift(captured, data, out kept);
                int offset = 0;
                for (int i = 0; i < tdoFirst.Count; i++)
                {
                    BitData part = kept.Copy(offset, parts[i].BitSize);
                    if (ir)
                    {
                        tdoFirst[i].UpdateIr(part);
                    }
                    else
                    {
                        tdoFirst[i].UpdateDr(part);
                    }
                    offset += parts[i].BitSize;
                }
                return result;
            });
        }

        // Runs a shift under the target lock: a refused transport throws; the shift clocks the
        // data, the bypass bits of the other TAPs and 5 state moves; a target without power
        // shifts nothing (TDO reads high).
        private BitData _Scan(BitData data, int bypassBits, Func<BitData> shift)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            lock (Lock)
            {
                DebugPort.RequireTransport();
                DebugPort.Clock(data.BitSize + bypassBits + 5);
                return DebugPort.PowerGood ? shift() : ~new BitData(data.BitSize);
            }
        }
    }

    public partial class SimDebugPort
    {
        /// <summary>
        /// TCK frequency in Hz.
        /// </summary>
        public double TclkRate { get; set; } = 10000000.0;

        /// <summary>
        /// Spends the time a number of TCK clocks take (sleeping while more than 2 ms are left).
        /// </summary>
        public void Clock(long clocks)
        {
            long end = Stopwatch.GetTimestamp() + (long)(clocks * Stopwatch.Frequency / TclkRate);
            for (long left = end - Stopwatch.GetTimestamp(); left > 0; left = end - Stopwatch.GetTimestamp())
            {
                if (left > Stopwatch.Frequency / 500)
                {
                    Thread.Sleep(1);
                }
                else
                {
                    Thread.SpinWait(10);
                }
            }
        }
    }
}
