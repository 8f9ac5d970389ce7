using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using Example;
using Intel.DAL.Services.CommandsLibrary.Private.DalCommands;
using Simulation;

namespace Tests
{
    /// <summary>
    /// The library started as the example starts it, over a fresh simulated target.
    /// </summary>
    public sealed class Library : IDisposable
    {
        public Library()
        {
            Target = new SimTarget();
            Control = Program.Start(Target, Printed.Add);
            Shell = new CommandShell(Control);
        }

        public SimTarget Target { get; private set; }

        public DalControl Control { get; private set; }

        public CommandShell Shell { get; private set; }

        /// <summary>What the library's events printed.</summary>
        public List<string> Printed { get; } = new List<string>();

        /// <summary>Runs a typed command as the example does.</summary>
        public string Run(string line)
        {
            return Shell.Execute(line);
        }

        /// <summary>Runs a typed command; its output with "\n" line ends.</summary>
        public string RunLines(string line)
        {
            return Run(line).Replace("\r", "");
        }

        /// <summary>
        /// A library whose T0 stands at 0xF000:0x100 (linear 0xF0100), where the code is written.
        /// </summary>
        public static Library WithCode(params byte[] code)
        {
            Library library = new Library();
            library.Target.Memory.Write(0xF0100, code);
            library.Run("control SetRegister T0 eip 0x100");
            return library;
        }

        /// <summary>
        /// Waits up to 5 s for a condition that events on the host's worker thread make true.
        /// </summary>
        public static bool Until(Func<bool> condition)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition() && clock.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(5);
            }
            return condition();
        }

        /// <summary>Stops the library, then the threads a test left running.</summary>
        public void Dispose()
        {
            Control.Terminate();
            Target.Halt(Target.Threads);
        }
    }
}
