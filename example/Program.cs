using System;

using Intel.Composite.Interface;
using Intel.DAL.Services.CommandsLibrary;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.CommandsLibrary.Private.DalCommands;
using Simulation;

namespace Example
{
    /// <summary>
    /// The start: does the host framework's part over the stand-in host and a simulated target,
    /// then reads typed commands from standard input, one a line.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Builds the registry, loads the module, starts the library and subscribes to its events.
        /// </summary>
        public static DalControl Start(SimTarget target, Action<string> print)
        {
            ServiceRegistry registry = StandInHost.CreateRegistry(target);
            new CommandsLibraryModule(registry).Initialize();
            IServiceCommandsLibrary library = registry.GetService<IServiceCommandsLibrary>();
            DalControl control = (DalControl)library;
            IEventBroker broker = registry.GetService<IEventBroker>();
            broker.GetEventByDiscriminatorInstance<BreakEventTopic, ICmdLibControl>(control).Subscribe(e => print("break event: " + CommandShell.Format(e)));
            broker.GetEventByDiscriminatorInstance<RunControlEventTopic, ICmdLibControl>(control).Subscribe(e => print("run control event: " + CommandShell.Format(e)));
            broker.GetEventByDiscriminatorInstance<MessageEventTopic, ICmdLibControl>(control).Subscribe(e => print("message: " + CommandShell.Format(e)));
            broker.GetEventByDiscriminatorInstance<ErrorEventTopic, ICmdLibControl>(control).Subscribe(e => print("error event: " + CommandShell.Format(e)));
            broker.GetEventByDiscriminatorInstance<ReconfigEventTopic, ICmdLibControl>(control).Subscribe(e => print("reconfig event: " + CommandShell.Format(e)));
            broker.GetEvent<MessageEvent>().Subscribe(message => print("message: " + message));
            library.Initialize();
            return control;
        }

        private static void Main(string[] args)
        {
            DalControl control = Start(new SimTarget(), Console.WriteLine);
            CommandShell shell = new CommandShell(control);
            // Ctrl-C while a command runs cancels it, and the next line is read; between commands it ends the example.
            bool running = false;
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = running;
                if (running)
                {
                    control.CancelOperation();
                }
            };
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                running = true;
                Console.WriteLine(shell.Execute(line));
                running = false;
            }
            control.Terminate();
        }
    }
}
