// Stand-in for the host framework's probe-register builder: instructions run in probe mode through
// the probe instruction register (PIR), results read from the probe data register (PDR). It is not
// the real host: ProbeMode interprets the few instruction forms on the simulated thread.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

using Intel.DAL.Common.BinaryUtilities;
using Simulation;

namespace Intel.DAL.Builders.ProbeReg
{
    /// <summary>
    /// Runs probe-mode instructions on a halted simulated thread: "mov reg, imm|reg", "cpuid"
    /// and "rdmsr". rdmsr of the probe's pseudo-MSR 0x71 hands edx:eax to the PDR; any other
    /// MSR address reads that MSR into edx:eax. All run on the thread's probe scratch registers.
    /// </summary>
    public static class ProbeMode
    {
        /// <summary>
        /// The pseudo-MSR whose rdmsr moves edx:eax into the probe data register.
        /// </summary>
        public const uint PdrMsr = 0x71;

        private static readonly Regex _mov = new Regex(@"^mov\s+(\w+)\s*,\s*(\w+)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Runs one instruction; an unknown one throws.
        /// </summary>
        public static void Execute(SimThread thread, string instruction)
        {
            thread.AssertProbeModeAccess();
            Dictionary<string, uint> r = thread.ProbeScratch;
            string text = (instruction ?? "").Trim();
            Match mov = _mov.Match(text);
            if (mov.Success && r.ContainsKey(mov.Groups[1].Value))
            {
                r[mov.Groups[1].Value] = _Operand(r, mov.Groups[2].Value, text);
            }
            else if (String.Equals(text, "cpuid", StringComparison.OrdinalIgnoreCase))
            {
                uint[] result = thread.Cpuid(r["eax"], r["ecx"]);
                r["eax"] = result[0];
                r["ebx"] = result[1];
                r["ecx"] = result[2];
                r["edx"] = result[3];
            }
            else if (String.Equals(text, "rdmsr", StringComparison.OrdinalIgnoreCase))
            {
                if (r["ecx"] == PdrMsr)
                {
                    thread.Pdr = new BitData(64, ((ulong)r["edx"] << 32) | r["eax"]);
                    return;
                }
                ulong value = thread.ReadMsr(r["ecx"]);
                r["eax"] = (uint)value;
                r["edx"] = (uint)(value >> 32);
            }
            else
            {
                throw new BuilderException(String.Format("Unsupported probe-mode instruction '{0}'", instruction));
            }
        }

        private static uint _Operand(Dictionary<string, uint> registers, string operand, string instruction)
        {
            uint value;
            if (registers.TryGetValue(operand, out value))
            {
                return value;
            }
            bool hex = operand.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
            if (UInt32.TryParse(hex ? operand.Substring(2) : operand, hex ? NumberStyles.HexNumber : NumberStyles.None, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            throw new BuilderException(String.Format("Bad operand '{0}' in '{1}'", operand, instruction));
        }
    }

    /// <summary>
    /// Records probe-register accesses.
    /// </summary>
    public class BuilderProbeReg : BuilderBase, IBuilderProbeReg
    {
        /// <summary>
        /// A builder recording into a procedure.
        /// </summary>
        public BuilderProbeReg(Procedure procedure) : base(procedure)
        {
        }

        /// <inheritdoc/>
        public void ReadPDR()
        {
            Add(new ProbeRegOperation(null, null, false));
        }

        /// <inheritdoc/>
        public void SubmitPIR()
        {
            Add(new ProbeRegOperation(null, null, true));
        }

        /// <inheritdoc/>
        public void SubmitPIRs(List<string> probeRegInstructions)
        {
            Add(new ProbeRegOperation(null, new List<string>(probeRegInstructions), true));
        }

        /// <inheritdoc/>
        public void WritePIR(string instruction)
        {
            Add(new ProbeRegOperation(instruction, null, false));
        }
    }

    /// <summary>
    /// One probe-register access: write the PIR, submit the PIR (or a list of instructions), or
    /// (none of them) read the PDR into "PDR".
    /// </summary>
    [Serializable]
    public class ProbeRegOperation : Operation
    {
        private readonly string _write;
        private readonly List<string> _instructions;
        private readonly bool _submit;

        /// <summary>Records an access.</summary>
        public ProbeRegOperation(string write, List<string> instructions, bool submit)
        {
            _write = write;
            _instructions = instructions;
            _submit = submit;
        }

        /// <inheritdoc/>
        public override void Run(OperationContext context)
        {
            SimThread thread = context.RequireThread();
            lock (context.Target.Lock)
            {
                thread.AssertProbeModeAccess();
                if (_write != null)
                {
                    thread.Pir = _write;
                }
                else if (_submit)
                {
                    foreach (string instruction in _instructions ?? new List<string> { thread.Pir })
                    {
                        ProbeMode.Execute(thread, instruction);
                    }
                }
                else
                {
                    context.Add("PDR", new BitData(64, thread.Pdr));
                }
            }
        }
    }
}
