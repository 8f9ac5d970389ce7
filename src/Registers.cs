using System;
using System.Collections.Generic;
using System.Text;


using Intel.DAL.Services.Job;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.TargetState;
using Intel.DAL.Builders;
using Intel.DAL.Services.ArchReg;
using Intel.DAL.Services.CommandsLibrary.Common;

using log4net;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    public class Registers
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(Registers));
        
        private ICmdLibControl _control;

        /// <summary>
        /// Top-level visible registers, filled once from the constructor; they are not refreshed
        /// when threads change.
        /// </summary>
        protected List<RegisterDefinition> _definitions = new List<RegisterDefinition>();

        /*
         * Constructors/Destructors
         */
        public Registers(ICmdLibControl control)
        {
            _control = control;
            // Registers are queried in the constructor, so building this object needs the target
            // reachable when threads exist, and a failed query propagates out of the constructor.
            _ReadRegisters(); 
        }

        public RegisterDefinition[] Definitions
        {
            // Returns a copy so callers cannot change the stored list.
            get { return _definitions.ToArray();}
        }

      

        /// <summary>
        /// Create a RegisterDefinition object using a BaseArchRegDef object and an 
        /// array of RegisterDefinition objects.
        /// </summary>
        /// <param name="regNode">The ArchReg register node to get information from.</param>
        /// <param name="childRegisterNodes">An array of register nodes representing 
        /// registers that are children of the regNode parameter.</param>
        /// <returns>A RegisterDefinition object.</returns>
        private RegisterDefinition _CreateArchRegRegisterDefinition(BaseArchRegDef regNode, RegisterDefinition[] childRegisterNodes)
        {
            // Names are lower-cased; lookups against these definitions ignore case.
            string name = regNode.Name.ToLower();
            int size = regNode.Length;
            int start = regNode.StartLocation;

            return new RegisterDefinition(name, (uint)size, (uint)start, childRegisterNodes);
        }

        /// <summary>
        /// Recursively builds a tree of registers (in the form of RegisterDefinition objects)
        /// for which the given register belongs.
        /// </summary>
        /// <param name="parentRegister">The register for which the children registers should be
        /// processed.</param>
        private RegisterDefinition[] _GetArchRegRegisterChildren(BaseArchRegDef parentRegister)
        {
            List<RegisterDefinition> childrenRegisters = null;

            childrenRegisters = new List<RegisterDefinition>();
            foreach (BaseArchRegDef childRegister in parentRegister.ArchRegChildren.Values)
            {
                _log.DebugFormat("register: {0} ({1}:{2}){3}", childRegister.Name,
                                childRegister.StartLocation + childRegister.Length - 1,
                                childRegister.StartLocation,
                                childRegister.Visible ? "" : " [NOT VISIBLE]");

                // Hidden registers are dropped together with their whole subtree, even if some
                // descendants are visible.
                if (false == childRegister.Visible)
                {
                    continue;
                }

                RegisterDefinition[] grandchildrenDefinitions = _GetArchRegRegisterChildren(childRegister);
                RegisterDefinition childRegisterDefinition = _CreateArchRegRegisterDefinition(
                                                                childRegister, grandchildrenDefinitions);
                childrenRegisters.Add(childRegisterDefinition);
            }

            // A register with no visible children gets null children rather than an empty array.
            if (childrenRegisters.Count == 0)
            {
                // No children for this register.
                return null;
            }

            return childrenRegisters.ToArray();
        }

        /// <summary>
        /// Using a list of ArchReg form BaseArchRegDef objects, populates the member
        /// _definitions with RegisterDefinition objects.
        /// </summary>
        /// <param name="registers">A generic List of BaseArchRegDef objects.</param>
        private void _AddArchRegRegisterToList(List<BaseArchRegDef> registers)
        {
            foreach (BaseArchRegDef register in registers)
            {
                _log.DebugFormat("register: {0} ({1}:{2}){3}", register.Name,
                                 register.StartLocation + register.Length - 1,
                                 register.StartLocation,
                                 register.Visible ? "" : " [NOT VISIBLE]");

                if (false == register.Visible)
                {
                    continue;
                }

                RegisterDefinition[] childrenDefinitions = _GetArchRegRegisterChildren(register);
                RegisterDefinition registerDefinition = _CreateArchRegRegisterDefinition(register, childrenDefinitions);
                _definitions.Add(registerDefinition);
            }
        }
        
        private void _ReadRegisters()
        {
            _log.Debug("Registers._ReadRegisters() in");

            LNodeThread[] aThreadNodes = _control.GetGlobalContextThreads();
            if (aThreadNodes.Length > 0)
            {
                // Only the first global context thread is queried; its register set is taken to
                // stand for the others.
                LNodeThread threadNode = aThreadNodes[0];
                try
                {
                    // Query the particular ServiceArchReg for the available registers.
                    List<TargetStatePackage> packages = threadNode.GetService<IServiceTargetState>().ResolveStateNavigationLanguageIntoTargetStatePackageList("archreg.eax");


                    if (_log.IsDebugEnabled)
                    {
                        _log.Debug("Packages returned from ResolveStateNavigationLanguageIntoTargetStatePackageList():");
                        StringBuilder sb = new StringBuilder();
                        foreach (TargetStatePackage package in packages)
                        {
                            sb.AppendFormat("{0}\n", package.TargetStateNav.__repr__());
                        }
                        _log.Debug(sb.ToString());
                    }

                    // Queries all children of the archreg node; visibility filtering and recursion
                    // happen while adding them to the list.
                    List<BaseArchRegDef> registers = threadNode.GetService<IServiceArchReg>().QueryRegisterDefs("_finddown(\"archreg\")._children");
                
                    _AddArchRegRegisterToList(registers);
                }
                catch (Exception exc)
                {
                    _log.ErrorFormat("_ReadRegisters() Error!{0}{1}", Environment.NewLine, exc);
                    // Logs the full exception and rethrows it to the constructor's caller.
                    throw;
                }
            }
            else
            {
                // With no threads the definitions stay empty and no exception is raised.
                _log.Debug("No threads available for which to get architectural registers.");
            }
            _log.Debug("Registers._ReadRegisters() out");
        }
    }
}
