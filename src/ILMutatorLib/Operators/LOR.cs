/*
 * Replaces one or, xor or and instruction with another of the three per call of find. Methods of
 * top-level classes in the main module are scanned instruction by instruction. For a match, the
 * other opcodes are tried in the order or, xor, and, and the first whose key is not yet in the
 * inherited applied collection is written in place of the instruction. The method text is captured
 * before and after, and false comes back when no untried pair remains.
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
    /// Logical operator replacement
    /// </summary>
    sealed class LOR : MutationStandardOperator
    {
        protected override bool find(AssemblyDefinition asm, out string before, out string after, out MutationInfo mInfo)
        {
            before = null;
            after = null;
            mInfo = null;

            // these opcodes will be mutated
            List<OpCode> logOpCodes = new List<OpCode>(new OpCode[]
            {
                OpCodes.Or, OpCodes.Xor, OpCodes.And
            });

            ModuleDefinition module = asm.MainModule;
            Collection<TypeDefinition> types = module.Types;
            
            foreach (TypeDefinition type in types)
            {
                if (type.FullName == "<Module>" || type.IsValueType || type.IsInterface)
                    continue;

                IEnumerable<MethodDefinition> methods = type.GetMethods();
                foreach (MethodDefinition method in methods)
                {
                    if (!method.HasBody)
                        continue;
                    Collection<Instruction> instructions = method.Body.Instructions;

                    foreach (Instruction instr in instructions)
                    {
                        if (logOpCodes.Contains(instr.OpCode))
                        {
                            // take opcodes one by one and try to mutate
                            foreach (OpCode opCode in logOpCodes)
                            {
                                // The opcode the instruction already has is skipped. So an and at
                                // offset 7 yields or on one call and xor on a later one, after the
                                // or key is recorded.
                                if (instr.OpCode == opCode || applied.Contains(getHash(method, instr, opCode)))
                                    continue;

                                // =============== MUTATION ================

                                before = Helper.GetInstance().methodBody(method);
                                ILProcessor methodWrkr = method.Body.GetILProcessor();
                                Instruction mutated = methodWrkr.Create(opCode);
                                // Replace puts the new instruction at the same position in the
                                // instruction list.
                                methodWrkr.Replace(instr, mutated);

                                // ============= END MUTATION =============

                                after = Helper.GetInstance().methodBody(method); // mutated method

                                // The key comes from the original instruction, whose offset is the
                                // one checked above, not from the replacement.
                                applied.Add(getHash(method, instr, opCode));
                                mInfo = new MutationInfo(method);
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        public override string Info
        {
            get { return "Replace binary logical operator with other binary logical operator"; }
        }

        /// <summary>
        /// The key is the declaring type, the method name, each parameter's type and name, the
        /// offset and the new opcode, for example Ns.C||Calc||System.Int32a||7||xor.
        /// </summary>
        private string getHash(MethodDefinition method, Instruction instruction, OpCode opcode)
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
            sb.Append("||");
            sb.Append(opcode);
            return sb.ToString();
        }
    }
}
