/*
 * Evaluates debugger expressions for a thread and can turn an address result into symbol text or
 * another address form. The two shorter Eval overloads pass null for the missing conversion
 * arguments and call the four-argument Eval. On each call, that method attaches new memory,
 * register and symbol readers to the expression evaluator service, evaluates the expression, and
 * returns either the evaluator's text or the converted text. Evaluator exceptions propagate
 * unchanged; any other failure becomes a CommandsErrorException.
 */
using System;
using System.Collections;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.Job;
using Intel.DAL.Services.ExecutionControl;
using Intel.DAL.Services.ExpressionEvaluator;
using Intel.DAL.Services.CommandsLibrary.Common;
using log4net;
using Intel.DAL.Builders;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.Calibration;
using Intel.DAL.Services.SoftwareDebug;
using Intel.DAL.Services.TargetState;

namespace Intel.DAL.Services.CommandsLibrary.Private.DalCommands
{
    public class DalSessionCommands : MarshalByRefObject, ISessionCommands
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(DalSessionCommands));

        /// <summary>
        /// Protected so derived command classes can use the same control; Eval builds its readers
        /// from it and gets the evaluator service through it.
        /// </summary>
        protected ICmdLibControl _control;

        public DalSessionCommands(ICmdLibControl control)
        {
            _control = control;
        }

        //variant of Eval with defaults for convert params
        public virtual string Eval(LNodeThread thread, string expression)
        {
            string convertToType = null;
            string convertToSubtype = null;

            return Eval(thread, expression, convertToType, convertToSubtype);
        }

        //variant of Eval with defaults for convert params
        public virtual string Eval(LNodeThread thread, string expression, string convertToType)
        {
            string convertToSubtype = null;

            return Eval(thread, expression, convertToType, convertToSubtype);
        }

        /// <summary>
        /// Conversion happens only when convertToType is non-empty and the evaluator marks its
        /// result as usable as an address. Otherwise the evaluator's own text is returned.
        /// </summary>
        public virtual string Eval(LNodeThread thread, string expression, string convertToType, string convertToSubtype)
        {
            string result = string.Empty;

            // These checks sit outside the try block, so ArgumentNullException reaches the caller
            // without being wrapped. An empty expression also raises ArgumentNullException.
            if (thread == null)
            {
                throw new ArgumentNullException("thread");
            }

            if (string.IsNullOrEmpty(expression))
            {
                throw new ArgumentNullException("expression");
            }

            _log.DebugFormat("Eval(thread = {0}, expression = '{1}', convertToType = '{2}', convertToSubtype = '{3}') in",
                thread.Name, expression, convertToType, convertToSubtype);

            try
            {
                // The readers are attached before Evaluate on every call, so each evaluation reads
                // memory, registers and symbols through readers built from this object's control.
                var reader = new MemoryReader(_control);
                var registerReader = new RegisterReader(_control);
                var symbolReader = new SymbolReader(_control);
                var se = _control.ServiceBroker.GetService<IServiceExpressionEvaluator>();
                se.SetMemoryReader(reader);
                se.SetRegisterReader(registerReader);
                se.SetSymbolReader(symbolReader);

                // evaluate the expression and check the result
                var expressionRes = se.Evaluate(thread, expression);
                // This text is the return value unless a conversion below replaces it.
                result = expressionRes.ToString();

                // convert the res to the asked type and sub-type
                if (!string.IsNullOrEmpty(convertToType) && expressionRes.OkToUseAsAddress)
                {
                    // got an address to convert
                    TargAddr inputAddress = expressionRes.AddressResult;

                    // convert
                    if (convertToType == "symbol" || convertToType == "procedure" ||
                        convertToType == "line")
                    {
                        var symbols = thread.GetService<ILoader>().GetActiveThreadSymbolics();
                        // A missing symbol table is reported as an evaluator exception, so the
                        // outer catch rethrows it as-is instead of wrapping it.
                        if (symbols == null)
                        {
                            throw new EvaluatorNotInitializedException(" Symbol Table not Loaded");
                        }

                        ArrayList nodesFound = new ArrayList();
                        // If the query does not return "Ok" or finds no nodes, result keeps the
                        // evaluator's text rather than the "No ... found" message.
                        if (symbols.Query(inputAddress, ref nodesFound) == "Ok" &&
                            nodesFound.Count > 0)
                        {
                            // no module found
                            string retSym = string.Format("No {0} found at {1}",
                                convertToType, inputAddress);

                            // Takes the first node that fits the requested kind. For "symbol" the
                            // first node always fits, and for "procedure" or "line" the first node
                            // of type Function or SrcLine is taken. If no node fits, the "No ...
                            // found" message is kept.
                            foreach (ISymbol node in nodesFound)
                            {
                                if (convertToType == "symbol")
                                {
                                    // Builds a dotted path upward until it reaches a Module
                                    // parent. Example: node "x" of type "Data", whose parent "f"
                                    // sits under module "m", gives ".x (Data)", then ".f.x
                                    // (Data)", then ".m.f.x (Data)", and the trim produces "m.f.x
                                    // (Data)".
                                    retSym = string.Format(".{0} ({1})", node.Name, node.SymbolType);
                                    var parentNode = node.Parent;
                                    while (parentNode != null)
                                    {
                                        retSym = "." + parentNode.Name + retSym;
                                        if (parentNode.SymbolType == "Module")
                                        {
                                            break;
                                        }
                                        parentNode = parentNode.Parent;
                                    }

                                    retSym = retSym.TrimStart(new char[]{'.'});
                                    break;
                                }
                                if (convertToType == "procedure" && node.SymbolType == "Function")
                                {
                                    retSym = string.Format("{0}.{1}", node.Parent.Name, node.Name);
                                    break;
                                }
                                if (convertToType == "line" && node.SymbolType == "SrcLine")
                                {
                                    retSym = string.Format("{0}#{1}", node.Parent.Name, node.SourceLineNumber);
                                    break;
                                }
                            }

                            result = retSym;
                        }
                    }
                    else
                    {
                        // check in the IA addresst_type values if the sub-type applies
                        try
                        {
                            // Every other type goes through AddressConverter.TranslateAddress, and
                            // ExpressionEvaluatorResult formats the output. Any failure is
                            // rethrown as a conversion-not-supported exception holding the source
                            // address type, the requested type, the subtype when one was given,
                            // and the original error as the inner exception.
                            result = new ExpressionEvaluatorResult(
                                    AddressConverter.TranslateAddress(thread, inputAddress,
                                        convertToType, convertToSubtype, _control)).ToString();
                        }
                        catch (Exception e)
                        {
                            if (convertToSubtype != null)
                                throw new EvaluatorSpecifiedConversionNotSupportedException(
                                    inputAddress.AddressType.ToString(),
                                    convertToType,
                                    convertToSubtype, e);
                            throw new EvaluatorSpecifiedConversionNotSupportedException(
                                inputAddress.AddressType.ToString(),
                                convertToType,
                                e);
                        }
                    }
                }
            }
            catch (ExpressionEvaluatorBaseException)
            {
                // The bare `throw` keeps the evaluator exception and its stack intact. The wrapper
                // below carries only the expression and the original message.
                throw;
            }
            catch (Exception e)
            {
                throw new CommandsErrorException(
                    string.Format("Failed to evaluate or convert expression '{0}': {1}",
                    expression, e.Message));
            }
            return result;
        }
        
    }
}
