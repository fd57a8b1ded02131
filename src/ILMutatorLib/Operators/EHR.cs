/*
 * Removes one exception handler per call of find. It works on the first method that has a handler
 * whose key is not yet in the inherited applied collection. That entry is dropped from the
 * method's handler table and the instructions of its handler block are deleted, while the
 * protected block stays. The method text is captured before and after, and false comes back once
 * every handler has a key.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Mono.Collections.Generic;
using System;
using System.Collections.Generic;
using System.Text;

namespace ILMutatorLib.Operators
{
    /// <summary>
    /// Exception handler removal
    /// </summary>
    public class EHR : MutationObjectOperator
    {
        protected override bool find(AssemblyDefinition asm, out string before, out string after, out MutationInfo mInfo)
        {
            before = null;
            after = null;
            mInfo = null;

            ModuleDefinition module = asm.MainModule;
            Collection<TypeDefinition> types = module.Types;
            foreach (TypeDefinition type in types)
            {
                // Only top-level types of the main module are visited; the module type, value
                // types and interfaces are skipped.
                if (type.FullName == "<Module>" || type.IsValueType || type.IsInterface)
                    continue;

                IEnumerable<MethodDefinition> methods = type.GetMethods();
                foreach (MethodDefinition method in methods)
                {
                    if (!method.HasBody)
                        continue;
                    Collection<ExceptionHandler> exhandlers = method.Body.ExceptionHandlers;

                    // If there is only one generic exception handler then skip
                    if (exhandlers.Count == 1 && exhandlers[0].HandlerType == ExceptionHandlerType.Catch)
                        continue;

                    // Find an exception handler that was not mutated yet 
                    ExceptionHandler intExhandler = null;
                    // Handlers are taken in table order; the first without a key is mutated, and
                    // the rest wait for later calls.
                    foreach (ExceptionHandler exhandler in exhandlers)
                    {
                        if (applied.Contains(getHash(type, method, exhandler)))
                            continue;
                        intExhandler = exhandler;
                        break;
                    }
                    if (intExhandler == null)
                        continue;

                    // =============== MUTATION ================

                    before = Helper.GetInstance().methodBody(method);
                    // remove the exception handler
                    exhandlers.Remove(intExhandler);
                    // The block runs from HandlerStart up to, but not including, HandlerEnd, which
                    // is the first instruction after the handler.
                    removeInstructions(method, intExhandler.HandlerStart, intExhandler.HandlerEnd);

                    // ============= END MUTATION =============

                    after = Helper.GetInstance().methodBody(method); // mutated method

                    applied.Add(getHash(type, method, intExhandler));
                    mInfo = new MutationInfo(method);
                    return true;
                }
            }

            return false;
        }

        public override string Info
        {
            get { return "Exception handler removal"; }
        }

        /// <summary>
        /// The key holds the handler kind, catch type and offset, so two handlers of the same kind
        /// and type in one method have keys of their own.
        /// </summary>
        private string getHash(TypeDefinition type, MethodDefinition method, ExceptionHandler exh)
        {
            // For example, a finally handler at offset 40 in a parameterless Ns.C.Run gives
            // Ns.C||Run||||Finally40, since a null CatchType appends nothing. A catch of
            // System.Exception at that offset ends in CatchSystem.Exception40 instead.
            StringBuilder sb = new StringBuilder();
            sb.Append(type.FullName);
            sb.Append("||");
            sb.Append(method.Name);
            sb.Append("||");
            foreach (ParameterDefinition pDef in method.Parameters)
            {
                sb.Append(pDef.ParameterType);
                sb.Append(pDef.Name);
            }
            sb.Append("||");
            sb.Append(exh.HandlerType.ToString());
            sb.Append(exh.CatchType);
            sb.Append(exh.HandlerStart.Offset);
            return sb.ToString();
        }

        // removes the body of the 'exhandler'
        private void removeInstructions(MethodDefinition method, Instruction start, Instruction end)
        {
            ILProcessor wrkr = method.Body.GetILProcessor();

            Instruction curr = start;
            Instruction next = curr.Next;

            // next is read before each Remove, since a removed instruction is unlinked. start is
            // always removed, even when it equals end.
            do
            {
                wrkr.Remove(curr);

                curr = next;
                next = curr.Next;
            }
            while (curr != end);
        }
    }
}
