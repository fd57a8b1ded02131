/*
 * Changes one catch handler per call of find. In a method of a class in the main module, the
 * handler code after the catch block's first pop or accepted store is replaced with a newobj of
 * the constructor the Helper check returns for the caught type, followed by a throw. Handlers are
 * visited in type, method and handler order. A handler whose key is already in the inherited
 * applied collection is skipped, so repeated calls step on to the next one. The method text is
 * captured before and after the change, and false is returned once no handler is left.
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
    /// Exception handler change
    /// </summary>
    public class EHC : MutationObjectOperator
    {
        protected override bool find(AssemblyDefinition asm, out string before, out string after, out MutationInfo mInfo)
        {
            before = null;
            after = null;
            mInfo = null;

            ModuleDefinition moduleDef = asm.MainModule;
            Collection<TypeDefinition> typeDefinitions = moduleDef.Types;
            foreach (TypeDefinition typeImpl in typeDefinitions)
            {
                // Types lists only top-level types; the module type, value types and interfaces
                // are skipped.
                if (typeImpl.FullName == "<Module>" || typeImpl.IsValueType || typeImpl.IsInterface)
                    continue;

                IEnumerable<MethodDefinition> methods = typeImpl.GetMethods();
                foreach (MethodDefinition methodImpl in methods)
                {
                    if (!methodImpl.HasBody)
                        continue;

                    // Search exception handler
                    foreach (ExceptionHandler exh in methodImpl.Body.ExceptionHandlers)
                    {
                        // Only catch handler
                        if (exh.HandlerType != ExceptionHandlerType.Catch)
                            continue;

                        Instruction handlerStart = exh.HandlerStart;
                        Instruction handlerEnd = exh.HandlerEnd;
                        
                        // Searching for 'store' instruction
                        int storeIndex;
                        // The empty loop moves handlerStart forward until it reaches a pop or an
                        // instruction the Helper check accepts. The new code is inserted right
                        // after that instruction, and that instruction's offset also goes into the
                        // key.
                        for (storeIndex = 0; handlerStart.OpCode != OpCodes.Pop &&
                            !Helper.GetInstance().opCodeIsLocalVariableStoring(handlerStart, out storeIndex); handlerStart = handlerStart.Next) { }

                        // find 'catch(Exception)' parameterless constructor
                        TypeReference catchTypeRef = exh.CatchType;
                        TypeDefinition catchTypeDef = Helper.GetInstance().getTypeDef(catchTypeRef);
                        MethodDefinition exceptionCtorDef = null;
                        if (!Helper.GetInstance().hasParameterlessConstructor(catchTypeDef, out exceptionCtorDef) ||
                            applied.Contains(getHash(methodImpl, handlerStart)))
                            continue;

                        // =============== MUTATION ================

                        before = Helper.GetInstance().methodBody(methodImpl);
                        ILProcessor wrkr = methodImpl.Body.GetILProcessor();

                        // create new exception and throw it
                        Instruction newException = wrkr.Create(OpCodes.Newobj, 
                            methodImpl.DeclaringType.Module.Import(exceptionCtorDef));
                        // Both instructions are inserted after handlerStart, throw first, so the
                        // second insert puts newobj between them: handlerStart, newobj, throw.
                        Instruction throwInstr = wrkr.Create(OpCodes.Throw);
                        wrkr.InsertAfter(handlerStart, throwInstr);
                        wrkr.InsertAfter(handlerStart, newException);

                        // remove code from the old code
                        Instruction removable = throwInstr.Next;
                        // Every instruction after the throw, up to but not including handlerEnd,
                        // is removed. Next is read again from throwInstr after each Remove because
                        // removal relinks the list.
                        while (removable != handlerEnd)
                        {
                            wrkr.Remove(removable);
                            removable = throwInstr.Next;
                        }

                        // ============= END MUTATION =============

                        after = Helper.GetInstance().methodBody(methodImpl); // mutated method

                        applied.Add(getHash(methodImpl, handlerStart));
                        mInfo = new MutationInfo(methodImpl);
                        return true;
                    }
                }
            }

            return false;
        }

        public override string Info
        {
            get { return "Exception handling change"; }
        }

        /// <summary>
        /// The key is the declaring type, the method name, each parameter's type and name, then the
        /// insertion point's offset, for example Ns.C||Run||System.Int32x||12. Including the
        /// parameters keeps overloads apart.
        /// </summary>
        private string getHash(MethodDefinition method, Instruction instruction)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(method.DeclaringType.FullName);
            sb.Append("||");
            sb.Append(method.Name);
            sb.Append("||");
            foreach (ParameterDefinition pDef in method.Parameters)
            {
                sb.Append(pDef.ParameterType);
                sb.Append(pDef.Name);
            }
            sb.Append("||");
            sb.Append(instruction.Offset);
            return sb.ToString();
        }
    }
}
