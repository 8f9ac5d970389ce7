// The simulated target's debug port (not a real probe): pins and the levels the probe reports
// for them (forced pins win), the PMode payload, the transport state, the pod's hook and OBS
// outputs, the power and reset buttons wired to hooks, and the I2C devices on the port.
// Power and reset changes raise HardwareEvent (0 BCLK loss, 1 BCLK restore, 2 power loss,
// 3 power restore, 4 reset), which the host stand-in turns into its notifications.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Intel.DAL.Common.BinaryUtilities;

namespace Simulation
{
    /// <summary>
    /// State of the link between the probe and the host.
    /// </summary>
    public enum SimTransport
    {
        Enabled,
        Disabled,
        Disconnected,
    }

    /// <summary>
    /// An I2C device: bytes and the pointer the next access starts at.
    /// </summary>
    public class SimI2cDevice
    {
        /// <summary>
        /// A device of size bytes, all 0.
        /// </summary>
        public SimI2cDevice(int size)
        {
            Bytes = new byte[size];
        }

        /// <summary>
        /// The device's bytes.
        /// </summary>
        public byte[] Bytes { get; private set; }

        /// <summary>
        /// Index of the byte the next read or write uses.
        /// </summary>
        public int Pointer { get; set; }
    }

    /// <summary>
    /// Pins, hooks, transport and I2C of the simulated debug port.
    /// </summary>
    public partial class SimDebugPort
    {
        /// <summary>Number of pod hook lines.</summary>
        public const int HookCount = 8;

        /// <summary>The hook wired to the target's power button.</summary>
        public const int PowerButtonHook = 0;

        /// <summary>The hook wired to the target's reset button.</summary>
        public const int ResetButtonHook = 1;

        /// <summary>The pins the port reports.</summary>
        public static readonly string[] PinNames = { "PwrGood", "Reset", "PREQ", "PRDY" };

        private static readonly Regex _hookName = new Regex(@"^(DRIVE_HOOK[0-7]|Obs(FN[A-D][01]|Data[A-D][0-3])|SYNC_TRIGGER_(EN|PARTICIPATE))$", RegexOptions.IgnoreCase);

        private readonly Dictionary<string, bool> _forcedPins = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, BitData> _hookOutputs = new Dictionary<string, BitData>(StringComparer.OrdinalIgnoreCase);
        private BitData _pmode = new BitData(8, 0);

        /// <summary>
        /// Raised (outside the target lock) with the event number of a power or reset change.
        /// </summary>
        public event Action<SimDebugPort, int> HardwareEvent;

        /// <summary>
        /// The transport state; scans, hooks and I2C need it Enabled.
        /// </summary>
        public SimTransport Transport { get; set; } = SimTransport.Enabled;

        /// <summary>
        /// I2C devices by 7-bit address; a 256-byte device answers at 0x50.
        /// </summary>
        public Dictionary<int, SimI2cDevice> I2cDevices { get; } = new Dictionary<int, SimI2cDevice>
        {
            { 0x50, new SimI2cDevice(256) },
        };

        /// <summary>
        /// The real level of PwrGood: whether the target has power.
        /// </summary>
        public bool PowerGood
        {
            get { return PinLevel("PwrGood"); }
        }

        /// <summary>
        /// The hook input lines, bit n high unless hook n is driven (the lines are active low).
        /// </summary>
        public BitData HooksIn
        {
            get
            {
                lock (Target.Lock)
                {
                    int driven = Enumerable.Range(0, HookCount).Where(_IsDriven).Sum(hook => 1 << hook);
                    return new BitData(HookCount, ~driven & ((1 << HookCount) - 1));
                }
            }
        }

        /// <summary>
        /// Throws when the transport is not enabled.
        /// </summary>
        public void RequireTransport()
        {
            if (Transport != SimTransport.Enabled)
            {
                throw new InvalidOperationException(String.Format("The transport of debug port {0} is {1}", HardwareID, Transport.ToString().ToLowerInvariant()));
            }
        }

        /// <summary>
        /// The real level of a pin; PRDY is asserted while a powered thread is halted.
        /// </summary>
        public bool PinLevel(string pin)
        {
            string name = _CheckPin(pin);
            lock (Target.Lock)
            {
                bool level;
                if (name == "PRDY")
                {
                    return Pins["PwrGood"] && Target.Threads.Any(t => t.Halted);
                }
                return Pins.TryGetValue(name, out level) && level;
            }
        }

        /// <summary>
        /// The level a pin is forced to; null when it is not forced.
        /// </summary>
        public bool? ForcedLevel(string pin)
        {
            string name = _CheckPin(pin);
            lock (Target.Lock)
            {
                bool level;
                return _forcedPins.TryGetValue(name, out level) ? level : (bool?)null;
            }
        }

        /// <summary>
        /// The level the probe reports: the forced level, else the real one.
        /// </summary>
        public bool ReportedLevel(string pin)
        {
            return ForcedLevel(pin) ?? PinLevel(pin);
        }

        /// <summary>
        /// Forces the reported level of a pin; its changes raise no events while forced.
        /// </summary>
        public void ForcePin(string pin, bool asserted)
        {
            string name = _CheckPin(pin);
            lock (Target.Lock)
            {
                _forcedPins[name] = asserted;
            }
        }

        /// <summary>
        /// Stops forcing a pin; false when it was not forced.
        /// </summary>
        public bool ReleaseForcedPin(string pin)
        {
            string name = _CheckPin(pin);
            lock (Target.Lock)
            {
                return _forcedPins.Remove(name);
            }
        }

        /// <summary>
        /// A pin payload: "PMode" is the power state latched at the last power change (0 on, 5 off).
        /// </summary>
        public BitData PinPayload(string name)
        {
            if (!String.Equals(name, "PMode", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(String.Format("Debug port {0} has no payload for pin '{1}'", HardwareID, name));
            }
            lock (Target.Lock)
            {
                return _pmode.Copy(0, _pmode.BitSize);
            }
        }

        /// <summary>
        /// The value last written to a hook or OBS output; null when never written.
        /// </summary>
        public BitData HookOutput(string name)
        {
            lock (Target.Lock)
            {
                BitData value;
                return _hookOutputs.TryGetValue(name, out value) ? value.Copy(0, value.BitSize) : null;
            }
        }

        /// <summary>
        /// Drives a pod output: DRIVE_HOOKn (bit 0 set pulls hook line n low; pressing the power
        /// button hook turns the power off when on and on when off; releasing the reset button hook
        /// resets the target), an OBS pin (ObsFNA0 ... ObsDataD3) or a sync-trigger output.
        /// </summary>
        public void WriteHook(string name, BitData value)
        {
            if (name == null || !_hookName.IsMatch(name))
            {
                throw new ArgumentException(String.Format("Debug port {0} has no hook output '{1}'", HardwareID, name));
            }
            bool drive = value != null && value.BitSize > 0 && value.IsBitOn(0);
            int hook = -1;
            bool pressed = false;
            bool released = false;
            lock (Target.Lock)
            {
                RequireTransport();
                if (name.StartsWith("DRIVE_HOOK", StringComparison.OrdinalIgnoreCase))
                {
                    hook = name[name.Length - 1] - '0';
                    bool wasDriven = _IsDriven(hook);
                    pressed = drive && !wasDriven;
                    released = !drive && wasDriven;
                }
                _hookOutputs[name] = value == null ? new BitData(1) : value.Copy(0, value.BitSize);
            }
            if (hook == PowerButtonHook && pressed)
            {
                if (PowerGood)
                {
                    PowerOff();
                }
                else
                {
                    PowerOn();
                }
            }
            else if (hook == ResetButtonHook && (pressed || released))
            {
                _SetReset(pressed);
            }
        }

        /// <summary>
        /// The target loses power (event 2).
        /// </summary>
        public void PowerOff()
        {
            bool changed;
            lock (Target.Lock)
            {
                changed = Pins["PwrGood"];
                Pins["PwrGood"] = false;
                _pmode = new BitData(8, 5);
            }
            if (changed)
            {
                _Raise(2, "PwrGood");
            }
        }

        /// <summary>
        /// The target gets power (event 3): TAPs and threads start from reset, the threads running
        /// unless an armed reset break stops them.
        /// </summary>
        public void PowerOn()
        {
            bool changed;
            lock (Target.Lock)
            {
                changed = !Pins["PwrGood"];
                Pins["PwrGood"] = true;
                _pmode = new BitData(8, 0);
                if (changed)
                {
                    Target.Taps.ForEach(t => t.Reset());
                    Target.ResetThreads();
                }
            }
            if (changed)
            {
                _Raise(3, "PwrGood");
            }
        }

        /// <summary>
        /// Asserts and releases the reset pin: the threads restart from their reset state (event 4).
        /// </summary>
        public void PulseReset()
        {
            _SetReset(true);
            _SetReset(false);
        }

        /// <summary>
        /// Writes bytes to the I2C device at a 7-bit address: the first byte sets the pointer, the
        /// others are stored from there on.
        /// </summary>
        public void I2cWrite(int address, byte[] data)
        {
            lock (Target.Lock)
            {
                SimI2cDevice device = _I2cDevice(address);
                for (int i = 0; i < data.Length; i++)
                {
                    if (i == 0)
                    {
                        device.Pointer = data[0] % device.Bytes.Length;
                    }
                    else
                    {
                        device.Bytes[device.Pointer] = data[i];
                        device.Pointer = (device.Pointer + 1) % device.Bytes.Length;
                    }
                }
            }
        }

        /// <summary>
        /// Reads bytes from the I2C device at a 7-bit address, from its pointer on.
        /// </summary>
        public byte[] I2cRead(int address, int count)
        {
            lock (Target.Lock)
            {
                SimI2cDevice device = _I2cDevice(address);
                byte[] data = new byte[count];
                for (int i = 0; i < count; i++)
                {
                    data[i] = device.Bytes[device.Pointer];
                    device.Pointer = (device.Pointer + 1) % device.Bytes.Length;
                }
                return data;
            }
        }

        // Whether hook line n is pulled low: bit 0 of the value last written to DRIVE_HOOKn.
        private bool _IsDriven(int hook)
        {
            BitData value;
            return _hookOutputs.TryGetValue("DRIVE_HOOK" + hook, out value) && value.BitSize > 0 && value.IsBitOn(0);
        }

        private SimI2cDevice _I2cDevice(int address)
        {
            RequireTransport();
            SimI2cDevice device;
            if (!I2cDevices.TryGetValue(address, out device))
            {
                throw new InvalidOperationException(String.Format("No I2C device acknowledged address 0x{0:x2} on debug port {1}", address, HardwareID));
            }
            return device;
        }

        private void _SetReset(bool asserted)
        {
            bool reset;
            lock (Target.Lock)
            {
                reset = PinLevel("Reset") && !asserted;
                Pins["Reset"] = asserted;
                if (reset)
                {
                    Target.ResetThreads();
                }
            }
            if (reset)
            {
                _Raise(4, "Reset");
            }
        }

        private void _Raise(int hardwareEvent, string pin)
        {
            Action<SimDebugPort, int> handler = HardwareEvent;
            if (handler != null && ForcedLevel(pin) == null)
            {
                handler(this, hardwareEvent);
            }
        }

        private static string _CheckPin(string pin)
        {
            string name = PinNames.FirstOrDefault(p => String.Equals(p, pin, StringComparison.OrdinalIgnoreCase));
            if (name == null)
            {
                throw new ArgumentException(String.Format("Unknown pin '{0}'; the pins are {1}", pin, String.Join(", ", PinNames)));
            }
            return name;
        }
    }
}
