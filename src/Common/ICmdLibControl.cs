using System.Collections.Generic;
using Intel.Composite.Interface;
using Intel.DAL.Builders;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary.Common
{
    /// <summary>
    /// What the command sets need from the control they are bound to: the host's services, the
    /// device lists, job execution, registers, state, control variables, waits and warnings.
    /// </summary>
    public interface ICmdLibControl
    {
        /// <summary>The host's service registry.</summary>
        IServiceRegistry ServiceBroker { get; }

        /// <summary>Whether the running command was canceled; the commands that check it clear it when they start and end.</summary>
        bool IsOperationCanceled { get; set; }

        /// <summary>Runs a job on a device and returns its state.</summary>
        IStateNav ExecuteJob(IJob job, Node device);

        /// <summary>Runs a job on devices and returns its state.</summary>
        IStateNav ExecuteJob(IJob job, List<Node> devices);

        /// <summary>Runs a job on devices, once per synchronized debug port, and returns its state.</summary>
        IStateNav ExecuteJobMultiPod(IJob job, List<Node> devices);

        /// <summary>Runs a job on a device.</summary>
        void ExecuteJobNoData(IJob job, Node device);

        /// <summary>Runs a job on devices.</summary>
        void ExecuteJobNoData(IJob job, List<Node> devices);

        /// <summary>Runs a job on devices, once per synchronized debug port.</summary>
        void ExecuteJobNoDataMultiPod(IJob job, List<Node> devices);

        /// <summary>Runs a job on devices through the given job service, waiting for it or not.</summary>
        IExecutionReceipt ExecuteJobPriority(IJobService jobSvc, IJob job, List<Node> devices, bool waitCompletion);

        /// <summary>Gets the threads of the current domain.</summary>
        LNodeThread[] GetThreads();

        /// <summary>Gets the uncores of the current domain.</summary>
        LNodeUncore[] GetUncores();

        /// <summary>Gets the legacy device list.</summary>
        Device[] GetDevices();

        /// <summary>Gets the threads of the active core groups.</summary>
        LNodeThread[] GetGlobalContextThreads();

        /// <summary>Gets the enabled threads of the active core groups.</summary>
        LNodeThread[] GetGlobalContextEnabledThreads();

        /// <summary>Gets the enabled debug ports of the current domain.</summary>
        PNodeDebugPort[] GetDebugPorts();

        /// <summary>Gets a debug port by its number.</summary>
        PNodeDebugPort GetDebugPortForID(int debugPortID);

        /// <summary>Gets the debug port that serves a device.</summary>
        PNodeDebugPort GetDebugPortForDevice(Node device);

        /// <summary>Gets the number of a debug port; -1 when unknown.</summary>
        int GetIDForDebugPort(PNodeDebugPort debugPort);

        /// <summary>Gets the synchronized (sync-trigger) debug ports of a physical domain.</summary>
        List<PNodeDebugPort> GetSyncTriggerDebugPorts(PNodeDomain physDomain);

        /// <summary>Gets the physical device tree.</summary>
        PNodeRoot GetPhysicalDeviceTree();

        /// <summary>Reads a register of a thread.</summary>
        BitData GetRegister(LNodeThread thread, string registerName);

        /// <summary>Writes a register of a thread.</summary>
        void SetRegister(LNodeThread thread, string registerName, BitData value);

        /// <summary>Gets the definition of a register; the Name is empty when there is none.</summary>
        RegisterDefinition GetRegisterDefinition(string registerName);

        /// <summary>Finds a register definition among the given ones; the Name is empty when there is none.</summary>
        RegisterDefinition GetRegisterDefinition(string name, RegisterDefinition[] definitions);

        /// <summary>Gets the address of the instruction a thread executes.</summary>
        TargAddr GetExecutionAddress(LNodeThread thread);

        /// <summary>Reads the state a query names on a device.</summary>
        IStateNav GetStateForQuery(Node device, string stateQuery);

        /// <summary>Formats a state tree, with or without its values.</summary>
        string GetFormattedState(IStateNav root, bool includeValues);

        /// <summary>Formats a state tree, with or without its values and all its descendants.</summary>
        string GetFormattedState(IStateNav root, bool includeValues, bool recurseAllChildren);

        /// <summary>Formats a state tree with its values.</summary>
        string GetFormattedStateWithValues(IStateNav root);

        /// <summary>Packs numbers and bit data into one bit data, each padded to whole bytes.</summary>
        BitData ArrayToBitData(object[] data);

        /// <summary>Packs numbers and bit data into a bit data of bitCount bits.</summary>
        BitData ArrayToBitData(uint bitCount, object[] data);

        /// <summary>Gets the global value of a control variable.</summary>
        string GetControlVariable(string varName);

        /// <summary>Gets the global value of a control variable, formatted for display.</summary>
        string GetControlVariableFormatted(string varName);

        /// <summary>Publishes a warning for the user.</summary>
        void PublishWarning(string msg);

        /// <summary>Gets the reconfiguration timeout in milliseconds.</summary>
        int GetReconfigTimeout();

        /// <summary>Waits up to timeout milliseconds for a reconfiguration to complete.</summary>
        bool WaitForReconfigToComplete(int timeout);

        /// <summary>Waits up to timeout milliseconds for all the given events.</summary>
        bool WaitForEventComplete(EventType eEvent, int timeout);
    }

    /// <summary>
    /// The control's link to the host: the device trees, the legacy device list, and the host's
    /// notifications.
    /// </summary>
    public interface ISupportControl
    {
        /// <summary>Gets the logical device tree (domains, cores, threads, uncores).</summary>
        LNodeRoot GetLogicalDeviceTree();

        /// <summary>Gets the physical device tree (domains, debug ports, chains, TAPs).</summary>
        PNodeRoot GetPhysicalDeviceTree();

        /// <summary>Gets the group device tree (core groups).</summary>
        GNodeRoot GetGroupDeviceTree();

        /// <summary>Adds the legacy devices of a domain to the list.</summary>
        void GetDevices(LNodeDomain domain, List<Device> devices);

        /// <summary>Starts forwarding the host's notifications to the control.</summary>
        void EnableAsyncRCEvents();

        /// <summary>Stops forwarding the host's notifications.</summary>
        void Terminate();
    }
}
