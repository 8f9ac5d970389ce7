using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;

using Intel.DAL.Builders;
using Intel.DAL.Services.TargetTopology;
using Intel.Composite.Interface;
using Intel.DAL.ServiceUtils.Private;
using Intel.DAL.Services.Job;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.IState;

using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.CommandsLibrary.Dal;
using Intel.DAL.Services.CommandsLibrary.Private.DalAccess;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    /// <summary>
    /// The entry point of all exposed commands in DAL lib
    /// </summary>
    public class DalPerfDiagCommands : MarshalByRefObject, IPerfDiagCommands
    {
        /// <summary>
        /// Holds the CommandsLibrary service control data.
        /// It makes information obtained from the entire system\environment, such as SBA content and
        /// Sdtap memebers available to to all Commands Library packages
        /// </summary>
        protected static ICmdLibControl _control = null;

        // utilization theshold
        private const float c_cpuUtilizationThreshold = 5.0f; //utilization in percentage
        private const float c_freeMemoryThreshold = 500.0f; //free memory in MB
        private const float c_diskUtilizationThreshold = 5.0f; //utilization in percentage
        private const float c_totalMemoryThreshold = 4000.0f; //total memory in MB

        // minimal timing thresholds
        private const double c_minCpuClockSpeed = 2.5; // in GHz
        private const int c_minLogicalProcessors = 4;
        private const double c_minMinScanWriteLatency = 1.35e-3; // in seconds
        private const double c_minMinScanReadLatency = 1.65e-3; // in seconds
        private const double c_minJtagTckRate = 4; // in MHz

        // delegate function to run
        private delegate List<PerfResult> RunPerfGroup();

        // groups of functions to run
        private RunPerfGroup[] m_PerformanceGroupsToRun = new RunPerfGroup[]
        {
            _GetDalInfo,
            _GetHostInfo,
            _GetMemoryPerformance,
            _GetJtagPerfResults,
        };

        /// <summary>
        /// C'tor for performance commands
        /// </summary>
        public DalPerfDiagCommands(ICmdLibControl control)
        {
            // This must be set before a JTAG group runs, because that group reads the service
            // broker from it.
            _control = control;
        }

        /// <summary>
        /// Wait for the target\host to settle after heavy activity
        /// before running performance measurement bechmarks
        /// </summary>
        static private void _PerformanceTestHeader()
        {
            // run performance scanning is usually performed after massive memory activity (e.g. memory dump)
            // recycle memory and wait for finalizers
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // request performance and initialize enough time for comparison of deltas
            PerformanceCounter stPerf = null;
            PerformanceCounter dkPerf = null;
            PerformanceCounter avfPerf = null;
            try
            {
                try
                {
                    // get system CPU usage
                    stPerf = new PerformanceCounter();
                    stPerf.CategoryName = "Processor";
                    stPerf.CounterName = "% Processor Time";
                    stPerf.InstanceName = "_Total";
                }
                catch (Exception)
                {
                    stPerf = null;
                }

                // get system Free Memory
                try
                {
                    avfPerf = new PerformanceCounter("Memory", "Available MBytes");
                }
                catch (Exception)
                {
                    try // Mono alternative
                    {
                        avfPerf = new PerformanceCounter("Mono Memory", "Total Physical Memory");
                    }
                    catch (Exception)
                    {
                        avfPerf = null;
                    }
                }

                // get system Disk usage
                try
                {
                    dkPerf = new PerformanceCounter();
                    dkPerf.CategoryName = "PhysicalDisk";
                    dkPerf.CounterName = "% Disk Time";
                    dkPerf.InstanceName = "_Total";
                }
                catch (Exception)
                {
                    dkPerf = null;
                }

                // init values
                if (null != stPerf)
                {
                    // Rate counters such as processor and disk time need two samples, and the
                    // first call only sets the baseline. The memory counter is a plain value and
                    // needs no priming.
                    stPerf.NextValue();
                }

                if (null != dkPerf)
                {
                    dkPerf.NextValue();
                }

                // wait a little - result will also be bad if CPU spikes briefly during first second
                Thread.Sleep(200);

                // get initial usage values
                float utPercent = float.MinValue;
                if ( null != stPerf )
                    utPercent = stPerf.NextValue();
                float fmMB = float.MaxValue;
                if ( null != avfPerf )
                    fmMB = avfPerf.NextValue();
                float dkPercent = float.MaxValue;
                if ( null != dkPerf )
                    dkPercent= dkPerf.NextValue();

                // wait for usage to die down (for max of 5 seconds - we want a final reading)
                int dkMaxWaitSecs = 5;
                while (((utPercent > c_cpuUtilizationThreshold) && (null != stPerf))
                    || ((fmMB < c_freeMemoryThreshold) && (null != avfPerf))
                    || (dkPercent > c_diskUtilizationThreshold) && (null != dkPerf))
                {
                    // Post-decrement allows five one-second sleeps; the sixth check breaks out, so
                    // the wait is capped at about 5.2 seconds including the 200 ms pause above.
                    if (dkMaxWaitSecs-- <= 0)
                    {
                        break;
                    }
                    Thread.Sleep(1000);

                    if ( null != stPerf )
                        utPercent = stPerf.NextValue();
                    if ( null != avfPerf )
                        fmMB = avfPerf.NextValue();
                    if ( null != dkPerf )
                        dkPercent = dkPerf.NextValue();
                }

                if ((utPercent > c_cpuUtilizationThreshold) && (null != stPerf))
                    System.Console.WriteLine("\t***Warning***: current CPU utilzation is at {0}%", utPercent);

                if ((fmMB < c_freeMemoryThreshold) && (null != avfPerf))
                    System.Console.WriteLine("\t***Warning***: free memory is at {0}MB", fmMB);

                if ((dkPercent > c_diskUtilizationThreshold) && (null != dkPerf))
                    System.Console.WriteLine("\t***Warning***: current disk utilization is at {0}%", dkPercent);

            }
            finally
            {
                if (null != stPerf)
                    stPerf.Dispose();
                if (null != dkPerf)
                    dkPerf.Dispose();
                if (null != avfPerf)
                    avfPerf.Dispose();
            }
        }


        /// <summary>
        /// Utility method to print double value with metricized scale using targetted string
        /// </summary>
        /// <param name="r8Value"> Target double value</param>
        /// <param name="strUnit"> Unit for double value</param>
        /// <returns> string presentation with metricized scale</returns>
        static private string _StringValueWithDecimalScale(double r8Value, string strUnit)
        {
            const string doFormatSpec = "g3";

            // Zero is handled first so it prints plainly and never falls through to the nano
            // branch. Values from 0.1 up to 1000 print unscaled; for example, 4e6 becomes "4MHz"
            // and 0.00135 becomes "1.35ms".
            return (0.0 == r8Value)     ? r8Value.ToString()
                   : (Math.Abs(r8Value) >= 1e9  ? (r8Value / 1e9).ToString(doFormatSpec) + 'G' : // gigabytes
                      Math.Abs(r8Value) >= 1e6  ? (r8Value / 1e6).ToString(doFormatSpec) + 'M' : // megabytes
                      Math.Abs(r8Value) >= 1e3  ? (r8Value / 1e3).ToString(doFormatSpec) + 'k' : // kilobytes
                      Math.Abs(r8Value) >= 1e-1 ? (r8Value).ToString(doFormatSpec) : // just bytes
                      Math.Abs(r8Value) >= 1e-3 ? (r8Value / 1e-3).ToString(doFormatSpec) + 'm' : // milli
                      Math.Abs(r8Value) >= 1e-6 ? (r8Value / 1e-6).ToString(doFormatSpec) + 'u' : // micro
                      (Math.Abs(r8Value) / 1e-9).ToString(doFormatSpec) + 'n')                    // nano
                                                  + strUnit; // just bytes
        }

        /// <summary>
        /// Utility method to print double value with metricized scale using targetted string and decimal based scale
        /// </summary>
        /// <param name="r8Value"> Target double value</param>
        /// <param name="strUnit"> Unit for double value</param>
        /// <returns> string presentation with metricized scale</returns>
        static private string _StringValueWithByteScale(double r8Value, string strUnit)
        {
            const string doFormatSpec = "g3";
            // The thresholds are decimal but the divisors are binary. For example, 2,000,000
            // passes the 1e6 test and prints as 2,000,000 / 1048576 = "1.91M".
            return (Math.Abs(r8Value) >= 1e12
                ? (r8Value / 1099511627776).ToString(doFormatSpec) + 'T' : // terabytes
                Math.Abs(r8Value) >= 1e9
                ? (r8Value / 1073741824).ToString(doFormatSpec) + 'G' : // gigabytes
                Math.Abs(r8Value) >= 1e6
                ? (r8Value / 1048576).ToString(doFormatSpec) + 'M' : // megabytes
                Math.Abs(r8Value) >= 1e3
                ? (r8Value / 1024).ToString(doFormatSpec) + 'k' : // kilobytes
                r8Value.ToString(doFormatSpec)) // just bytes
                                                + strUnit; // just bytes
        }


        /// <summary>
        /// Measures the host memory write and read throughput
        /// </summary>
        /// <returns> memory throughput results</returns>
        static private List<PerfResult> _GetMemoryPerformance()
        {
            List<PerfResult> results = new List<PerfResult>();
            PerfResult writePr = new PerfResult("Mem Write Throughput");
            PerfResult readPr = new PerfResult("Mem Read Throughput");
            try
            {
                _PerformanceTestHeader();
                Stopwatch sw;
                // The 28 bits are the byte size exponent: 2^28 bytes is 256 MB. Shifting by 3
                // divides by 8 bytes per ulong, giving 2^25 elements.
                int totalBitSize = 28; // 256 MB
                long arrayMaxIndex = 1 << (totalBitSize - 3);
                ulong[] buf = new ulong[arrayMaxIndex];

                // This repeats the pass until about 2^30 bytes (1 GB) are touched. With 28 bits
                // the pass runs 1 << 2 = 4 times, and from 30 bits up it runs once.
                int loopCount = (totalBitSize >= 30) ? 1 : (1 << (30 - totalBitSize));
                long workUnits = 0;
                sw = Stopwatch.StartNew();
                for (int i = 0; i < loopCount; i++)
                {
                    for (int j = 0; j < arrayMaxIndex; j++)
                    {
                        workUnits++;
                        // j stays below 2^25, so the UInt32 cast never truncates. The read pass
                        // compares against the same value to verify the data.
                        buf[j] = (UInt32)j;
                    }
                }
                sw.Stop();
                // Work units count ulong stores, so multiplying by the 8-byte element size gives
                // bytes per second. For example, 1 GB in 0.5 s is reported as about 2G B/s.
                double actualThroughput = ((workUnits * Marshal.SizeOf(buf[0])) / sw.Elapsed.TotalSeconds);
                writePr.Result = _StringValueWithByteScale(actualThroughput, "B/s");
                workUnits = 0;
                sw = Stopwatch.StartNew();
                for (int i = 0; i < loopCount; i++)
                {
                    for (int j = 0; j < arrayMaxIndex; j++)
                    {
                        workUnits++;
                        if (buf[j] != (UInt32)j)
                        {
                            throw new
                                ApplicationException("Data written doesn't match what was read back");
                        }
                    }
                }
                sw.Stop();
                actualThroughput = ((workUnits * Marshal.SizeOf(buf[0])) / sw.Elapsed.TotalSeconds);
                readPr.Result = _StringValueWithByteScale(actualThroughput, "B/s");
            }
            catch (Exception)
            {

            }
            results.Add(writePr);
            results.Add(readPr);

            return results;
        }

        /// <summary>
        /// Reports which loggers are enabled
        /// </summary>
        /// <returns> logging state</returns>
        static private PerfResult _GetLoggingEnabled()
        {
            PerfResult pr = new PerfResult("Logging");
            try
            {
                string logEnabled = null;
                foreach (var repository in log4net.LogManager.GetAllRepositories())
                {
                    foreach (var logger in repository.GetCurrentLoggers())
                    {
                        // A logger counts as enabled if any level from All through Fatal is
                        // active. Any enabled logger raises the warning, since logging slows the
                        // tool.
                        if (logger.IsEnabledFor(log4net.Core.Level.All)
                            | logger.IsEnabledFor(log4net.Core.Level.Debug)
                            | logger.IsEnabledFor(log4net.Core.Level.Info)
                            | logger.IsEnabledFor(log4net.Core.Level.Warn)
                            | logger.IsEnabledFor(log4net.Core.Level.Error)
                            | logger.IsEnabledFor(log4net.Core.Level.Fatal))
                        {

                            string[] fullname = logger.Name.Split('.');
                            // The first enabled logger is listed with its full name; later ones
                            // show only the last dotted segment prefixed with "*".
                            string loggerName = fullname.Length > 1 ? "*" + fullname[fullname.Length - 1] : fullname[0];
                            logEnabled = logEnabled == null ? logger.Name : logEnabled + "," + loggerName;
                        }
                    }
                }
                pr.Result = logEnabled == null ? "disabled" : logEnabled;
                pr.Warning = logEnabled != null;
            }
            catch (Exception)
            {
                pr.Result = "Error";
                pr.Warning = true;
            }

            return pr;
        }

        /// <summary>
        /// Retrieves information about the DAL process
        /// </summary>
        /// <returns> DAL process information</returns>
        static private List<PerfResult> _GetDalInfo()
        {
            List<PerfResult> results = new List<PerfResult>();
            PerfResult proPr = new PerfResult("DAL Process Bitsize");
            PerfResult verPr = new PerfResult("DAL Version");
            PerfResult bldPr = new PerfResult("DAL Build Type");

            // get DAL process bitsize
            proPr.Result = (IntPtr.Size * 8).ToString();
            proPr.Warning = false;

            // get DAL version
            try
            {
                var version = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                verPr.Result = version.ProductVersion;
                verPr.Warning = false;
            }
            catch (Exception)
            {

            }

            // get DAL build flag (Debug\Release)
            try
            {
                // IsJITTrackingEnabled marks a debug build. If the attribute is absent,
                // FirstOrDefault yields false and the build reports as Release.
                var isDebug = System.Reflection
                        .Assembly
                        .GetExecutingAssembly()
                        .GetCustomAttributes(false)
                        .OfType<DebuggableAttribute>()
                        .Select(attr => attr.IsJITTrackingEnabled)
                        .FirstOrDefault();
                bldPr.Result = isDebug ? "Debug" : "Release";
                bldPr.Warning = isDebug;
            }
            catch (Exception)
            {
                bldPr.Result = "Error";
                bldPr.Warning = true;
            }

            // report the results
            results.Add(_GetLoggingEnabled());
            results.Add(proPr);
            results.Add(verPr);
            results.Add(bldPr);

            return results;
        }

        /// <summary>
        /// Retrieves information about the host machine
        /// </summary>
        /// <returns> host information</returns>
        static private List<PerfResult> _GetHostInfo()
        {
            List<PerfResult> results = new List<PerfResult>();

            // get host CPU information details
            PerfResult cupPr = new PerfResult("Processor");
            PerfResult speedPr = new PerfResult("Processor Max Clock");
            PerfResult taskPr = new PerfResult("Host Thread Count");

            // get host OS information details
            PerfResult osPr = new PerfResult("Operating System");
            PerfResult hPr = new PerfResult("Host Name");

            PerfResult availPr = new PerfResult("Free Physical Memory");
            PerfResult totalPr = new PerfResult("Total Physical Memory");

            PerfResult cpuPr = new PerfResult("Processor Utilization");
            PerfResult diskPr = new PerfResult("Disk Utilization");

            GC.Collect();
            GC.WaitForPendingFinalizers();
            // CPU info
            try
            {
                using ManagementObjectSearcher search = new ManagementObjectSearcher("select * from Win32_Processor");
                using ManagementObjectCollection found = search.Get();
                ManagementObject proc = found.Cast<ManagementObject>().First();
                cupPr.Result = proc["Name"].ToString();
                cupPr.Warning = false;
                // get host max processor speed details
                double speed = ((UInt32)proc["MaxClockSpeed"]) / 1000.0;
                speedPr.Result = string.Format("{0:0.00}GHz", speed);
                speedPr.Warning = speed < c_minCpuClockSpeed;
            }
            catch (Exception)
            {
                // we are not fatal here - ignore errors with a perf query
            }

            // report task count
            taskPr.Result = Environment.ProcessorCount.ToString();
            // Fewer than four logical processors raises the warning.
            taskPr.Warning = Environment.ProcessorCount < c_minLogicalProcessors;

            // retrieve Hostname
            try
            {
                hPr.Result = Environment.MachineName;
                hPr.Warning = false;
            }
            catch (Exception)
            {
                GC.Collect();
            }

            // OS, memory info
            try
            {
                using ManagementObjectSearcher search = new ManagementObjectSearcher("select * from Win32_OperatingSystem");
                using ManagementObjectCollection found = search.Get();
                ManagementObject os = found.Cast<ManagementObject>().First();

                // Caption and architecture are joined directly, with no separator.
                osPr.Result = os["Caption"].ToString() + os["OSArchitecture"].ToString();
                osPr.Warning = false;

                // format memory
                float AvailPhyBytes = 1024f * (UInt64)os["FreePhysicalMemory"];
                availPr.Result = _StringValueWithByteScale(AvailPhyBytes, "B");
                availPr.Warning = AvailPhyBytes < 1024f * 500000;

                // format memory
                float totalPhyBytes = 1024f * (UInt64)os["TotalVisibleMemorySize"];
                totalPr.Result = _StringValueWithByteScale(totalPhyBytes, "B");
                totalPr.Warning = totalPhyBytes < 1024f * 4000000;
            }
            catch (Exception)
            {
                // we are not fatal here - ignore errors with a perf query
            }

            // will return a value (e.g. 15.32) that is CPU utilization as a percentage
            // pause for a second, because CPU usage is calculated on a set of readings,
            // the first of which should be discarded as inaccurate

            // performance monitors
            PerformanceCounter stPerf = null;
            PerformanceCounter avfPerf = null;
            PerformanceCounter dkPerf = null;

            // initialize to initial values above, to reset CPU performance
            float utPercent = float.MinValue;
            float dkPercent = float.MaxValue;
            try
            {
                try
                {
                    // get system CPU usage
                    stPerf = new PerformanceCounter();
                    stPerf.CategoryName = "Processor";
                    stPerf.CounterName = "% Processor Time";
                    stPerf.InstanceName = "_Total";
                }
                catch (Exception)
                {
                    stPerf = null;
                }


                // get system Free Memory
                try
                {
                    // Windows performance counter
                    avfPerf = new PerformanceCounter("Memory", "Available MBytes");
                }
                catch (Exception)
                {
                    try
                    {
                        // Mono alternative
                        avfPerf = new PerformanceCounter("Mono Memory", "Total Physical Memory");
                    }
                    catch (Exception)
                    {
                        avfPerf = null;
                    }
                }

                // get system Disk utilization via performance counter
                try
                {
                    dkPerf = new PerformanceCounter();
                    dkPerf.CategoryName = "PhysicalDisk";
                    dkPerf.CounterName = "% Disk Time";
                    dkPerf.InstanceName = "_Total";
                }
                catch (Exception)
                {
                    dkPerf = null;
                }

                // init values
                if (null != stPerf)
                {
                    // Rate counters need this baseline sample before the reading after the pause
                    // can mean anything.
                    stPerf.NextValue();
                }
                if (null != dkPerf)
                {
                    dkPerf.NextValue();
                }

                // wait a little - result will also be bad if CPU spikes briefly during first second
                Thread.Sleep(200);

                // get blocked CPU usage
                if ( null != stPerf )
                    utPercent = stPerf.NextValue();

                // get free memory
                float fmMB = float.MaxValue;
                if ( null != avfPerf )
                    fmMB = avfPerf.NextValue();

                // get disk usage
                if ( null != dkPerf )
                    dkPercent = dkPerf.NextValue();

                // wait for usage to die down (for max of 5 seconds - we want a final reading)
                int dkMaxWaitSecs = 5;
                while (((utPercent > c_cpuUtilizationThreshold) && (null != stPerf))
                    || ((fmMB < c_freeMemoryThreshold) && (null != avfPerf))
                    || (dkPercent > c_diskUtilizationThreshold) && (null != dkPerf))
                {
                    // Post-decrement allows five one-second sleeps; the sixth check breaks out, so
                    // the wait is capped at about 5.2 seconds including the 200 ms pause above.
                    if (dkMaxWaitSecs-- <= 0)
                    {
                        break;
                    }
                    Thread.Sleep(1000);

                    if ( null != stPerf )
                        utPercent = stPerf.NextValue();
                    if ( null != avfPerf )
                        fmMB = avfPerf.NextValue();
                    if ( null != dkPerf )
                        dkPercent = dkPerf.NextValue();
                }
            }
            finally
            {
                if (null != avfPerf)
                    avfPerf.Dispose();
                if (null != dkPerf)
                    dkPerf.Dispose();
                if (null != stPerf)
                    stPerf.Dispose();
            }


            // The variable still holds a reference after Dispose, so this only tests whether the
            // counter was created. The reading was taken before disposal.
            if (null != stPerf)
            {
                cpuPr.Result = string.Format("{0:0.0}%", utPercent);
                cpuPr.Warning = utPercent > c_cpuUtilizationThreshold;
            }
            if (null != dkPerf)
            {
                diskPr.Result = string.Format("{0:0.0}%", dkPercent);
                diskPr.Warning = dkPercent > c_diskUtilizationThreshold;
            }

            results.Add(cupPr);
            results.Add(speedPr);
            results.Add(taskPr);
            results.Add(osPr);
            results.Add(hPr);
            results.Add(availPr);
            results.Add(totalPr);
            results.Add(cpuPr);
            results.Add(diskPr);
            return results;
        }

        /// <summary>
        /// Retrieves info about the currently connected JTAG and
        /// performs some measurements to find the capabilities
        /// and characteristics of the connection.
        /// </summary>
        /// <returns> results of the measurements</returns>
        static private List<PerfResult> _GetJtagPerfResults()
        {
            List<PerfResult> results = new List<PerfResult>();

            // get info on the driver
            PerfResult connPr = new PerfResult("Target Connection");
            PerfResult driverVerPr = new PerfResult("Driver Version");
            // these measurements run for a while - relax our CPU guards about
            PerfResult tclkPr = new PerfResult("JTAG TCLK Rate");
            PerfResult mWriteLatencyPr = new PerfResult("Minscan Write Latency");
            PerfResult mReadLatencyPr = new PerfResult("Minscan Read Latency");
            PerfResult jWritePr = new PerfResult("JTAG Write Throughput");
            PerfResult jReadPr = new PerfResult("JTAG Read Throughput");

            _PerformanceTestHeader();

            Stopwatch sw = null;
            // Requires at least one tap in the topology; indexing an empty result throws. The
            // tap's parent must be a PNodeJtag for the cast below.
            PNodeTap tap = _control.ServiceBroker.GetService<IServiceTargetTopology>().PhysicalRoot
                .FindDescendants<PNodeTap>(EEnabledType.ALL)[0];

            // record info about the connection
            PNodeDebugPort cdc = ((PNodeJtag) tap.Parent).Parent as PNodeDebugPort;
            // A fixed hardware ID marks a stub connection. Stubs are flagged, report no driver
            // version, and skip the read measurement.
            bool isStub = cdc != null && cdc.HardwareID == 0xDEADBEEF;
            if (cdc != null)
            {
                if (isStub)
                {
                    connPr.Result = "Stub";
                }
                else
                {
                    connPr.Result = string.Format("{0}-{1}", (cdc!=null) ? cdc.HardwareType
                                                   : null,
                                                   (cdc!=null) ? cdc.LinkType
                                                   : null);
                }
                connPr.Warning = isStub;
                driverVerPr.Result = isStub
                    ? "n/a"
                    : !cdc.DriverVersion.HasValue ? "unknown" : cdc.DriverVersion.ToString();
            }
            driverVerPr.Warning = false;

            // assume fixed TCK rate - report it
            double tclkRate = tap.FindAncestor<PNodeJtag>().ScanHwRdpi.TclkRate;
            tclkPr.Result = _StringValueWithDecimalScale(tclkRate, "Hz");
            // The minimum is stated in MHz, so it is scaled to Hz before comparing with the raw
            // rate.
            tclkPr.Warning = tclkRate < c_minJtagTckRate * 1e6;

            // force the tap to the accesible state
            IJobService js = _control.ServiceBroker.GetService<IJobService>();
            IJob job = null;
            job = js.CreateJob("TapInit");
            js.GetBuilder<IBuilderPreScan>(job.Main).MakeTapAccessible();
            // The tap is made accessible once, before any of the timed scans reuse it.
            _control.ExecuteJob(job, tap);

            // measure timing for minscans
            job = js.CreateJob("MinScanWriteJob");
            IBuilderJtag scanBuilder = js.GetBuilder<IBuilderJtag>(job.Main);
            // The tap is shifted across its full IR length with all-ones data; the trailing false
            // means this scan does not read data back.
            scanBuilder.Shift(EJtagState.IR_SHIFT, tap.IrLength, new BitData((long)(tap.IrLength), 0xFFFFFFFFu), false);
            sw = Stopwatch.StartNew();
            for (int i = 0; i < 1000; i++)
            {
                _control.ExecuteJob(job, tap);
            }
            sw.Stop();
            // The 1000 runs are averaged into seconds per scan, and the limits below are compared
            // in that same unit.
            double time = sw.Elapsed.TotalSeconds / 1000;
            mWriteLatencyPr.Result = _StringValueWithDecimalScale(time, "s");
            mWriteLatencyPr.Warning = time > c_minMinScanWriteLatency;

            // measure timing for minscan reads
            job = js.CreateJob("MinScanReadJob");
            scanBuilder = js.GetBuilder<IBuilderJtag>(job.Main);
            // A one-bit shift with true requests a read back, so this measures round-trip latency.
            scanBuilder.Shift(EJtagState.IR_SHIFT, 1, new BitData(1, 1), true);
            sw = Stopwatch.StartNew();
            for (int i = 0; i < 1000; i++)
            {
                _control.ExecuteJob(job, tap);
            }
            sw.Stop();
            time = sw.Elapsed.TotalSeconds / 1000;
            mReadLatencyPr.Result = _StringValueWithDecimalScale(time, "s");
            mReadLatencyPr.Warning = time > c_minMinScanReadLatency;

            // measure write speed
            job = js.CreateJob("BigWriteScan");
            scanBuilder = js.GetBuilder<IBuilderJtag>(job.Main);
            int totalScanLength = 0;
            // find how large of a scan we can do repeatedly and still allow chains to be non-Core.
            int busLength = (int)((PNodeJtag)tap.Parent).CurrentChainLength - 1;
            // Each 64-bit shift costs 68 plus the extra chain length in clocks, so this count
            // makes the whole scan about one second of clocks at the nominal rate. For example, 4
            // MHz and a chain length of 3 give 4e6 / 70 = 57142 shifts.
            int workingScanLength = (int)((1.0 * tclkRate) / (68 + busLength));
            for (int i = 0; i < workingScanLength; i++)
            {
                scanBuilder.Shift(EJtagState.IR_SHIFT, 64, new BitData(64, "0xdeadbeefbad4f00d"), false);
                totalScanLength += busLength + 68;
            }
            sw = Stopwatch.StartNew();
            job.Execute(tap).WaitCompletion();
            sw.Stop();
            double tps = totalScanLength / sw.Elapsed.TotalSeconds;
            jWritePr.Result = _StringValueWithDecimalScale(tps, "tcks/sec");
            // Flags the throughput when it differs from the configured clock rate by more than 20%
            // in either direction. For example, 3.1M tcks/sec against 4 MHz is 22.5% off and
            // raises the warning.
            jWritePr.Warning = Math.Abs(tclkRate - tps) / tclkRate > 0.2;

            // A stub connection skips the read measurement and reports Unknown without a warning.
            if (!isStub)
            {
                // measure read speed
                job = js.CreateJob("BigReadScan");
                scanBuilder = js.GetBuilder<IBuilderJtag>(job.Main);
                totalScanLength = 0;
                for (int i = 0; i < workingScanLength; i++)
                {
                    // The same pattern as the write scan, but with read-back requested.
                    scanBuilder.Shift(EJtagState.IR_SHIFT, 64, new BitData(64, "0xdeadbeefbad4f00d"), true);
                    totalScanLength += busLength + 68;
                }
                // The header runs again so that activity from the write scan settles before the
                // read is timed.
                _PerformanceTestHeader();
                sw = Stopwatch.StartNew();
                job.Execute(tap).WaitCompletion();
                sw.Stop();
                tps = totalScanLength / sw.Elapsed.TotalSeconds;
                jReadPr.Result = _StringValueWithDecimalScale(tps, "tcks/sec");
                // Uses the same 20% tolerance against the configured clock rate as the write
                // measurement.
                jReadPr.Warning = Math.Abs(tclkRate - tps) / tclkRate > 0.2;
            }
            else
            {
                jReadPr.Result = "Unknown";
                jReadPr.Warning = false;
            }

            results.Add(connPr);
            results.Add(driverVerPr);
            results.Add(tclkPr);
            results.Add(mWriteLatencyPr);
            results.Add(mReadLatencyPr);
            results.Add(jWritePr);
            results.Add(jReadPr);
            return results;
        }

        /// <summary>
        /// Produces a report about the target asset
        /// </summary>
        /// <param name="iGroup">index of the report group</param>
        /// <returns> report of the asset</returns>
        virtual public PerfResult[] PerfReport(int iGroup)
        {
            List<PerfResult> result = new List<PerfResult>();

            // An index at or past the end gives an empty array.
            if (iGroup < m_PerformanceGroupsToRun.Length)
                result.AddRange(m_PerformanceGroupsToRun[iGroup]());

            return result.ToArray();
        }

    }

}
