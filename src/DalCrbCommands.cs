/*
 * Reads or writes one register on a device's regbus by building and running a single job.
 * ReadRegBus and both WriteRegBus overloads reject a null device, then pass to the private helper,
 * which checks the parameter lists and pairs them into a register address. It adds a read or write
 * step to the job and runs it through the associated control's ExecuteJob. A read returns the
 * BitData stored under "data" in the job state; a write returns nothing. The BitData write
 * overload converts the value to UInt64 and calls the UInt64 overload.
 */
using System;
using System.Collections.Generic;
using Intel.DAL.Builders;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.RegBus;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    /// <summary>This class provides DAL-based semantic commands for CRB commands.</summary>
    public class DalCrbCommands : MarshalByRefObject, ICrbCommands
    {
        /// <summary>Associated command library instance.</summary>
        protected ICmdLibControl _control;

        /// <summary>Constructor.</summary>
        /// <param name="control">Associated command library instance.</param>
        public DalCrbCommands(ICmdLibControl control)
        {
            _control = control;
        }

        #region Private Helper Methods
        /// <summary>
        /// Shared by reads and writes: bWrite picks the step, newValue is used only when writing,
        /// and the result is null on the write path.
        /// </summary>
        private BitData _ExecuteRegBusCommand(LNode device, string regbusType, List<string> regParmName, List<long> regParmData, bool bWrite, UInt64 newValue)
        {
            // An empty type string is rejected the same way as a null one, with
            // ArgumentNullException.
            if (String.IsNullOrEmpty(regbusType))
            {
                throw new System.ArgumentNullException("Register Parameter Type");
            }
            if (regParmName == null)
            {
                throw new System.ArgumentNullException("Register Parameter Name");
            }
            if (regParmData == null)
            {
                throw new System.ArgumentNullException("Register Parameter Data");
            }
            // Names and data are matched by index, so the counts must be equal or the pairs would
            // fall out of step.
            if (regParmName.Count != regParmData.Count)
            {
                throw new System.ArgumentException("List of register parameter name is not the same as list of register parameter data");
            }

            IJobService jobService = _control.ServiceBroker.GetService<IJobService>();
            // The job is named after the regbus type.
            IJob job = jobService.CreateJob(regbusType);
            IBuilderRegBus bldr = jobService.GetBuilder<IBuilderRegBus>(job.Main);
            BitData bitData = null;

            RegAddress regAddr = new RegAddress(regbusType);
            // Each name/value pair becomes one 64-bit parameter; for example, names ["a","b"] with
            // data [1,2] give the parameters a=1 and b=2, in that order.
            for (int i = 0; i < regParmName.Count; i++)
            {
                regAddr.AddParameter(new RegParameter(regParmName[i], new BitData(64, regParmData[i])));
            }

            if (bWrite)
            {
                // The value to write is widened to a 64-bit BitData, matching the parameter width.
                bldr.Write(regAddr, new BitData(64, newValue));
            }
            else
            {
                bldr.Read(regAddr);
            }

            // Runs the job on this single device and blocks until the resulting job state is
            // returned.
            IStateNav stateNav = _control.ExecuteJob(job, device);
            if (!bWrite)
            {
                // The "as" cast yields null rather than throwing if the "data" entry is not a
                // BitData.
                bitData = stateNav.Read("data") as BitData;
            }

            return bitData;
        }
        #endregion
        /// <summary>read regbus</summary>
        /// <param name="device">Node.</param>
        /// <param name="regbusType">Regbus type.</param>
        /// <param name="regParmName">Register param name.</param>
        /// <param name="regParmData">Register param data.</param>
        public BitData ReadRegBus(LNode device, string regbusType, List<string> regParmName, List<long> regParmData)
        {
            if (device == null)
            {
                throw new System.ArgumentNullException("device");
            }
            // The 0 passed as the value is ignored because bWrite is false.
            return _ExecuteRegBusCommand(device, regbusType, regParmName, regParmData, false, 0);
        }

        /// <summary>Writes a value to a regbus.</summary>
        /// <param name="device">Node.</param>
        /// <param name="regbusType">Regbus type.</param>
        /// <param name="regParmName">Register parameter names.</param>
        /// <param name="regParmData">Register parameter data.</param>
        /// <param name="newValue">Value to write.</param>
        public void WriteRegBus(LNode device, string regbusType, List<string> regParmName, List<long> regParmData, UInt64 newValue)
        {
            if (device == null)
            {
                throw new System.ArgumentNullException("device");
            }
            _ExecuteRegBusCommand(device, regbusType, regParmName, regParmData, true, newValue);
        }

        /// <summary>Writes a value to a regbus.</summary>
        /// <param name="device">Node.</param>
        /// <param name="regbusType">Regbus type.</param>
        /// <param name="regParmName">Register parameter names.</param>
        /// <param name="regParmData">Register parameter data.</param>
        /// <param name="newValue">Value to write.</param>
        public void WriteRegBus(LNode device, string regbusType, List<string> regParmName, List<long> regParmData, BitData newValue)
        {
            if (device == null)
            {
                throw new System.ArgumentNullException("device");
            }
            WriteRegBus(device, regbusType, regParmName, regParmData, newValue.ToUInt64());
        }
    }
}
