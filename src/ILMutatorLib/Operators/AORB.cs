/*
 * Produces one arithmetic-operator mutant per call. find walks the method bodies of the main
 * module's top-level reference types. At the first add, sub, mul or div instruction it swaps in
 * another opcode from that family, and for add.ovf, sub.ovf or mul.ovf it uses another
 * overflow-checked one. Each site and replacement opcode is recorded as a key in applied, so later
 * calls move on to the next untried pair. The method body is rendered before and after the swap,
 * and the changed method is returned in mInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Mono.Collections.Generic;

namespace ILMutatorLib.Operators
{
    sealed internal class AORB : MutationStandardOperator
    {
        protected override bool find(AssemblyDefinition asm, out string before, 
            out string after, out MutationInfo mInfo)
        {
            before = null;
            after = null;
            mInfo = null;
            // The checked and unchecked families are kept apart so that a replacement keeps the
            // overflow behaviour of the original. div has no .ovf form, so the checked set holds
            // three opcodes.
            List<OpCode> binaryArithmeticWithoutOverflow = new List<OpCode>(
                        new OpCode[]{ 
                            OpCodes.Add, 
                            OpCodes.Sub, 
                            OpCodes.Mul,
                            OpCodes.Div
                        }
                    );

            List<OpCode> binaryArithmeticWithOverflow = new List<OpCode>(
                        new OpCode[] { 
                            OpCodes.Add_Ovf, 
                            OpCodes.Sub_Ovf, 
                            OpCodes.Mul_Ovf 
                        }
                    );

            ModuleDefinition module = asm.MainModule;
            Collection<TypeDefinition> types = module.Types;

            foreach (TypeDefinition type in types)
            {
                // module.Types lists top-level types only, so nested classes are not searched.
                if (type.FullName == "<Module>" || type.IsValueType || type.IsInterface)
                    continue;
                
                IEnumerable<MethodDefinition> methods = type.GetMethods();

                foreach (MethodDefinition method in methods)
                {
                    if (method.HasBody)
                    {
                        foreach (Instruction inst in method.Body.Instructions)
                        {
                            List<OpCode> arithmeticSet;
                            if (binaryArithmeticWithoutOverflow.Contains(inst.OpCode))
                            {
                                arithmeticSet = binaryArithmeticWithoutOverflow;
                            }
                            else if (binaryArithmeticWithOverflow.Contains(inst.OpCode))
                            {
                                arithmeticSet = binaryArithmeticWithOverflow;
                            }
                            else
                            {
                                continue;
                            }

                            foreach (OpCode opCode in arithmeticSet)
                            {
                                // Example: for an add site with no keys yet, the loop skips Add
                                // itself and picks Sub. The next call finds that key in applied
                                // and picks Mul, then Div, after which the site is passed over.
                                if (inst.OpCode != opCode && !applied.Contains(getHash(method, inst, opCode)))
                                {
                                    // before is captured ahead of Replace, so before and after
                                    // show the body on either side of the swap.
                                    before = Helper.GetInstance().methodBody(method);
                                    ILProcessor worker = method.Body.GetILProcessor();
                                    Instruction newInstruction = worker.Create(opCode);
                                    worker.Replace(inst, newInstruction);
                                    after = Helper.GetInstance().methodBody(method);
                                    applied.Add(getHash(method, inst, opCode));
                                    mInfo = new MutationInfo(method);
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        public override string Info
        {
            get
            {
                return "Replace basic binary arithmetic operator with other binary arithmetic operator";
            }
        }

        /// <summary>
        /// Builds the applied key from the declaring type, the method name, each parameter's type
        /// and name (which tells overloads apart), the instruction offset and the replacement
        /// opcode, joined by "||".
        /// </summary>
        private string getHash(MethodDefinition method, Instruction instruction, OpCode opcode)
        {
            StringBuilder hash = new StringBuilder();
            hash.Append(method.DeclaringType.FullName);
            hash.Append("||");
            hash.Append(method.Name);
            hash.Append("||");
            foreach (ParameterDefinition param in method.Parameters)
            {
                hash.Append(param.ParameterType);
                hash.Append(param.Name);
            }
            hash.Append("||");
            hash.Append(instruction.Offset);
            hash.Append("||");
            hash.Append(opcode);
            return hash.ToString();
        }
    }
}
