// Stand-in for the host framework's JTAG builder; it is not the real host. Each call records a
// serializable operation; when the job runs, the operation scans the simulated chain of the node's
// debug port: Shift and its variants act on the node's TAP (the other TAPs in BYPASS), RawShift
// on every TAP in chain order. Captured bits go to the result nodes "IR" or "DR" and to the
// value of the result root, in operation order.
using System;

using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.TargetTopology;
using Simulation;

namespace Intel.DAL.Builders.Jtag
{
    /// <summary>
    /// How a recorded shift treats the chain.
    /// </summary>
    public enum EJtagShiftKind
    {
        /// <summary>The node's TAP, the others in BYPASS.</summary>
        Device,
        /// <summary>Every TAP of the chain.</summary>
        Raw,
        /// <summary>The node's TAP; the register length is found first.</summary>
        Auto,
        /// <summary>The node's TAP; the masked bits are replaced, the others put back.</summary>
        Replace,
        /// <summary>The node's TAP; the register must give back what was written.</summary>
        Verify,
    }

    /// <summary>
    /// The stand-in JTAG builder.
    /// </summary>
    public class BuilderJtag : BuilderBase, IBuilderJtag
    {
        /// <summary>
        /// A builder recording into a procedure.
        /// </summary>
        public BuilderJtag(Procedure procedure) : base(procedure)
        {
        }

        /// <inheritdoc/>
        public void GoToState(EJtagState jtagState, int clocks, EWait wait)
        {
            Add(new JtagGoToStateOperation(jtagState));
        }

        /// <inheritdoc/>
        public void RawShift(EJtagState jtagState, uint bitCount, BitData writeData, bool readData)
        {
            Add(new JtagShiftOperation(EJtagShiftKind.Raw, jtagState, bitCount, writeData, null, readData));
        }

        /// <inheritdoc/>
        public void Shift(EJtagState jtagState, uint bitCount, BitData writeData, bool readData)
        {
            Add(new JtagShiftOperation(EJtagShiftKind.Device, jtagState, bitCount, writeData, null, readData));
        }

        /// <inheritdoc/>
        public void ShiftAuto(EJtagState jtagState, BitData writeData, bool readData)
        {
            Add(new JtagShiftOperation(EJtagShiftKind.Auto, jtagState, 0, writeData, null, readData));
        }

        /// <inheritdoc/>
        public void ShiftReplace(EJtagState jtagState, uint bitCount, BitData writeData, BitData maskData, bool readData)
        {
            Add(new JtagShiftOperation(EJtagShiftKind.Replace, jtagState, bitCount, writeData, maskData, readData));
        }

        /// <inheritdoc/>
        public void ShiftVerify(EJtagState jtagState, uint bitCount, BitData writeData, bool readData)
        {
            Add(new JtagShiftOperation(EJtagShiftKind.Verify, jtagState, bitCount, writeData, null, readData));
        }
    }

    /// <summary>
    /// Moves the TAP controllers of the node's chain to a state (RESET: test-logic reset); the
    /// simulated chain needs no extra clocks or waits there.
    /// </summary>
    [Serializable]
    public class JtagGoToStateOperation : Operation
    {
        private readonly EJtagState _state;

        /// <summary>
        /// Records a state change.
        /// </summary>
        public JtagGoToStateOperation(EJtagState state)
        {
            _state = state;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            SimDebugPort port = JtagShiftOperation.Port(context);
            JtagShiftOperation.Sim(() => port.Target.GoToJtagState(_state.ToString()));
        }
    }

    /// <summary>
    /// A shift of the instruction (ShiftIR) or data (ShiftDR) registers.
    /// </summary>
    [Serializable]
    public class JtagShiftOperation : Operation
    {
        private const int _maxAutoBits = 0x8000;

        private readonly EJtagShiftKind _kind;
        private readonly EJtagState _state;
        private readonly uint _bitCount;
        private readonly BitData _data;
        private readonly BitData _mask;
        private readonly bool _read;

        /// <summary>
        /// Records a shift of bitCount bits (write data null: zeros; cut or zero-extended to bitCount).
        /// </summary>
        public JtagShiftOperation(EJtagShiftKind kind, EJtagState state, uint bitCount, BitData data, BitData mask, bool read)
        {
            _kind = kind;
            _state = state;
            _bitCount = bitCount;
            _data = data == null ? null : data.Copy(0, data.BitSize);
            _mask = mask == null ? null : mask.Copy(0, mask.BitSize);
            _read = read;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            bool ir = _state == EJtagState.ShiftIR;
            if (!ir && _state != EJtagState.ShiftDR)
            {
                throw new BuilderException(String.Format("A shift needs the state ShiftIR or ShiftDR, not {0}", _state));
            }
            SimDebugPort port = Port(context);
            context.Node.Topology.CheckScanPower(TargetTopologyService.FindDebugPort(context.Node));
            SimTarget target = port.Target;
            BitData captured;
            if (_kind == EJtagShiftKind.Raw)
            {
                captured = Sim(() => target.RawShift(ir, _Sized(_data, (int)_bitCount)));
            }
            else
            {
                PNodeTap tap = TargetTopologyService.FindTap(context.Node);
                if (tap == null)
                {
                    throw new BuilderException(String.Format("'{0}' has no TAP", context.Node.Name));
                }
                captured = Sim(() => _ShiftTap(target, tap, ir));
            }
            if (_read)
            {
                _AddCapture(context, ir ? "IR" : "DR", captured);
            }
        }

        /// <summary>
        /// The simulated debug port of the job's node.
        /// </summary>
        internal static SimDebugPort Port(OperationContext context)
        {
            PNodeDebugPort port = TargetTopologyService.FindDebugPort(context.Node);
            if (port == null)
            {
                throw new BuilderException(String.Format("'{0}' reaches no debug port", context.Node.Name));
            }
            return port.SimDebugPort;
        }

        /// <summary>
        /// Runs a call on the simulated target, turning its refusals into builder exceptions.
        /// </summary>
        internal static T Sim<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (ArgumentException e)
            {
                throw new BuilderException(e.Message);
            }
            catch (InvalidOperationException e)
            {
                throw new BuilderException(e.Message);
            }
        }

        /// <summary>
        /// Runs a call on the simulated target, turning its refusals into builder exceptions.
        /// </summary>
        internal static void Sim(Action call)
        {
            Sim(() =>
            {
                call();
                return true;
            });
        }

        private BitData _ShiftTap(SimTarget target, PNodeTap tap, bool ir)
        {
            Func<BitData, BitData> shift = data => ir ? target.ShiftIr(tap.SimTap, data) : target.ShiftDr(tap.SimTap, data);
            int bits = (int)_bitCount;
            if (_kind == EJtagShiftKind.Auto)
            {
                ETdiTdoContinuity continuity;
                BitData contents = ir ? new BitData((int)tap.IrLength) : TargetTopologyService.MeasureDr(target, tap.SimTap, _maxAutoBits, out continuity);
                if (contents == null)
                {
                    throw new BuilderException(String.Format("No data register length found on '{0}' within {1} bits", tap.Name, _maxAutoBits));
                }
                bits = contents.BitSize;
            }
            BitData written = _Sized(_data, bits);
            BitData captured = shift(written);
            if (_kind == EJtagShiftKind.Replace)
            {
                BitData mask = _Sized(_mask, bits);
                BitData merged = new BitData(bits);
                for (int i = 0; i < bits; i++)
                {
                    merged.SetBit(i, (mask.IsBitOn(i) ? written : captured).IsBitOn(i) ? 1 : 0);
                }
                shift(merged);
            }
            else if (_kind == EJtagShiftKind.Verify)
            {
                BitData readBack = shift(written);
                if (!readBack.Equals(written))
                {
                    throw new BuilderException(String.Format("Scan verify failed on '{0}': wrote {1}, read back {2}", tap.Name, written.ToHex(), readBack.ToHex()));
                }
            }
            return captured;
        }

        private static BitData _Sized(BitData data, int bits)
        {
            return data == null ? new BitData(bits) : new BitData(bits, data);
        }

        // Appends the captured bits to the result node of the register and to the root's value.
        private static void _AddCapture(OperationContext context, string register, BitData captured)
        {
            StateTreeNode node = context.Result.Child(register);
            if (node == null)
            {
                context.Add(register, captured.Copy(0, captured.BitSize));
            }
            else
            {
                ((BitData)node.Value).Append(captured);
            }
            BitData all = context.Result.Value as BitData;
            if (all == null)
            {
                context.Result.Value = captured.Copy(0, captured.BitSize);
            }
            else
            {
                all.Append(captured);
            }
        }
    }
}
