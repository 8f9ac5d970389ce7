/*
 * Reads register values and the execution address for a thread through the command library
 * control. ReadRegister returns a register's value boxed as a decimal, or null when the lookup or
 * conversion fails.
 */
using System;

using Intel.DAL.Builders;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.CommandsLibrary.Common;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.ExpressionEvaluator;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.TargetTopology;

using log4net;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    public class RegisterReader : IRegisterReader
    {
        /*
         * Private Variables
         */
        private readonly ILog _log = LogManager.GetLogger(typeof(RegisterReader));

        private ICmdLibControl _control;

        /*
         * Constructors/Destructors
         */
        public RegisterReader(ICmdLibControl control)
        {
            _control = control;
        }

        public object ReadRegister(LNodeThread thread, string registerName)
        {
            object result = null;

            // Every exception is swallowed here, so an unknown register name and a failed read
            // both give null.
            try
            {
                BitData data = _control.GetRegister(thread, registerName);
                // Boxed as decimal, so callers must unbox to decimal, not ulong.
                result = (decimal)data.ToUInt64();
            }
            catch (Exception)
            {
                result = null;
            }

            return result;
        }

        public TargAddr GetExecutionAddress(LNodeThread thread)
        {
            return _control.GetExecutionAddress(thread);
        }

    }
}
