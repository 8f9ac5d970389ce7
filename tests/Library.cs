using System;
using System.Collections.Generic;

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

        public void Dispose()
        {
            Control.Terminate();
        }
    }
}
